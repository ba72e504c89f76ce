using System;
using System.Drawing;
using System.Windows.Forms;

namespace ToolBelt
{
    /// <summary>The time, and on Medium and Large the date, at the belt's right end.</summary>
    internal class ClockControl : Control
    {
        private readonly BeltForm belt;
        private readonly Timer timer = new Timer();

        public ClockControl(BeltForm belt)
        {
            this.belt = belt;
            DoubleBuffered = true;
            // Once a second, so the minute turns over on time.
            timer.Interval = 1000;
            timer.Tick += delegate { Invalidate(); };
            timer.Start();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            // The tip holds the time it was made at, so it is made again as the mouse arrives.
            belt.UpdateClockTip();
            base.OnMouseEnter(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Theme.Back);
            DateTime now = DateTime.Now;
            string text = now.ToString("t");
            // Small is too short for two lines.
            if (belt.Settings.BarSize >= 1) text += "\n" + now.ToString("d");
            TextRenderer.DrawText(e.Graphics, text, belt.ClockFont, ClientRectangle, Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
