/*
 * Holds the belt's options and its twelve slots, and reads and writes them as a key=value text
 * file in the user's roaming application data. Load builds an object from the file and writes out
 * defaults when there is no file yet. If reading fails, Load marks the object unread, so Save then
 * leaves the existing file untouched. Save rewrites every key in one pass through a temporary
 * file. StartWithWindows is separate from the file and keeps its state in the current user's Run
 * registry key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ToolBelt
{
    public class Settings
    {
        /// <summary>
        /// Sets the length of Slots and the range of slot numbers Load accepts, Slot1 to Slot12.
        /// </summary>
        public const int SlotCount = 12;

        public Slot[] Slots = new Slot[SlotCount];

        /// <summary>
        /// Ranges from 0 to 2; Load clamps any other value into that range.
        /// </summary>
        public int BarSize = 1;

        public bool ShowLabels = true;
        public bool ShowClock  = true;
        public string Monitor  = String.Empty; // empty = show on every screen
        public bool CenterSlots;
        public bool   AutoUpdate = true;  // once a day, quietly - never interrupts
        public string SkipVersion = String.Empty;

        // Set when the file could not be read, so Save leaves the user's file as it is.
        private bool unread;

        /// <summary>
        /// Every entry starts as an empty Slot, so a new object has no null slots.
        /// </summary>
        public Settings()
        {
            for (int i = 0; i < SlotCount; i++) Slots[i] = new Slot();
        }

        public static string Folder
        {
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Belvelor"), "ToolBelt"); }
        }
        public static string FilePath { get { return Path.Combine(Folder, "ToolBelt.ini"); } }

        /// <summary>
        /// Only the first four slots get targets. %WINDIR% is stored unexpanded and is filled in by
        /// Slot.ExpandedTarget when used.
        /// </summary>
        private static Settings Defaults()
        {
            Settings s = new Settings();
            s.Slots[0].Target = @"%WINDIR%\explorer.exe";
            s.Slots[0].Label  = "File Explorer";
            s.Slots[1].Target = @"%WINDIR%\System32\notepad.exe";
            s.Slots[1].Label  = "Notepad";
            s.Slots[2].Target = @"%WINDIR%\System32\calc.exe";
            s.Slots[2].Label  = "Calculator";
            s.Slots[3].Target = @"%WINDIR%\System32\Taskmgr.exe";
            s.Slots[3].Label  = "Task Manager";
            return s;
        }

        public static Settings Load()
        {
            // On first run the defaults are written at once, so the user has a file to edit.
            if (!File.Exists(FilePath)) { Settings fresh = Defaults(); fresh.Save(); return fresh; }
            Settings s = new Settings();
            try
            {
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    string line = raw.Trim();
                    // Blank lines, comments and section headers are skipped, so [Belt] and [Slots]
                    // are only decoration and a key is read the same in either section.
                    if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("[")) continue;
                    int eq = line.IndexOf('=');
                    // Drops lines with no '=' and lines whose key would be empty. Only the first
                    // '=' splits the line, so Slot1.Args=a=b gives the value a=b.
                    if (eq < 1) continue;
                    // Keys are lowercased, so BarSize and barsize match. A repeated key overwrites
                    // the earlier value.
                    string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    string val = line.Substring(eq + 1).Trim();
                    switch (key)
                    {
                        // A value that does not parse leaves 0 through TryParse. BarSize=7 is
                        // clamped to 2 and -3 to 0.
                        case "barsize":    Int32.TryParse(val, out s.BarSize); s.BarSize = Math.Max(0, Math.Min(2, s.BarSize)); break;
                        // Only the exact text 1 counts as true; true, yes and 0 all read as false.
                        case "showlabels": s.ShowLabels = val == "1"; break;
                        case "showclock":  s.ShowClock  = val == "1"; break;
                        case "centerslots": s.CenterSlots = val == "1"; break;
                        case "monitor":    s.Monitor    = val; break;
                        case "autoupdate": s.AutoUpdate = val == "1"; break;
                        case "skipversion": s.SkipVersion = val; break;
                    }
                    // Every line also gets this slot check: slot3.target gives index 2 and field
                    // target. A digit run too large for Int32 throws and sends the whole load to
                    // the catch below.
                    Match sm = Regex.Match(key, @"^slot(\d+)\.(\w+)$");
                    if (!sm.Success) continue;
                    int idx = Int32.Parse(sm.Groups[1].Value) - 1;
                    // Slot0 and numbers above SlotCount are ignored.
                    if (idx < 0 || idx >= SlotCount) continue;
                    Slot slot = s.Slots[idx];
                    switch (sm.Groups[2].Value)
                    {
                        case "target": slot.Target = val; break;
                        case "args":   slot.Args   = val; break;
                        case "label":  slot.Label  = val; break;
                        case "admin":  slot.Admin  = val == "1"; break;
                    }
                }
            }
            // A locked or half-written settings file just means defaults for now; the file
            // itself is kept for the next start.
            catch { s = Defaults(); s.unread = true; }

            return s;
        }

        public void Save()
        {
            // Prevents a file that could not be read from being replaced by the defaults loaded in
            // its place.
            if (unread) return;
            try
            {
                Directory.CreateDirectory(Folder);
                List<string> lines = new List<string>();
                lines.Add("; Tool Belt settings - saved automatically every time you change something.");
                lines.Add("; You can edit this in Notepad while Tool Belt is closed.");
                lines.Add("[Belt]");
                lines.Add("BarSize=" + BarSize);
                lines.Add("ShowLabels=" + (ShowLabels ? 1 : 0));
                lines.Add("ShowClock="  + (ShowClock ? 1 : 0));
                lines.Add("CenterSlots=" + (CenterSlots ? 1 : 0));
                lines.Add("Monitor="    + Monitor);
                lines.Add("AutoUpdate=" + (AutoUpdate ? 1 : 0));
                lines.Add("SkipVersion=" + SkipVersion);
                lines.Add("[Slots]");
                // All twelve slots are written, empty ones included, under the key names Load's
                // pattern matches.
                for (int i = 0; i < SlotCount; i++)
                {
                    Slot s = Slots[i];
                    string n = "Slot" + (i + 1);
                    lines.Add(n + ".Target=" + s.Target);
                    lines.Add(n + ".Args="   + s.Args);
                    lines.Add(n + ".Label="  + s.Label);
                    lines.Add(n + ".Admin="  + (s.Admin ? 1 : 0));
                }
                // Write beside the real file and then swap it in, so a crash never leaves
                // a half-written file.
                string tmp = FilePath + ".tmp";
                File.WriteAllLines(tmp, lines.ToArray());
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
            }
            catch { /* settings are a convenience; never allowed to disturb the belt */ }
        }

        // ===== Start with Windows (per-user - doesn't need to be an administrator) =====

        private const string RunKey  = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunName = "Belvelor Tool Belt";

        public static bool StartWithWindows
        {
            get
            {
                // Only checks that the value exists, not that it points at this copy.
                try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue(RunName) != null; }
                catch { return false; }
            }
            set
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                    {
                        // The path is quoted so a folder name with spaces still starts as one
                        // command.
                        if (value) k.SetValue(RunName, "\"" + Application.ExecutablePath + "\"");
                        else k.DeleteValue(RunName, false);
                    }
                }
                catch { }
            }
        }
    }
}
