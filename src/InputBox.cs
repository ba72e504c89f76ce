/*
 * Builds a fixed, top-most dialog with a prompt label, a text box, and OK and Cancel buttons
 * stacked top to bottom. It shows the dialog modally and returns the box's text only when OK
 * closes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ToolBelt
{
    /// <summary>A small modal box that asks for one line of text.</summary>
    internal static class InputBox
    {
        /// <summary>Returns the text typed, or null when the box was cancelled.</summary>
        public static string Ask(string title, string prompt, string initial)
        {
            using (Form f = new Form())
            using (Label label = new Label())
            using (TextBox box = new TextBox())
            using (Button ok = new Button())
            using (Button cancel = new Button())
            {
                f.Text = title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.ShowInTaskbar = false;
                f.TopMost = true;

                label.Text = prompt;
                // Height 0 with AutoSize and a 456-pixel maximum width lets a long prompt wrap and
                // grow downward. The text box below is then placed from the label's resulting
                // bottom.
                label.SetBounds(12, 12, 456, 0);
                label.AutoSize = true;
                label.MaximumSize = new Size(456, 0);
                f.Controls.Add(label);

                box.Text = initial ?? String.Empty;
                box.SetBounds(12, label.Bottom + 10, 456, 24);
                f.Controls.Add(box);

                ok.Text = "OK";
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(300, box.Bottom + 12, 80, 28);
                cancel.Text = "Cancel";
                cancel.DialogResult = DialogResult.Cancel;
                // Both buttons sit at the right: Cancel ends at x 468, which leaves the same
                // 12-pixel margin on the 480-wide client area as on the left.
                cancel.SetBounds(388, box.Bottom + 12, 80, 28);
                f.Controls.Add(ok);
                f.Controls.Add(cancel);
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                f.ClientSize = new Size(480, ok.Bottom + 12);

                // Closing through the title bar also yields Cancel, so it returns null too. The
                // box's text is read before the using blocks dispose the controls.
                return f.ShowDialog() == DialogResult.OK ? box.Text : null;
            }
        }
    }
}
