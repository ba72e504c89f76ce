/*
 * Draws and drives one belt slot, whose data is read afresh from belt.Settings.Slots[Index] on
 * every use, so after a swap or assignment only RefreshIcon is needed. A left click launches the
 * slot; a right click, or any click on an empty slot, opens its menu. Dragging a filled slot past
 * the system drag size carries this control to another slot, where the drop swaps the two. Dropped
 * files or web-address text are assigned to the slot instead. The icon bitmap is owned here and
 * disposed when it is replaced or the control is disposed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ToolBelt
{
    /// <summary>One of the belt's 12 slots: shows, launches, and takes drops.</summary>
    internal class SlotControl : Control
    {
        private readonly BeltForm belt;
        private Bitmap icon;
        private bool hover;
        /// <summary>
        /// These record where the button went down and whether this press has already become a
        /// drag. OnMouseClick checks the flag so that releasing after a drag neither launches nor
        /// opens the menu.
        /// </summary>
        private Point downAt;
        private bool dragged;

        public SlotControl(BeltForm belt, int index)
        {
            this.belt = belt;
            Index = index;
            DoubleBuffered = true;
            AllowDrop = true;
        }

        public int Index { get; private set; }

        private Slot Slot { get { return belt.Settings.Slots[Index]; } }

        /// <summary>Reloads the icon for whatever the slot now holds, and repaints.</summary>
        public void RefreshIcon()
        {
            if (icon != null) icon.Dispose();
            icon = IconHelper.Get(Slot, belt.IconSize);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush b = new SolidBrush(hover ? Theme.Hover : Theme.Tile))
                g.FillRectangle(b, ClientRectangle);

            int pad = belt.Px(4);
            int size = belt.IconSize;
            bool labels = belt.Settings.ShowLabels;
            // Icons only: the icon sits in the middle; with names it leads the text.
            int x = labels ? pad : (Width - size) / 2;
            if (icon != null) g.DrawImage(icon, x, (Height - size) / 2, size, size);
            if (labels)
            {
                // Without an icon the name starts at the left padding. The text rectangle stops
                // one padding short of the right edge, and a long name is cut to one line ending
                // in an ellipsis.
                int textX = icon != null ? x + size + pad : pad;
                Rectangle r = new Rectangle(textX, 0, Width - textX - pad, Height);
                TextRenderer.DrawText(g, Slot.DisplayName, belt.SlotFont, r, Theme.Text,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            }
            if (Slot.Admin)
            {
                // The blue dot: this slot always runs as administrator.
                int dot = belt.Px(7);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush b = new SolidBrush(Theme.AdminDot))
                    g.FillEllipse(b, Width - dot - belt.Px(3), belt.Px(3), dot, dot);
            }
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            downAt = e.Location;
            dragged = false;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Button != MouseButtons.Left || Slot.IsEmpty || dragged) return;
            Size d = SystemInformation.DragSize;
            // The press counts as still only while both offsets stay under the drag size. With a 4
            // x 4 size, moving 3 right and 2 down stays a click, while 4 right starts a drag.
            if (Math.Abs(e.X - downAt.X) < d.Width && Math.Abs(e.Y - downAt.Y) < d.Height) return;
            // Moved far enough with the button held: this is a drag onto another slot, not a click.
            dragged = true;
            DoDragDrop(this, DragDropEffects.Move);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (dragged) return;
            if (e.Button == MouseButtons.Right || (e.Button == MouseButtons.Left && Slot.IsEmpty))
                belt.ShowSlotMenu(this);
            else if (e.Button == MouseButtons.Left)
                belt.Launch(Index, false);
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            // A slot drag is tested first. Data that is neither files nor web text gets None,
            // which refuses the drop, so OnDragDrop is not raised for it.
            if (e.Data.GetDataPresent(typeof(SlotControl))) e.Effect = DragDropEffects.Move;
            else if (e.Data.GetDataPresent(DataFormats.FileDrop) || DroppedAddress(e.Data) != null) e.Effect = DragDropEffects.Copy;
            else e.Effect = DragDropEffects.None;
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            SlotControl from = e.Data.GetData(typeof(SlotControl)) as SlotControl;
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // When several files are dropped, only the first is assigned.
            if (from != null) belt.SwapSlots(from.Index, Index);
            else if (files != null && files.Length > 0) belt.AssignSlot(Index, files[0]);
            else belt.AssignSlot(Index, DroppedAddress(e.Data));
        }

        /// <summary>Dropped text that is a web address, or null.</summary>
        private static string DroppedAddress(IDataObject data)
        {
            // Unicode text is tried before plain text. A throwaway Slot applies Slot's own IsUrl
            // rule, so drops and slots agree on what counts as a web address.
            string text = data.GetData(DataFormats.UnicodeText) as string ?? data.GetData(DataFormats.Text) as string;
            if (text == null) return null;
            text = text.Trim();
            return new Slot { Target = text }.IsUrl ? text : null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && icon != null) icon.Dispose();
            base.Dispose(disposing);
        }
    }
}
