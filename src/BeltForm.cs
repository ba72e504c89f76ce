/*
 * Runs a borderless launcher window at the top of a screen and registers it with the shell as an
 * appbar, so the desktop work area shrinks to leave room for it. The constructor loads Settings
 * and builds the belt button, one SlotControl per slot and the clock. OnLoad registers and docks
 * the bar, DockBar sizes the window, and LayoutBar places the children using the DPI-scaled size
 * tables. WndProc keeps the appbar registration in step with shell notifications, taskbar restarts
 * and activation. Menus and pickers edit Settings.Slots, and SlotChanged saves each change and
 * pushes it to the matching control, while update checks run on background threads and return to
 * the UI thread through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ToolBelt
{
    /// <summary>
    /// The belt itself: a borderless window that docks to the top edge of the chosen
    /// monitor and reserves that strip from the rest of the desktop (appbar).
    /// </summary>
    class BeltForm : Form
    {
        /// <summary>
        /// Public and mutable; slot controls and menus read it, and edits here are followed by
        /// Settings.Save, so this in-memory copy is what gets written back.
        /// </summary>
        public Settings Settings;

        private readonly BeltButton beltButton;
        /// <summary>
        /// Sized once from Settings.SlotCount; each control's array index matches its index in
        /// Settings.Slots, which Launch, UpdateTip and SlotChanged rely on.
        /// </summary>
        private readonly SlotControl[] slots = new SlotControl[Settings.SlotCount];
        private readonly ClockControl clock;
        private readonly ToolTip tips;
        /// <summary>
        /// Ratio of the screen's horizontal DPI to 96, fixed at construction; e.g. 144 DPI gives
        /// 1.5, so Px(36) returns 54. A later DPI change is not picked up.
        /// </summary>
        private readonly float dpiScale;
        /// <summary>
        /// Both ids come from RegisterWindowMessage, which gives every process the same id for the
        /// same string; 0 means registration failed, and WndProc checks for it before matching.
        /// </summary>
        private readonly int callbackMsg;
        private readonly int taskbarCreatedMsg;
        /// <summary>
        /// -1 matches no real size, so the first LayoutBar always reloads the slot icons.
        /// </summary>
        private int lastIconSize = -1;
        /// <summary>
        /// True only between AppBar.Register and AppBar.Remove; DockBar and the WndProc forwarding
        /// do nothing while it is false.
        /// </summary>
        private bool registered;
        private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// checkingForUpdate and updateWindowOpen are only changed on the UI thread and stop a
        /// second check or a second update dialog from starting while one is running.
        /// </summary>
        private bool checkingForUpdate;
        private bool updateWindowOpen;
        /// <summary>
        /// Non-null while a newer version was offered and postponed; it drives UpdatePending, the
        /// tooltip prefix and the install menu item.
        /// </summary>
        private UpdateInfo pendingUpdate;

        private const int WM_ACTIVATE = 0x0006;
        private const int WM_WINDOWPOSCHANGED = 0x0047;
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_MOVE = 0xF010;
        private const int SC_SIZE = 0xF000;
        private const int SC_MINIMIZE = 0xF020;
        private const int SC_MAXIMIZE = 0xF030;

        public BeltForm()
        {
            Text = "Tool Belt";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Back;
            DoubleBuffered = true;
            AutoScaleMode = AutoScaleMode.None;

            // If extraction fails, Icon stays unset and the belt button falls back to
            // SystemIcons.Application.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // dpiScale is read before any size is computed, because Px, BarHeight and IconSize all
            // depend on it.
            using (Graphics g = CreateGraphics())
                dpiScale = g.DpiX / 96f;

            callbackMsg = AppBar.RegisterWindowMessage("Belvelor.ToolBelt.AppBarMessage");
            taskbarCreatedMsg = AppBar.RegisterWindowMessage("TaskbarCreated");

            // Settings must be loaded before the button, slots and clock are created, because
            // their tips, fonts and icons read it.
            Settings = Settings.Load();

            tips = new ToolTip { AutoPopDelay = 30000, InitialDelay = 500, ReshowDelay = 150, ShowAlways = true };

            beltButton = new BeltButton(this, Icon ?? SystemIcons.Application);
            Controls.Add(beltButton);
            UpdateBeltButtonTip();

            // Index i ties each SlotControl to Settings.Slots[i].
            for (int i = 0; i < slots.Length; i++)
            {
                slots[i] = new SlotControl(this, i);
                Controls.Add(slots[i]);
            }

            clock = new ClockControl(this);
            Controls.Add(clock);

            // Fonts and tips are set up here, but positions are not: layout waits until OnLoad
            // docks the bar and knows its real bounds.
            ApplyFonts();
            UpdateAllTips();
            UpdateClockTip();
            // A static event; the handler is removed again in OnFormClosing so the closed form is
            // no longer called.
            SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
        }

        // ----- DPI helpers -----

        public int Px(int v) { return (int)Math.Round(v * dpiScale); }
        /// <summary>
        /// BarSize indexes three-entry tables, so it must be 0, 1 or 2; e.g. BarSize 1 at 120 DPI
        /// (scale 1.25) gives Px(48) = 60 pixels.
        /// </summary>
        public int BarHeight { get { return Px(BarHeights[Settings.BarSize]); } }
        public int IconSize { get { return Px(IconSizes[Settings.BarSize]); } }

        // ----- Appbar lifecycle -----

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x80;   // WS_EX_TOOLWINDOW: not shown in alt-tab / taskbar
                return cp;
            }
        }

        /// <summary>
        /// Registration has to come before docking, since DockBar returns early until registered is
        /// set.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            RegisterBar();
            DockBar();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // A non-null JustUpdatedFrom marks the first run after an update; clearing SkipVersion
            // lets a later version be offered again even if an earlier one was skipped.
            if (Program.JustUpdatedFrom != null)
            {
                Settings.SkipVersion = string.Empty;
                Settings.Save();
                new ReleaseNotesForm("Tool Belt was updated from " + Program.JustUpdatedFrom + " to " + Program.Version + ". Here's what's new:").Show();
            }

            // Check for updates shortly after startup, then every 6 hours.
            updateTimer.Interval = 15000;
            // The first tick fires 15 seconds after showing, and the handler then stretches the
            // interval to 21,600,000 ms. AutoUpdate is read on every tick, so turning it off stops
            // checks without stopping the timer.
            updateTimer.Tick += delegate
            {
                updateTimer.Interval = 6 * 3600 * 1000;
                if (Settings.AutoUpdate) CheckForUpdates(false);
            };
            updateTimer.Start();
            // Started once, after the window is visible, so a signal only ever closes a form whose
            // handle exists.
            ListenForExitRequest();
        }

        /// <summary>
        /// Lets another process close this instance by setting the named event
        /// Program.ExitSignalName.
        /// </summary>
        private void ListenForExitRequest()
        {
            Thread t = new Thread(delegate()
            {
                try
                {
                    // Opens the event if it already exists or creates it unsignalled; Reset clears
                    // a signal left over from before this instance started, so only a new Set ends
                    // the wait.
                    using (EventWaitHandle h = new EventWaitHandle(false, EventResetMode.ManualReset, Program.ExitSignalName))
                    {
                        h.Reset();
                        h.WaitOne();
                    }
                    // Close must run on the UI thread, so it is queued with BeginInvoke; any
                    // exception on this thread is swallowed.
                    if (!IsDisposed && IsHandleCreated) BeginInvoke((MethodInvoker)Close);
                }
                catch { }
            });
            // A background thread, so this blocked wait never keeps the process alive after the
            // form closes.
            t.IsBackground = true;
            t.Start();
        }

        public bool UpdatePending { get { return pendingUpdate != null; } }

        /// <summary>Checks for a newer version on a background thread.</summary>
        public void CheckForUpdates(bool manual)
        {
            // Called on the UI thread; while a check is running or the update dialog is open,
            // further requests return at once, manual ones included, with no message.
            if (checkingForUpdate || updateWindowOpen) return;
            checkingForUpdate = true;
            Thread t = new Thread(delegate()
            {
                UpdateInfo info = null;
                string error = null;
                // A failure from Updater.Fetch is kept as a message rather than thrown, so it can
                // be reported on the UI thread.
                try { info = Updater.Fetch(); }
                catch (Exception ex) { error = ex.Message; }

                if (IsDisposed || !IsHandleCreated) return;
                // All state changes and message boxes happen in this UI-thread callback; automatic
                // checks show neither the error nor the up-to-date message, only manual ones do.
                BeginInvoke((MethodInvoker)delegate()
                {
                    checkingForUpdate = false;
                    if (error != null)
                    {
                        if (manual)
                            MessageBox.Show("Tool Belt couldn't reach belvelor.com to check for updates.\n\n" +
                                            error + "\n\nCheck your internet connection and try again.",
                                            "Tool Belt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // A result that is not newer clears any postponed update, so the dot and the
                    // install item disappear once the running version catches up.
                    if (!Updater.IsNewer(info))
                    {
                        pendingUpdate = null;
                        beltButton.Invalidate();
                        UpdateBeltButtonTip();
                        if (manual)
                            MessageBox.Show("You have the newest version of Tool Belt (" + Program.Version + ").",
                                            "Tool Belt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // Versions are compared as three-part strings; e.g. SkipVersion "1.4.2" and a
                    // fetched 1.4.2 make an automatic check return silently, while a manual check
                    // still opens the dialog.
                    bool skipped = info.Version.ToString(3) == Settings.SkipVersion;
                    if (skipped && !manual) return;
                    ShowUpdateWindow(info);
                });
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Shows UpdateForm modally and acts on the choice made in it; reached both from a check
        /// and from the install menu item.
        /// </summary>
        private void ShowUpdateWindow(UpdateInfo info)
        {
            if (updateWindowOpen) return;
            // Set before ShowDialog because timer ticks still run during the modal loop;
            // CheckForUpdates sees the flag and does nothing until the dialog closes.
            updateWindowOpen = true;
            UpdateChoice choice;
            using (UpdateForm f = new UpdateForm(info))
            {
                f.ShowDialog(this);
                choice = f.Choice;
            }
            updateWindowOpen = false;

            // After an install, Close runs OnFormClosing, which removes the appbar and saves
            // settings.
            if (choice == UpdateChoice.Installed)
            {
                Close();
                return;
            }
            if (choice == UpdateChoice.Skip)
            {
                // Storing the skipped version makes automatic checks ignore it as long as the
                // fetched version equals it, or until OnShown clears it after an update.
                Settings.SkipVersion = info.Version.ToString(3);
                Settings.Save();
                pendingUpdate = null;
            }
            else
            {
                pendingUpdate = info;          // "Later": keep the orange dot and the menu entry
            }
            // The button is repainted so its look follows pendingUpdate, then the tip that
            // mentions the update is rebuilt.
            beltButton.Invalidate();
            UpdateBeltButtonTip();
        }

        private void UpdateBeltButtonTip()
        {
            // The prefix reads pendingUpdate.Version, so it is only built when UpdatePending is
            // true.
            string prefix = UpdatePending
                ? "UPDATE READY: Tool Belt " + pendingUpdate.Version.ToString(3) + " is available (orange dot). Click here, then \"Install update\".\n\n"
                : string.Empty;
            tips.SetToolTip(beltButton,
                prefix +
                "Tool Belt menu\n\n" +
                "Click here to change the bar size, turn names or the clock on and off,\n" +
                "move the belt to another monitor, make it start with Windows,\n" +
                "check for updates, read the release notes or user guide, or exit Tool Belt.\n\n" +
                "Tip: right-click any slot to change what's in it.");
        }

        /// <summary>
        /// Called from OnLoad and again on TaskbarCreated; each call registers the handle anew with
        /// callbackMsg as the notification message.
        /// </summary>
        private void RegisterBar()
        {
            AppBar.Register(Handle, callbackMsg);
            registered = true;
        }

        private void OnDisplayChanged(object sender, EventArgs e)
        {
            // The event may arrive on another thread; BeginInvoke moves the re-dock to the UI
            // thread and runs it after this handler returns.
            if (IsHandleCreated) BeginInvoke((MethodInvoker)DockBar);
        }

        /// <summary>
        /// Finds the screen whose device name matches Settings.Monitor, ignoring case; if that
        /// monitor is not connected the primary screen is used without changing the setting, so the
        /// belt goes back once the monitor reappears.
        /// </summary>
        private Screen TargetScreen
        {
            get
            {
                foreach (Screen s in Screen.AllScreens)
                    if (string.Equals(s.DeviceName, Settings.Monitor, StringComparison.OrdinalIgnoreCase))
                        return s;
                return Screen.PrimaryScreen;
            }
        }

        /// <summary>
        /// Asks the shell for a strip of BarHeight at the top of the target screen's full bounds,
        /// moves the window to the rectangle it returns, then lays out the children inside it.
        /// </summary>
        private void DockBar()
        {
            if (!registered) return;
            Rectangle r = AppBar.DockTop(Handle, TargetScreen.Bounds, BarHeight);
            Bounds = r;
            LayoutBar();
        }

        /// <summary>
        /// Places the belt button at the left edge, the clock at the right edge and the slots in
        /// the space between them.
        /// </summary>
        private void LayoutBar()
        {
            int h = ClientSize.Height;
            int pad = Px(3);

            // Button width is the height times 1.15, truncated; e.g. h 48 gives 55.
            int btnW = (int)(h * 1.15);
            // Clock width is 104 scaled on Large (BarSize 2) and 86 otherwise; 0 when hidden, so
            // the slots get that space.
            int clockW = Settings.ShowClock
                ? Px(Settings.BarSize == 2 ? 104 : 86)
                : 0;

            beltButton.Bounds = new Rectangle(0, 0, btnW, h);

            clock.Visible = Settings.ShowClock;
            clock.Bounds = new Rectangle(ClientSize.Width - clockW, 0, clockW, h);

            int usable = ClientSize.Width - btnW - clockW - pad * 2;
            // With names hidden a slot is about square: the bar height plus 6 scaled pixels.
            int prefSlotW = Settings.ShowLabels ? Px(SlotWidths[Settings.BarSize]) : h + Px(6);
            // Example at 96 DPI, BarSize 1, 1920 wide and 48 high, names and clock on, 12 slots:
            // btnW 55, clockW 86, pad 3, usable 1773, and 1773/12 = 147 beats the preferred 150,
            // so slotW is 147. The Px(24) floor wins over the usable share.
            int slotW = Math.Max(Px(24), Math.Min(prefSlotW, usable / Settings.SlotCount));
            int slotGap = Px(2);
            int used = slotW * Settings.SlotCount;
            // Continuing the example: used is 1764, centering adds (1773 - 1764)/2 = 4, so the
            // first slot starts at 55 + 3 + 4 = 62; with centering off it starts at 58.
            int startX = btnW + pad + (Settings.CenterSlots ? Math.Max(0, (usable - used) / 2) : 0);

            for (int i = 0; i < slots.Length; i++)
            {
                // Each slot leaves slotGap free on its right and pad above and below; e.g. slotW
                // 147 and h 48 give 145 x 42 at y 3.
                slots[i].Bounds = new Rectangle(startX + i * slotW, pad, slotW - slotGap, h - pad * 2);
            }

            // Icons are reloaded only when the scaled icon size changes, such as after a bar size
            // change; other layout changes keep the loaded icons.
            if (lastIconSize != IconSize)
            {
                lastIconSize = IconSize;
                foreach (SlotControl s in slots) s.RefreshIcon();
            }
            // Invalidate(true) repaints the children too, since their sizes may have changed.
            Invalidate(true);
        }

        // ----- Fonts -----

        public Font SlotFont { get; private set; }
        public Font ClockFont { get; private set; }

        /// <summary>
        /// These four tables and SizeNames are all indexed by Settings.BarSize and keep the same
        /// three-entry order: Small, Medium, Large.
        /// </summary>
        private static readonly int[] BarHeights = { 36, 48, 64 };
        private static readonly int[] IconSizes = { 20, 32, 44 };
        private static readonly int[] SlotWidths = { 120, 150, 190 };
        private static readonly float[] FontSizes = { 8.5f, 9.0f, 10.5f };
        private static readonly string[] SizeNames = { "Small", "Medium", "Large" };

        /// <summary>
        /// The old fonts are disposed before replacement, so only the current SlotFont and
        /// ClockFont are valid to draw with.
        /// </summary>
        private void ApplyFonts()
        {
            if (SlotFont != null) SlotFont.Dispose();
            if (ClockFont != null) ClockFont.Dispose();
            // Sizes are in points, which already scale with DPI, so they are not passed through
            // Px.
            float size = FontSizes[Settings.BarSize];
            SlotFont = new Font("Segoe UI", size, FontStyle.Regular);
            ClockFont = new Font("Segoe UI Semibold", size + 0.5f, FontStyle.Regular);
        }

        // ----- Window proc: appbar callbacks, TaskbarCreated, parent shield -----

        protected override void WndProc(ref Message m)
        {
            // The appbar notification code arrives in wParam; this message is fully handled here
            // and never reaches the base window procedure.
            if (m.Msg == callbackMsg && callbackMsg != 0)
            {
                switch ((int)m.WParam)
                {
                    case 1:   // ABN_POSCHANGED
                        DockBar();
                        break;
                    case 2:   // ABN_FULLSCREENAPP
                        // A non-zero lParam means a fullscreen app became active; zero means it
                        // went away, and TopMost is restored.
                        bool fullscreen = m.LParam != IntPtr.Zero;
                        TopMost = !fullscreen;
                        if (fullscreen) SendToBack();   // let fullscreen apps (games, video) cover us
                        break;
                }
                return;
            }
            // Handled here without the base call; RegisterBar sets registered again, and DockBar
            // then reclaims the strip.
            if (m.Msg == taskbarCreatedMsg && taskbarCreatedMsg != 0)
            {
                RegisterBar();      // Explorer restarted; the appbar must be registered again
                DockBar();
                return;
            }

            if (m.Msg == WM_SYSCOMMAND)
            {
                // Windows uses the low four bits of a system command itself, so they are masked
                // off first; e.g. 0xF012 & 0xFFF0 = 0xF010, which equals SC_MOVE.
                int cmd = m.WParam.ToInt32() & 0xFFF0;
                // Dropping these commands stops the system menu or keyboard from moving, resizing,
                // minimizing or maximizing the bar off its reserved strip.
                if (cmd == SC_MOVE || cmd == SC_SIZE || cmd == SC_MINIMIZE || cmd == SC_MAXIMIZE)
                    return;
            }

            // Other messages go to the base handler first; the appbar forwarding below runs after
            // it.
            base.WndProc(ref m);

            if (registered)
            {
                // The appbar protocol expects its owner to report activation and position changes
                // so the shell can keep the bar's z-order and reserved area in step.
                if (m.Msg == WM_ACTIVATE)
                    AppBar.Activate(Handle);
                else if (m.Msg == WM_WINDOWPOSCHANGED)
                    AppBar.WindowPosChanged(Handle);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The static subscription is dropped first, so no re-dock is queued during or after
            // closing.
            SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
            updateTimer.Stop();
            // Removing the appbar returns the reserved strip to the desktop work area; clearing
            // registered stops WndProc from forwarding.
            if (registered)
            {
                AppBar.Remove(Handle);
                registered = false;
            }
            // Saving on close writes whatever Settings holds at exit, whether or not a menu
            // handler saved it already.
            Settings.Save();
            base.OnFormClosing(e);
        }

        // ----- Launching -----

        public void Launch(int i, bool forceAdmin)
        {
            // i indexes Settings.Slots directly with no range check; callers pass a SlotControl
            // index or a menu's captured index.
            Slot slot = Settings.Slots[i];
            if (slot.IsEmpty) return;

            // A missing target is never started; the user can pick a replacement at once through
            // ChooseProgram and AssignSlot.
            if (slot.IsMissing)
            {
                DialogResult r = MessageBox.Show(
                    "Tool Belt can't find what slot " + (i + 1) + " points to:\n\n" + slot.ExpandedTarget +
                    "\n\nIt may have been moved, renamed, uninstalled, or it's on a drive that isn't connected." +
                    "\n\nDo you want to choose a new program for this slot now?",
                    "Tool Belt", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (r == DialogResult.Yes) ChooseProgram(i);
                return;
            }

            try
            {
                // UseShellExecute lets the shell open documents, shortcuts, folders and URLs as
                // well as programs.
                ProcessStartInfo psi = new ProcessStartInfo(slot.ExpandedTarget) { UseShellExecute = true };
                if (!string.IsNullOrWhiteSpace(slot.Args))
                    psi.Arguments = Environment.ExpandEnvironmentVariables(slot.Args);
                // The working directory becomes the target's folder only for an existing file;
                // URLs and folders keep the default.
                if (!slot.IsUrl && File.Exists(slot.ExpandedTarget))
                    psi.WorkingDirectory = Path.GetDirectoryName(slot.ExpandedTarget);
                // forceAdmin comes from the one-time menu entry; slot.Admin is the stored per-slot
                // choice.
                if (slot.Admin || forceAdmin)
                {
                    // verb "runas" asks Windows for elevation. Ignored for URLs and folders
                    // (Explorer already runs with the caller's token).
                    if (!slot.IsUrl && !slot.IsFolder) psi.Verb = "runas";
                }
                Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                if (ex.NativeErrorCode == 1223) return;   // administrator prompt cancelled
                // Any other Win32 failure gets the same message as the general case below.
                MessageBox.Show("Couldn't open \"" + slot.DisplayName + "\".\n\n" + ex.Message,
                    "Tool Belt", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Couldn't open \"" + slot.DisplayName + "\".\n\n" + ex.Message,
                    "Tool Belt", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ----- Slot assignment -----

        public void AssignSlot(int i, string target)
        {
            // Blank or whitespace targets are ignored; otherwise a fresh Slot replaces the old
            // one, so label, options and admin flag are reset, and the target is stored trimmed.
            if (string.IsNullOrWhiteSpace(target)) return;
            Settings.Slots[i] = new Slot { Target = target.Trim() };
            SlotChanged(i);
        }

        public void SwapSlots(int a, int b)
        {
            // Equal or out-of-range indices do nothing, so Move left on slot 0 (b = -1) or Move
            // right on the last slot changes nothing.
            if (a == b || a < 0 || b < 0 || a >= Settings.SlotCount || b >= Settings.SlotCount) return;
            Slot tmp = Settings.Slots[a];
            Settings.Slots[a] = Settings.Slots[b];
            Settings.Slots[b] = tmp;
            // Both slots are refreshed, and the settings file is saved once per index.
            SlotChanged(a); SlotChanged(b);
        }

        /// <summary>
        /// Every change saves at once, so the file on disk always matches the slots, unless it
        /// could not be read at start.
        /// </summary>
        private void SlotChanged(int i)
        {
            Settings.Save();
            slots[i].RefreshIcon();
            UpdateTip(i);
        }

        // ----- Pickers -----

        private void ChooseProgram(int i)
        {
            // The slot is assigned only on OK; cancelling leaves it untouched.
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "Choose a program, shortcut or file for slot " + (i + 1);
                ofd.Filter = "Programs and shortcuts (*.exe;*.lnk;*.bat;*.cmd;*.url)|*.exe;*.lnk;*.bat;*.cmd;*.url|All files (*.*)|*.*";
                ofd.DereferenceLinks = false;   // keep a .lnk as a shortcut, don't jump to its target
                string cur = Settings.Slots[i].ExpandedTarget;
                // Setting the start folder is best effort; if the current target's path can't be
                // parsed, InitialDirectory stays unset and the dialog picks its own folder.
                try
                {
                    ofd.InitialDirectory = File.Exists(cur) ? Path.GetDirectoryName(cur)
                                                            : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                }
                catch { }
                if (ofd.ShowDialog(this) == DialogResult.OK)
                    AssignSlot(i, ofd.FileName);
            }
        }

        private void ChooseFolder(int i)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                // Launch hands a folder path to the shell, which opens it in File Explorer.
                fbd.Description = "Choose a folder for slot " + (i + 1) + ". Clicking the slot will open this folder in File Explorer.";
                fbd.ShowNewFolderButton = true;
                if (fbd.ShowDialog(this) == DialogResult.OK)
                    AssignSlot(i, fbd.SelectedPath);
            }
        }

        private void ChooseWebsite(int i)
        {
            Slot s = Settings.Slots[i];
            string url = InputBox.Ask("Website for slot " + (i + 1),
                "Type or paste a web address. Example: google.com or https://mail.provider.example\n" +
                "It opens in your default web browser.",
                s.IsUrl ? s.Target : "https://");
            // A null answer ends without change.
            if (url == null) return;
            url = url.Trim();
            if (url.Length == 0 || url == "https://") return;
            if (!url.Contains("://")) url = "https://" + url;
            AssignSlot(i, url);
        }

        // ----- Context menus -----

        private static ToolStripMenuItem Item(string text, string tip, EventHandler click)
        {
            // click may be null for parent items such as Bar size that only hold a submenu.
            ToolStripMenuItem it = new ToolStripMenuItem(text);
            it.ToolTipText = tip;
            if (click != null) it.Click += click;
            return it;
        }

        private ContextMenuStrip NewMenu()
        {
            // Each menu is built fresh on every open and disposes itself after it closes.
            ContextMenuStrip m = new ContextMenuStrip();
            m.ShowItemToolTips = true;
            // The menu is not disposed inside Closed itself; BeginInvoke runs disposal after the
            // current message is handled.
            m.Closed += delegate(object s, ToolStripDropDownClosedEventArgs e)
            {
                BeginInvoke((MethodInvoker)m.Dispose);   // let click handlers finish first
            };
            return m;
        }

        /// <summary>
        /// The handlers below capture i and the Slot object s as they were when the menu opened;
        /// Rename, Command-line options and Always run as administrator change that object in
        /// place, then SlotChanged saves it.
        /// </summary>
        public void ShowSlotMenu(SlotControl ctl)
        {
            int i = ctl.Index;
            Slot s = Settings.Slots[i];
            ContextMenuStrip m = NewMenu();

            // Disabled so the header reads as a title and can't be clicked.
            ToolStripMenuItem header = new ToolStripMenuItem("Slot " + (i + 1) + (s.IsEmpty ? " (empty)" : ": " + s.DisplayName));
            header.Enabled = false;
            header.Font = new Font(header.Font, FontStyle.Bold);
            m.Items.Add(header);
            m.Items.Add(new ToolStripSeparator());

            if (!s.IsEmpty)
            {
                m.Items.Add(Item("Open", "Open " + s.DisplayName + " now - same as left-clicking the slot.",
                    delegate { Launch(i, false); }));
                // Elevation applies only to programs and files, so folders and URLs get no admin
                // entries, matching the runas rule in Launch.
                if (!s.IsUrl && !s.IsFolder)
                    m.Items.Add(Item("Run as administrator (just this once)",
                        "Opens it with full administrator rights this one time.\nWindows will ask you to confirm.",
                        delegate { Launch(i, true); }));
                m.Items.Add(new ToolStripSeparator());
            }

            // Empty slots offer "Put", filled ones "Change to"; all three pickers end in
            // AssignSlot.
            string verb = s.IsEmpty ? "Put" : "Change to";
            m.Items.Add(Item(verb + " a program or file...",
                "Browse for a program (.exe), a shortcut, a script, or any document.\n" +
                "Tip: you can also just drag something from the desktop or File Explorer onto the slot.",
                delegate { ChooseProgram(i); }));
            m.Items.Add(Item(verb + " a folder...",
                "Pick a folder. Clicking the slot will open that folder in File Explorer.\n" +
                "Great for Downloads, a client's share, or a network drive.",
                delegate { ChooseFolder(i); }));
            m.Items.Add(Item(verb + " a website...",
                "Type a web address. Clicking the slot opens it in your default browser.\n" +
                "Tip: you can also drag the address from your browser's address bar onto the slot.",
                delegate { ChooseWebsite(i); }));

            if (!s.IsEmpty)
            {
                m.Items.Add(new ToolStripSeparator());
                m.Items.Add(Item("Rename...", "Change the name shown on the belt.\nLeave it blank to go back to the automatic name.",
                    delegate
                    {
                        string name = InputBox.Ask("Rename slot " + (i + 1), "Name to show on the belt (leave blank for the automatic name):", s.Label);
                        if (name != null) { s.Label = name.Trim(); SlotChanged(i); }
                    }));
                if (!s.IsUrl && !s.IsFolder)
                {
                    m.Items.Add(Item("Command-line options...",
                        "Advanced: extra options passed to the program when it starts.\n" +
                        "Example for Chrome: --incognito    Example for mstsc: /v:server01\n" +
                        "Most people leave this blank.",
                        delegate
                        {
                            string args = InputBox.Ask("Command-line options for slot " + (i + 1),
                                "Extra options passed to " + s.DisplayName + " (leave blank for none):", s.Args);
                            if (args != null) { s.Args = args.Trim(); SlotChanged(i); }
                        }));
                    ToolStripMenuItem admin = Item("Always run as administrator",
                        "When checked, this slot always opens with administrator rights\n" +
                        "(Windows will ask you to confirm each time). A small blue dot marks these slots.",
                        delegate { s.Admin = !s.Admin; SlotChanged(i); });
                    admin.Checked = s.Admin;
                    m.Items.Add(admin);
                }
                // Hidden for URLs and missing targets, which have nothing on disk to select;
                // Explorer's /select switch opens the containing folder with the item highlighted.
                if (!s.IsUrl && !s.IsMissing)
                    m.Items.Add(Item("Open file location", "Shows where this lives on your PC in File Explorer.",
                        delegate { try { Process.Start("explorer.exe", "/select,\"" + s.ExpandedTarget + "\""); } catch { } }));

                m.Items.Add(new ToolStripSeparator());
                ToolStripMenuItem left = Item("Move left", "Swap this slot with the one to its left.\n(You can also drag slots to rearrange them.)",
                    delegate { SwapSlots(i, i - 1); });
                // Disabled at the ends of the row; SwapSlots ignores out-of-range indices as well.
                left.Enabled = i > 0;
                ToolStripMenuItem right = Item("Move right", "Swap this slot with the one to its right.\n(You can also drag slots to rearrange them.)",
                    delegate { SwapSlots(i, i + 1); });
                right.Enabled = i < Settings.SlotCount - 1;
                m.Items.Add(left);
                m.Items.Add(right);
                // A new empty Slot is put in place; nothing on disk is touched.
                m.Items.Add(Item("Clear this slot", "Empties this slot. Nothing is deleted from your PC - only the button is removed.",
                    delegate { Settings.Slots[i] = new Slot(); SlotChanged(i); }));
            }

            // Opens at the slot's bottom-left corner, just below it.
            m.Show(ctl, new Point(0, ctl.Height));
        }

        /// <summary>
        /// Each toggle below flips a Settings flag, saves it, then re-runs the layout or docking it
        /// affects.
        /// </summary>
        public void ShowMainMenu(Control anchor)
        {
            ContextMenuStrip m = NewMenu();

            ToolStripMenuItem header = new ToolStripMenuItem("Tool Belt " + Program.Version);
            header.Enabled = false;
            header.Font = new Font(header.Font, FontStyle.Bold);
            m.Items.Add(header);
            m.Items.Add(new ToolStripSeparator());

            // Bar size
            ToolStripMenuItem size = Item("Bar size", "How tall the belt is. Bigger = bigger icons and text.\nChanges instantly.", null);
            for (int i = 0; i < SizeNames.Length; i++)
            {
                // The loop variable is copied because a C# for loop shares one variable across
                // iterations; without the copy every item would set BarSize to 3, its value after
                // the loop.
                int sizeIndex = i;
                ToolStripMenuItem it = Item(SizeNames[i], SizeNames[i] + " belt (" + BarHeights[i] + " pixels tall at 100% scaling).",
                    delegate
                    {
                        // A size change alters the bar height, so DockBar must re-reserve the
                        // strip with the shell; ApplyFonts runs first so the layout that follows
                        // uses the new fonts.
                        Settings.BarSize = sizeIndex;
                        Settings.Save();
                        ApplyFonts();
                        DockBar();
                    });
                it.Checked = Settings.BarSize == i;
                size.DropDownItems.Add(it);
            }
            m.Items.Add(size);

            // Names, centering and the clock do not change the bar height, so LayoutBar alone is
            // enough for these three toggles.
            ToolStripMenuItem labels = Item("Show names next to icons",
                "On: each slot shows its icon AND its name.\nOff: icons only - smaller buttons, cleaner look.",
                delegate { Settings.ShowLabels = !Settings.ShowLabels; Settings.Save(); LayoutBar(); });
            labels.Checked = Settings.ShowLabels;
            m.Items.Add(labels);

            ToolStripMenuItem center = Item("Center the slots",
                "On: the 12 slots sit in the middle of the belt.\nOff: they line up on the left, next to this button.",
                delegate { Settings.CenterSlots = !Settings.CenterSlots; Settings.Save(); LayoutBar(); });
            center.Checked = Settings.CenterSlots;
            m.Items.Add(center);

            ToolStripMenuItem clk = Item("Show clock", "Shows the time (and date on Medium/Large) at the right end of the belt.",
                delegate { Settings.ShowClock = !Settings.ShowClock; Settings.Save(); LayoutBar(); });
            clk.Checked = Settings.ShowClock;
            m.Items.Add(clk);

            // Monitor
            ToolStripMenuItem mon = Item("Show on monitor", "Pick which screen the belt docks to (if you have more than one).", null);
            // Monitors are numbered in Screen.AllScreens order, and the check mark goes to the
            // screen TargetScreen picks, which may be the primary fallback.
            Screen current = TargetScreen;
            int n = 1;
            foreach (Screen s in Screen.AllScreens)
            {
                string name = "Monitor " + (n++) + "  (" + s.Bounds.Width + " x " + s.Bounds.Height + ")" + (s.Primary ? "  - main" : string.Empty);
                ToolStripMenuItem it = Item(name, "Move the belt to the top of this screen.",
                    delegate { Settings.Monitor = s.DeviceName; Settings.Save(); DockBar(); });
                it.Checked = s.DeviceName == current.DeviceName;
                mon.DropDownItems.Add(it);
            }
            m.Items.Add(mon);

            // Unlike the other toggles, this handler does not call Settings.Save; OnFormClosing
            // saves the value at exit.
            ToolStripMenuItem startup = Item("Start Tool Belt when Windows starts",
                "When checked, the belt appears automatically every time you sign in to Windows.",
                delegate { Settings.StartWithWindows = !Settings.StartWithWindows; });
            startup.Checked = Settings.StartWithWindows;
            m.Items.Add(startup);

            m.Items.Add(new ToolStripSeparator());

            m.Items.Add(Item("Clear all slots...", "Empties all 12 slots so you can start fresh. You'll be asked to confirm.",
                delegate
                {
                    if (MessageBox.Show("Empty all 12 slots?\n\nNothing is deleted from your PC - only the buttons are removed.",
                        "Tool Belt", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    // Slots are cleared one at a time, and each SlotChanged writes the settings
                    // file, so it is written once per slot.
                    for (int i = 0; i < Settings.SlotCount; i++) { Settings.Slots[i] = new Slot(); SlotChanged(i); }
                }));

            // The folder is created first so Explorer has something to open even if settings were
            // never saved.
            m.Items.Add(Item("Open settings folder", "Opens the folder holding ToolBelt.ini, the file with all your slots and settings.\n" +
                "Copy that file to another PC to bring your belt along.",
                delegate { try { Directory.CreateDirectory(Settings.Folder); Process.Start("explorer.exe", "\"" + Settings.Folder + "\""); } catch { } }));

            m.Items.Add(new ToolStripSeparator());

            if (UpdatePending)
            {
                // Copied into a local so the item installs the version named in its text even if
                // pendingUpdate changes while the menu is open.
                UpdateInfo waiting = pendingUpdate;
                ToolStripMenuItem avail = Item("Install update: Tool Belt " + waiting.Version.ToString(3),
                    "A newer version is ready (that's what the orange dot means).\n" +
                    "Shows what's new, then downloads, verifies and installs it.\n" +
                    "Your slots and settings are kept.",
                    delegate { ShowUpdateWindow(waiting); });
                avail.Font = new Font(avail.Font, FontStyle.Bold);
                // Bold orange, tying the item to the orange dot named in the button's tooltip.
                avail.ForeColor = Color.FromArgb(0xC8, 0x5A, 0x00);
                m.Items.Add(avail);
            }
            m.Items.Add(Item("Check for updates now", "Asks belvelor.com right now whether a newer Tool Belt exists.\n" +
                "You'll see the answer either way. Nothing installs unless you click \"Update now\".",
                delegate { CheckForUpdates(true); }));
            // Turning automatic checks on starts a silent check at once instead of waiting for the
            // next timer tick.
            ToolStripMenuItem auto = Item("Check for updates automatically",
                "When checked, Tool Belt quietly checks belvelor.com shortly after it starts and every 6 hours,\n" +
                "and tells you when a new version is ready. It never installs anything without asking.",
                delegate { Settings.AutoUpdate = !Settings.AutoUpdate; Settings.Save(); if (Settings.AutoUpdate) CheckForUpdates(false); });
            auto.Checked = Settings.AutoUpdate;
            m.Items.Add(auto);

            m.Items.Add(Item("Release notes", "What changed in every version of Tool Belt.",
                delegate { new ReleaseNotesForm("Tool Belt " + Program.Version + " - what's changed").Show(); }));
            m.Items.Add(Item("User guide", "Opens the Tool Belt user guide in your web browser.",
                delegate { OpenGuide(); }));
            m.Items.Add(Item("About Tool Belt", "Version and copyright information.",
                delegate { MessageBox.Show("Tool Belt " + Program.Version + "\n\n" +
                    "A launcher bar that docks across the top of your screen with 12 slots for the tools you use most.\n\n" +
                    "Copyright (c) 2026 Belvelor LLC", "About Tool Belt", MessageBoxButtons.OK, MessageBoxIcon.Information); }));
            m.Items.Add(Item("Exit Tool Belt", "Closes the belt and gives the space at the top of the screen back to your other windows.\n" +
                "Your slots are saved and will be there next time.",
                delegate { Close(); }));

            m.Show(anchor, new Point(0, anchor.Height));
        }

        /// <summary>
        /// Copies the embedded Guide.html to a fixed name in the temp folder, overwriting any
        /// earlier copy, and opens it with the default handler for .html files.
        /// </summary>
        private void OpenGuide()
        {
            try
            {
                string tmp = Path.Combine(Path.GetTempPath(), "ToolBelt-Guide.html");
                using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream("Guide.html"))
                using (FileStream dst = File.Create(tmp))
                    src.CopyTo(dst);
                Process.Start(new ProcessStartInfo(tmp) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any failure is reported, including a missing resource, where
                // GetManifestResourceStream returns null and the copy throws.
                MessageBox.Show("Couldn't open the guide.\n\n" + ex.Message, "Tool Belt");
            }
        }

        // ----- Tooltips -----

        private void UpdateAllTips()
        {
            for (int i = 0; i < slots.Length; i++) UpdateTip(i);
        }

        /// <summary>
        /// Rebuilds one slot's tooltip from Settings.Slots[i]; SlotChanged calls it after every
        /// edit, so the tip follows the slot.
        /// </summary>
        private void UpdateTip(int i)
        {
            Slot s = Settings.Slots[i];
            string head = "Slot " + (i + 1);
            string text;
            if (s.IsEmpty)
            {
                text = head + " is empty.\n\nClick (or right-click) to put a program, folder or website here.\n" +
                       "Or drag a program, shortcut, file or folder from your desktop or\nFile Explorer and drop it right on this slot.";
            }
            else
            {
                // The kind line shows the stored Target, not the expanded path, so environment
                // variables appear as typed.
                string kind = s.IsUrl ? "Website" : (s.IsFolder ? "Folder" : "Program / file");
                text = head + ": " + s.DisplayName + "\n\n" +
                    kind + ":  " + s.Target + (string.IsNullOrWhiteSpace(s.Args) ? string.Empty : "\nOptions:  " + s.Args) +
                    (s.Admin ? "\nAlways runs as administrator (blue dot)." : string.Empty) +
                    (s.IsMissing ? "\n\n!! Can't find this any more - it may have been moved or uninstalled.\n   Right-click to choose a new one." : string.Empty) +
                    "\n\nClick to open it.\n" +
                    "Right-click to rename, change, run as admin, move or clear it.\n" +
                    "Drag it onto another slot to swap places.\n" +
                    "Drop a different file on it to replace it.";
            }
            tips.SetToolTip(slots[i], text);
        }

        /// <summary>
        /// The date and time are captured when this runs, so the tip only changes when it is called
        /// again.
        /// </summary>
        public void UpdateClockTip()
        {
            tips.SetToolTip(clock, DateTime.Now.ToString("dddd, MMMM d, yyyy") + "\n" + DateTime.Now.ToString("t") +
                "\n\nTurn the clock off from the Tool Belt menu (far-left button).");
        }
    }
}
