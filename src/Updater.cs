/*
 * Checks a JSON feed for a newer release, downloads it, verifies it and swaps it in for the
 * running program file. Fetch reads the feed into an UpdateInfo, and IsNewer compares it with the
 * running version. DownloadAndVerify saves the file to a temp folder and checks its size, SHA-256
 * hash and assembly version. Install renames the running file to .old, copies the new one into
 * place and starts it with --updated. The new copy calls CleanUpOldCopy at startup to delete the
 * .old file once the outgoing process releases it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization; // needs a reference to System.Web.Extensions in the build script

namespace ToolBelt
{
    /// <summary>
    /// Filled by Fetch. A Size of 0 means the feed gave none, and DownloadAndVerify then skips its
    /// size check.
    /// </summary>
    public class UpdateInfo
    {
        public Version Version;
        public string Published;
        public string Notes;
        public string ExeUrl;
        public string Sha256;
        public long Size;
    }

    internal enum UpdateChoice { Later, Skip, Installed }

    internal static class Updater
    {
        public const string FeedUrl    = "https://belvelor.example/toolbelt/latest.json";
        public const string ProductPage = "https://belvelor.example/toolbelt/";

        /// <summary>Turns on TLS 1.2, and 1.3 where Windows offers it - with older defaults
        /// the download fails.</summary>
        private static void PrepareNetwork()
        {
            // Each protocol is added in its own try, so a value the runtime rejects does not stop
            // the other from being set. The |= keeps whatever protocols were already enabled.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            try { ServicePointManager.SecurityProtocol |= (SecurityProtocolType)12288; } catch { }
        }

        private static WebClient NewClient()
        {
            WebClient wc = new WebClient();
            wc.Headers[HttpRequestHeader.UserAgent] = "ToolBelt/" + Program.Version + " (Windows; Belvelor LLC)";
            // Web caches honour this, so a fresh version really is fresh.
            wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return wc;
        }

        public static UpdateInfo Fetch()
        {
            PrepareNetwork();
            // TOOLBELT_FEED_URL, when set, points the check at another feed (a test server).
            string feed = Environment.GetEnvironmentVariable("TOOLBELT_FEED_URL");
            if (String.IsNullOrEmpty(feed)) feed = FeedUrl;
            string json;
            // The version and a tick count in the query make every request URL different, so no
            // cache along the way can answer with an old copy.
            using (WebClient wc = NewClient()) { json = wc.DownloadString(feed + "?v=" + Program.Version + "&t=" + DateTime.UtcNow.Ticks); }
            Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            // Missing or null keys read as empty text. An empty version makes new Version throw,
            // so a feed without one fails the whole fetch.
            Func<string, string> s = delegate(string k) { return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : String.Empty; };
            UpdateInfo u = new UpdateInfo();
            u.Version   = new Version(s("version"));
            u.Published = s("published");
            u.Notes     = s("notes").Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            u.ExeUrl    = s("exe");
            // Lowercased to match the hex text DownloadAndVerify computes. 64 characters is the
            // hex length of a 32-byte SHA-256 hash.
            u.Sha256    = s("sha256").ToLowerInvariant();
            u.Size      = d.ContainsKey("size") ? Convert.ToInt64(d["size"]) : 0;
            if (String.IsNullOrEmpty(u.ExeUrl) || u.Sha256.Length != 64)
                throw new InvalidDataException("The update information on the website is incomplete.");
            return u;
        }

        /// <summary>Versions are compared three deep - the fourth number in a version is
        /// a build counter.</summary>
        public static bool IsNewer(UpdateInfo u) { return u != null && Normalize(u.Version) > Normalize(Program.CurrentVersion); }

        public static Version Normalize(Version v)
        {
            return new Version(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));
        }

        /// <summary>Downloads, checks the fingerprint, and returns the path of the new file.</summary>
        public static string DownloadAndVerify(UpdateInfo u, Action<int> progress)
        {
            PrepareNetwork();
            string folder = Path.Combine(Path.GetTempPath(), "ToolBeltUpdate");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "ToolBelt-" + u.Version + ".exe");
            // A leftover file with the same name is removed, so the checks below see only this
            // download.
            if (File.Exists(path)) File.Delete(path);

            using (WebClient wc = NewClient())
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                Exception error = null;
                wc.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e) { if (progress != null) progress(e.ProgressPercentage); };
                wc.DownloadFileCompleted   += delegate(object sender, System.ComponentModel.AsyncCompletedEventArgs e) { error = e.Error; done.Set(); };
                // The asynchronous download is used for its progress events. WaitOne blocks until
                // the completed handler has stored any error and set the event, so the method
                // still returns only after the download ends.
                wc.DownloadFileAsync(new Uri(u.ExeUrl), path);
                done.WaitOne();
                if (error != null) throw error;
            }

            long got = new FileInfo(path).Length;
            // Checks run from cheapest to dearest: size, then hash, then the version inside the
            // file. Each failure deletes the file before throwing.
            if (u.Size > 0 && got != u.Size)
            {
                File.Delete(path);
                throw new InvalidDataException("The download was the wrong size (" + got +
                    " bytes, expected " + u.Size + "). It may have been cut off. Nothing was changed - please try again.");
            }

            string actual;
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                actual = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", String.Empty).ToLowerInvariant();
            if (actual != u.Sha256)
            {
                File.Delete(path);
                throw new InvalidDataException("The download didn't pass its safety check (SHA-256 fingerprint mismatch). Nothing was changed - please try again later.");
            }

            // Reading the assembly version also throws when the file is not a .NET assembly.
            Version inFile = AssemblyName.GetAssemblyName(path).Version;
            if (Normalize(inFile) != Normalize(u.Version))
            {
                File.Delete(path);
                throw new InvalidDataException("The downloaded file is version " + inFile + ", not " + u.Version + " as expected. Nothing was changed.");
            }
            return path;
        }

        /// <summary>Replaces this copy of the program file with the downloaded one. Windows
        /// lets a running file be renamed but not overwritten, so it is moved aside to .old,
        /// the new one is put in its place and started.</summary>
        public static void Install(string newExe)
        {
            string target = Application.ExecutablePath;
            string old = target + ".old";
            if (File.Exists(old)) File.Delete(old);
            // Renaming the running file frees its name. If the copy then fails, the original is
            // moved back before the error is passed on.
            File.Move(target, old);
            try
            {
                File.Copy(newExe, target);
            }
            catch
            {
                File.Move(old, target);
                throw;
            }
            try { File.Delete(newExe); } catch { }

            // The new copy receives --updated with the version being replaced. Program then waits
            // up to 20 seconds for the single-instance mutex instead of giving up at once, so this
            // process has to exit within that time.
            Process.Start(new ProcessStartInfo(target, "--updated " + Program.Version) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) });
        }

        /// <summary>Removes the copy of the program this one replaced, retrying briefly
        /// while the outgoing copy still holds it.</summary>
        public static void CleanUpOldCopy()
        {
            string stale = Application.ExecutablePath + ".old";
            // Makes at most ten attempts half a second apart, about five seconds in all. The loop
            // stops as soon as the file is gone, and a file still held after that is left for the
            // next start.
            for (int tries = 0; tries < 10 && File.Exists(stale); tries++)
            {
                try { File.Delete(stale); }
                catch { Thread.Sleep(500); }
            }
        }
    }
}
