/*
 * Shows the offered version, its date and its notes, and leaves the user's answer in Choice for
 * the caller to read after the dialog closes. Skip sets Skip and closes. Later, Esc and the close
 * box all keep the preset Later. Update now runs the download, check and install on a background
 * thread and feeds the progress bar through BeginInvoke. On success it sets Installed and closes;
 * on failure it shows the message in red and re-enables the buttons. While that thread runs, the
 * busy flag refuses every close.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ToolBelt
{
    /// <summary>Offers a newer version: Update now, Skip this version, or Later.</summary>
    internal class UpdateForm : Form
    {
        private readonly UpdateInfo info;
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Label status = new Label();
        private readonly Button updateNow = new Button();
        private readonly Button skip = new Button();
        private readonly Button later = new Button();
        private bool busy;

        /// <summary>Later unless a button says otherwise, so closing the window means Later.</summary>
        public UpdateChoice Choice { get; private set; }

        public UpdateForm(UpdateInfo info)
        {
            this.info = info;
            Choice = UpdateChoice.Later;
            Text = "Tool Belt update";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(520, 400);

            Label head = new Label();
            // ToString(3) shows three parts, for example 1.2.3 for version 1.2.3.0.
            head.Text = "Tool Belt " + info.Version.ToString(3) + " is available - you have " + Program.Version + ".";
            head.Font = new Font(Font, FontStyle.Bold);
            head.SetBounds(12, 12, 496, 22);
            Controls.Add(head);

            Label date = new Label();
            date.Text = "Released: " + info.Published;
            date.SetBounds(12, 36, 496, 20);
            Controls.Add(date);

            TextBox notes = new TextBox();
            notes.Multiline = true;
            notes.ReadOnly = true;
            notes.ScrollBars = ScrollBars.Vertical;
            notes.Text = info.Notes;
            notes.SetBounds(12, 60, 496, 220);
            Controls.Add(notes);

            progress.SetBounds(12, 288, 496, 18);
            progress.Visible = false;
            Controls.Add(progress);
            status.SetBounds(12, 310, 496, 40);
            Controls.Add(status);

            updateNow.Text = "Update now";
            updateNow.SetBounds(12, 358, 130, 30);
            updateNow.Click += delegate { StartUpdate(); };
            skip.Text = "Skip this version";
            skip.SetBounds(150, 358, 130, 30);
            skip.Click += delegate { Choice = UpdateChoice.Skip; Close(); };
            later.Text = "Later";
            later.SetBounds(378, 358, 130, 30);
            later.Click += delegate { Close(); };
            Controls.Add(updateNow);
            Controls.Add(skip);
            Controls.Add(later);
            // Enter starts the update, and Esc acts as Later.
            AcceptButton = updateNow;
            ActiveControl = updateNow;
            CancelButton = later;
        }

        private void StartUpdate()
        {
            busy = true;
            // All three buttons are disabled so the update cannot start twice and no button can
            // end the dialog mid-download.
            updateNow.Enabled = skip.Enabled = later.Enabled = false;
            progress.Value = 0;
            progress.Visible = true;
            status.ForeColor = SystemColors.ControlText;
            status.Text = "Downloading and checking Tool Belt " + info.Version.ToString(3) + "...";
            // The download blocks, so it runs off the UI thread; results come back through
            // BeginInvoke, which the open window keeps valid (it can't close while busy).
            Thread t = new Thread(delegate()
            {
                string error = null;
                // Install runs only on what DownloadAndVerify returns, and an exception from
                // either step becomes the error text. Progress is clamped to the bar's 0 to 100
                // range, because ProgressBar throws outside it: a report of 105 shows as 100, and
                // -1 shows as 0.
                try { Updater.Install(Updater.DownloadAndVerify(info, delegate(int p) { BeginInvoke((MethodInvoker)delegate { progress.Value = Math.Max(0, Math.Min(100, p)); }); })); }
                catch (Exception ex) { error = ex.Message; }
                BeginInvoke((MethodInvoker)delegate
                {
                    // busy is cleared before Close; otherwise OnFormClosing would cancel the close
                    // that reports success.
                    busy = false;
                    if (error == null) { Choice = UpdateChoice.Installed; Close(); return; }
                    progress.Visible = false;
                    status.ForeColor = Color.Firebrick;
                    status.Text = error;
                    updateNow.Enabled = skip.Enabled = later.Enabled = true;
                });
            });
            // As a background thread, it does not keep the process alive if the program exits.
            t.IsBackground = true;
            t.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing mid-download would leave the worker nowhere to report to.
            if (busy) e.Cancel = true;
            base.OnFormClosing(e);
        }
    }
}
