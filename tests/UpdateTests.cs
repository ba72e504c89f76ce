/*
 * Checks the update path against a local HTTP site. The constructor publishes the running assembly
 * as an update into a temp folder for each instance and serves it on a loopback port, and Dispose
 * closes that server. UseFeed points the updater at this feed through an environment variable.
 * Announce rewrites latest.json to claim another version while keeping the same file, so downloads
 * then fail their version check.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace ToolBelt.Tests
{
    public class UpdateTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ToolBeltTests", Guid.NewGuid().ToString("N"));
        private readonly string baseUrl;
        private readonly HttpListener site;
        private readonly string published;

        /// <summary>The stand-in website, publishing this build of Tool Belt on 127.0.0.1.</summary>
        public UpdateTests()
        {
            // Port 0 makes the system pick a free port. The port is read and then released so that
            // the HttpListener can take it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            baseUrl = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            UpdateSite.Site.Publish(typeof(BeltForm).Assembly.Location, folder, baseUrl, "Faster.");
            site = UpdateSite.Site.Serve(folder, baseUrl);
            // The published feed text is kept so that Announce can derive other versions from it.
            published = File.ReadAllText(Path.Combine(folder, "latest.json"));
        }

        public void Dispose() { site.Close(); }

        private void UseFeed() { Environment.SetEnvironmentVariable("TOOLBELT_FEED_URL", baseUrl + "latest.json"); }

        /// <summary>Announces another version for the same file.</summary>
        private void Announce(string version)
        {
            // Only the exact version pair is replaced, for example Program.Version becomes 1.0.1.
            // The hash and size stay those of this build.
            File.WriteAllText(Path.Combine(folder, "latest.json"), published.Replace("\"version\":\"" + Program.Version + "\"", "\"version\":\"" + version + "\""));
        }

        [Fact]
        public void FetchesTheFeedAndVerifiesTheDownload()
        {
            UseFeed();
            UpdateInfo u = Updater.Fetch();
            // ToString(3) gives major.minor.build, so it can be compared with Program.Version.
            Assert.Equal(Program.Version, u.Version.ToString(3));
            Assert.Equal("Faster.", u.Notes);
            // The feed announces the running version, so it does not count as newer.
            Assert.False(Updater.IsNewer(u));
            string got = Updater.DownloadAndVerify(u, null);
            Assert.Equal(File.ReadAllBytes(typeof(BeltForm).Assembly.Location), File.ReadAllBytes(got));
        }

        [Fact]
        public void DownloadThatDoesNotMatchIsRejectedAndRemoved()
        {
            UseFeed();
            UpdateInfo u = Updater.Fetch();
            // A hash string of the same length that differs from the file's hash makes the check
            // fail with a message naming SHA-256.
            u.Sha256 = new string('0', 64);
            Assert.Contains("SHA-256", Assert.Throws<InvalidDataException>(delegate { Updater.DownloadAndVerify(u, null); }).Message);
            u = Updater.Fetch();
            // Expecting one byte more than the file holds makes the size check fail.
            u.Size++;
            Assert.Contains("wrong size", Assert.Throws<InvalidDataException>(delegate { Updater.DownloadAndVerify(u, null); }).Message);
            Announce("1.0.1");
            u = Updater.Fetch();
            // With 1.0.1 announced, the downloaded bytes still belong to this build, so they are
            // rejected as not 1.0.1.
            Assert.Contains("not 1.0.1", Assert.Throws<InvalidDataException>(delegate { Updater.DownloadAndVerify(u, null); }).Message);
            // The rejected download is not left behind under the name it would have had for 1.0.1.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "ToolBeltUpdate", "ToolBelt-1.0.1.exe")));

            // The update window shows why, and nothing is installed.
            using (UpdateForm f = new UpdateForm(u))
            {
                f.Show();
                Button now = Ui.Controls(f).OfType<Button>().Single(delegate(Button b) { return b.Text == "Update now"; });
                now.PerformClick();
                // The button becomes enabled again when the attempt ends; the test waits up to ten
                // seconds.
                Ui.Pump(delegate { return now.Enabled; }, 10000);
                Assert.Contains(Ui.Controls(f), delegate(Control c) { return c.Text.Contains("not 1.0.1"); });
                // After the failure, the choice stays Later.
                Assert.Equal(UpdateChoice.Later, f.Choice);
            }
        }

        [Fact]
        public void IncompleteOrMissingFeedFailsTheCheck()
        {
            UseFeed();
            // A feed holding only version, exe and sha256 is rejected with InvalidDataException
            // rather than used.
            File.WriteAllText(Path.Combine(folder, "latest.json"), "{\"version\":\"9.0.0\",\"exe\":\"" + baseUrl + "ToolBelt.exe\",\"sha256\":\"abc\"}");
            Assert.Throws<InvalidDataException>(delegate { Updater.Fetch(); });
            File.Delete(Path.Combine(folder, "latest.json"));
            // With latest.json deleted, Fetch throws WebException.
            Assert.Throws<WebException>(delegate { Updater.Fetch(); });
        }

        [Fact]
        public void ManualCheckOffersLaterSkipAndNewest()
        {
            using (BeltForm belt = Ui.NewBelt())
            {
                UseFeed();
                Announce("1.0.1");
                // A manual check that finds a newer version opens a dialog. Answering Later keeps
                // the update pending.
                Assert.True(Ui.Answer("Later", null, delegate { belt.CheckForUpdates(true); }));
                Assert.True(belt.UpdatePending);
                Action menu = delegate { belt.ShowMainMenu(belt.Controls.OfType<BeltButton>().Single()); };
                // The pending update appears as an entry in the main menu. Choosing it and then
                // Skip this version clears the pending update and saves SkipVersion.
                Assert.True(Ui.Answer("Skip this version", null, delegate { Ui.Click(menu, "Install update: Tool Belt 1.0.1"); }));
                Assert.False(belt.UpdatePending);
                Assert.Equal("1.0.1", Settings.Load().SkipVersion);

                // A skipped version is not offered by itself, only when asked for.
                Assert.False(Ui.Answer("Later", null, delegate { belt.CheckForUpdates(false); }, 2000));
                // Asking explicitly still offers the skipped version.
                Assert.True(Ui.Answer("Later", null, delegate { belt.CheckForUpdates(true); }));

                Announce(Program.Version);
                // When the feed announces the running version, a manual check reports that it is
                // current.
                Ui.Answer("OK", null, delegate { belt.CheckForUpdates(true); });
                Assert.StartsWith("You have the newest version of Tool Belt (" + Program.Version + ")", Ui.Said);

                // Pointing the feed back at the unused loopback port makes the manual check report
                // that the site couldn't be reached.
                Environment.SetEnvironmentVariable("TOOLBELT_FEED_URL", "http://127.0.0.1:9/latest.json");
                Ui.Answer("OK", null, delegate { belt.CheckForUpdates(true); });
                Assert.StartsWith("Tool Belt couldn't reach", Ui.Said);
            }
        }

        [Fact]
        public void AutomaticCheckRunsFifteenSecondsAfterStart()
        {
            using (BeltForm belt = Ui.NewBelt())
            {
                UseFeed();
                Announce("1.0.1");
                DateTime start = DateTime.Now;
                // No action is run here, so the dialog can only come from the belt's own timer;
                // the test waits up to 25 seconds for it.
                Assert.True(Ui.Answer("Later", null, delegate { }, 25000));
                // The range of 13 to 25 seconds leaves slack on both sides of fifteen seconds for
                // timer and message-loop delays.
                Assert.InRange((DateTime.Now - start).TotalSeconds, 13, 25);
                Assert.True(belt.UpdatePending);
            }
        }
    }
}
