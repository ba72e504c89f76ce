using System;
using System.IO;
using System.Text.RegularExpressions;

namespace ToolBelt
{
    /// <summary>One program or website on the belt.</summary>
    public class Slot
    {
        /// <summary>
        /// Environment variables such as %WINDIR% are stored unexpanded and expanded only when
        /// used.
        /// </summary>
        public string Target = String.Empty; // file path, folder, program name, or web address
        public string Args   = String.Empty;
        public string Label  = String.Empty; // empty = name taken from the target itself
        public bool   Admin;

        public bool IsEmpty { get { return String.IsNullOrWhiteSpace(Target); } }

        /// <summary>Target with Windows's own variables filled in - this is what gets checked and passed on.</summary>
        public string ExpandedTarget { get { return Environment.ExpandEnvironmentVariables(Target ?? ""); } }

        /// <summary>A web address instead of a file.</summary>
        public bool IsUrl { get { return !IsEmpty && Regex.IsMatch(Target.Trim(), @"^[a-zA-Z][a-zA-Z0-9+.\-]*://"); } }

        /// <summary>
        /// Like IsMissing, this touches the disk on every read.
        /// </summary>
        public bool IsFolder { get { return !IsEmpty && !IsUrl && Directory.Exists(ExpandedTarget); } }

        /// <summary>True when the target is a file path that no longer exists.</summary>
        public bool IsMissing
        {
            get
            {
                if (IsEmpty || IsUrl) return false;
                string t = ExpandedTarget;
                return !File.Exists(t) && !Directory.Exists(t);
            }
        }

        /// <summary>Label typed by the user, or a tidied-up version of the target.</summary>
        public string DisplayName
        {
            get
            {
                // A non-blank user label always wins and is trimmed.
                if (!String.IsNullOrWhiteSpace(Label)) return Label.Trim();
                if (IsEmpty) return String.Empty;
                string t = ExpandedTarget.Trim();
                try
                {
                    if (IsUrl)
                    {
                        string host = new Uri(t).Host;
                        if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) host = host.Substring(4);
                        return host;
                    }
                    if (Directory.Exists(t))
                    {
                        DirectoryInfo di = new DirectoryInfo(t);
                        // A drive root such as "C:\" can give an empty name, so the full path is
                        // shown instead.
                        return String.IsNullOrEmpty(di.Name) ? t : di.Name;
                    }
                    if (t.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(t))
                    {
                        string desc = System.Diagnostics.FileVersionInfo.GetVersionInfo(t).FileDescription;
                        // The program's own description is used only when it is short enough to
                        // fit a slot; longer ones fall back to the file name.
                        if (!String.IsNullOrWhiteSpace(desc) && desc.Length <= 28) return desc.Trim();
                    }
                    return Path.GetFileNameWithoutExtension(t);
                }
                catch { return Path.GetFileName(t); }
            }
        }

        /// <summary>
        /// Copies every field so edits to the copy never reach the original.
        /// </summary>
        public Slot Clone() { return new Slot { Target = Target, Args = Args, Label = Label, Admin = Admin }; }
    }
}
