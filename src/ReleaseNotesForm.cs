/*
 * Shows a bold heading label above a read-only, vertically scrolling text box filled from the
 * embedded ReleaseNotes.txt resource.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ToolBelt
{
    /// <summary>A heading above the release notes that ship inside the program.</summary>
    internal class ReleaseNotesForm : Form
    {
        public ReleaseNotesForm(string heading)
        {
            Text = "Tool Belt - release notes";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 420);
            TopMost = true;

            TextBox notes = new TextBox();
            notes.Multiline = true;
            notes.ReadOnly = true;
            notes.ScrollBars = ScrollBars.Vertical;
            notes.Dock = DockStyle.Fill;
            // Line endings are first folded to \n and then widened to Environment.NewLine, so the
            // multiline box breaks lines the same way whatever endings the resource was stored
            // with.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ReleaseNotes.txt"))
            using (StreamReader r = new StreamReader(s))
                notes.Text = r.ReadToEnd().Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            Controls.Add(notes);

            Label head = new Label();
            head.Text = heading;
            head.Dock = DockStyle.Top;
            head.Height = 40;
            head.Padding = new Padding(8, 0, 8, 0);
            head.TextAlign = ContentAlignment.MiddleLeft;
            head.Font = new Font(Font, FontStyle.Bold);
            // The heading is added after the filled box because WinForms docks the later-added
            // control first. The heading therefore takes the top strip and the notes fill the
            // rest.
            Controls.Add(head);
        }
    }
}
