/*
 * Paints the main-menu button and opens the main menu when it is clicked. Mouse enter and leave
 * set the hover flag, which picks the background colour. The icon is drawn centred and square.
 * BeltForm.UpdatePending is read on every paint, so the corner dot shows at the next repaint after
 * that flag changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ToolBelt
{
    /// <summary>The button at the belt's far left that opens the main menu.</summary>
    internal class BeltButton : Control
    {
        private readonly BeltForm belt;
        private readonly Icon icon;
        private bool hover;

        public BeltButton(BeltForm belt, Icon icon)
        {
            this.belt = belt;
            this.icon = icon;
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            belt.ShowMainMenu(this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(hover ? Theme.Hover : Theme.Back);
            // The icon is a square sized to the shorter side less a margin. If the control is too
            // small for that margin, size is zero or less and the icon is not drawn.
            int size = Math.Min(Width, Height) - belt.Px(10);
            if (size > 0) g.DrawIcon(icon, new Rectangle((Width - size) / 2, (Height - size) / 2, size, size));
            if (belt.UpdatePending)
            {
                // The orange dot: an update is waiting in the menu.
                int dot = belt.Px(9);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush b = new SolidBrush(Theme.UpdateDot))
                    g.FillEllipse(b, Width - dot - belt.Px(4), belt.Px(4), dot, dot);
            }
        }
    }
}
