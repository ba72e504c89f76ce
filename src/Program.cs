using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ToolBelt
{
    internal static class Program
    {
        public static readonly Version CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>CurrentVersion without the fourth component.</summary>
        public static string Version
        {
            get { return CurrentVersion.ToString(3); }
        }

        public const string AppName = "Tool Belt";

        /// <summary>Set when this copy was started by an updater; it then waits for the
        /// outgoing copy to let go of the single-instance mutex.</summary>
        public static string JustUpdatedFrom = null;
        private const string MutexName = "Belvelor.ToolBelt.SingleInstance";

        /// <summary>A named event a running copy can be told to quit through.</summary>
        public const string ExitSignalName = "Belvelor.ToolBelt.ExitRequest";

        /// <summary>Without this, Windows lies about the screen's real size to make old
        /// programs look right - which puts the belt in the wrong place on any display
        /// scaled above 100%.</summary>
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Windows Forms and the shell image list calls need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            foreach (string a in args)
                if (a.Equals("--exit", StringComparison.OrdinalIgnoreCase))
                {
                    // "--exit" is handled before the mutex, so it works even while another copy
                    // holds it.
                    RequestRunningCopyToExit();
                    return;
                }

            // --updated only rides along when an updater is starting this copy.
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i].Equals("--updated", StringComparison.OrdinalIgnoreCase))
                    JustUpdatedFrom = args[i + 1];

            // Only one bar, ever.
            using (Mutex single = new Mutex(false, MutexName))
            {
                bool first;
                // A copy started by the updater waits up to 20 seconds for the outgoing copy to
                // exit; an ordinary start gives up at once.
                try { first = single.WaitOne(JustUpdatedFrom != null ? 20000 : 0); }
                catch (AbandonedMutexException) { first = true; } // a crash can leave it held
                if (!first)
                {
                    MessageBox.Show(
                        AppName + " is already running - look along the top edge of your screen.\n\n" +
                        "If you don't see it, it may be docked on another monitor. Click the belt " +
                        "button at its far left and use \"Show on monitor\" to bring it back.",
                        AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                try
                {
                    // Must run before any window is created to take effect; failure is ignored.
                    try { SetProcessDPIAware(); } catch { }
                    // Runs after taking the mutex, so the outgoing copy has already released it
                    // and is at or near exit.
                    Updater.CleanUpOldCopy();
                    Installer.SyncInstalledVersion();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new BeltForm());
                }
                finally { single.ReleaseMutex(); }
            }
        }

        /// <summary>Signals a running copy to quit and waits up to ten seconds for it
        /// to let go of the single-instance mutex.</summary>
        private static void RequestRunningCopyToExit()
        {
            try
            {
                // Manual reset keeps the signal set until reset, so a copy that checks late still
                // sees it.
                using (EventWaitHandle ev = new EventWaitHandle(false, EventResetMode.ManualReset, ExitSignalName))
                    ev.Set();

                using (Mutex m = new Mutex(false, MutexName))
                {
                    bool got;
                    // Owning the mutex proves the running copy has gone; it is released
                    // immediately.
                    try { got = m.WaitOne(10000); }
                    catch (AbandonedMutexException) { got = true; }
                    if (got) m.ReleaseMutex();
                }

                // The signal is cleared afterwards so the next copy started is not told to quit at
                // once.
                using (EventWaitHandle ev = new EventWaitHandle(false, EventResetMode.ManualReset, ExitSignalName))
                    ev.Reset();
            }
            catch { }
        }
    }
}
