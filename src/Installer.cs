using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ToolBelt
{
    /// <summary>Whether this copy of the program is the real installed one.</summary>
    internal static class Installer
    {
        /// <summary>The uninstall-list entry written by the installer.</summary>
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BelvelorToolBelt";

        /// <summary>True when the program is running from the folder its installer recorded.</summary>
        public static bool IsInstalledCopy
        {
            get
            {
                try
                {
                    // Reads the per-user uninstall entry; a missing key or value means not
                    // installed.
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    {
                        string folder = k == null ? null : k.GetValue("InstallLocation") as string;
                        // The trailing backslash stops a folder such as "Belt" from matching an
                        // executable in "BeltOld".
                        return folder != null && Application.ExecutablePath.StartsWith(
                            folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch { return false; }
            }
        }

        /// <summary>Keeps Apps &amp; features listing the version that is actually running.</summary>
        public static void SyncInstalledVersion()
        {
            // A portable or downloaded copy must not overwrite the installed copy's listed
            // version.
            if (!IsInstalledCopy) return;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey, true))
                    if (k != null && (k.GetValue("DisplayVersion") as string) != Program.Version)
                        k.SetValue("DisplayVersion", Program.Version);
            }
            catch { }
        }
    }
}
