/*
 * UI tests that build a belt, drive its main menu, and then check both the live form and the
 * settings read back through Settings.Load. Each test therefore shows that a choice was saved as
 * well as applied.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ToolBelt.Tests
{
    public class BeltTests
    {
        [Fact]
        public void FirstStartDocksAtTopAndWritesDefaults()
        {
            // On a first start, the belt docks to the primary screen's top edge, spans its full
            // width and is BarHeight tall, with 12 slots and a visible clock. The default slots
            // and BarSize=1 are already in the settings file.
            using (BeltForm belt = Ui.NewBelt())
            {
                Assert.Equal(Screen.PrimaryScreen.Bounds.Top, belt.Top);
                Assert.Equal(Screen.PrimaryScreen.Bounds.Width, belt.Width);
                Assert.Equal(belt.BarHeight, belt.Height);
                Assert.Equal(12, belt.Controls.OfType<SlotControl>().Count());
                Assert.True(belt.Controls.OfType<ClockControl>().Single().Visible);
                string ini = File.ReadAllText(Settings.FilePath);
                Assert.Contains("Slot1.Label=File Explorer", ini);
                Assert.Contains("Slot4.Label=Task Manager", ini);
                Assert.Contains("BarSize=1", ini);
            }
        }

        [Fact]
        public void MainMenuChangesTheBeltAndSavesAtOnce()
        {
            using (BeltForm belt = Ui.NewBelt())
            {
                // This is the same call the belt button's click makes.
                Action menu = delegate { belt.ShowMainMenu(belt.Controls.OfType<BeltButton>().Single()); };
                Ui.Click(menu, "Large");
                Assert.Equal(belt.Px(64), belt.Height);
                Ui.Click(menu, "Show names next to icons");
                Ui.Click(menu, "Center the slots");
                Ui.Click(menu, "Show clock");
                Assert.False(belt.Controls.OfType<ClockControl>().Single().Visible);
                Screen main = Screen.PrimaryScreen;
                // The item text is built from the primary screen's size and must match exactly,
                // double spaces included.
                Ui.Click(menu, "Monitor 1  (" + main.Bounds.Width + " x " + main.Bounds.Height + ")  - main");
                // Each toggle was clicked once, so the saved values show the defaults flipped:
                // names and clock were on, and centring was off.
                Settings saved = Settings.Load();
                Assert.Equal(2, saved.BarSize);
                Assert.False(saved.ShowLabels);
                Assert.True(saved.CenterSlots);
                Assert.False(saved.ShowClock);
                Assert.Equal(main.DeviceName, saved.Monitor);

                // Toggled twice, so the machine's own start-up entry is left as it was.
                bool before = Settings.StartWithWindows;
                Ui.Click(menu, "Start Tool Belt when Windows starts");
                Assert.Equal(!before, Settings.StartWithWindows);
                Ui.Click(menu, "Start Tool Belt when Windows starts");
                Assert.Equal(before, Settings.StartWithWindows);
            }
        }

        [Fact]
        public void ClearAllSlotsOnlyAfterYes()
        {
            using (BeltForm belt = Ui.NewBelt())
            {
                Action menu = delegate { belt.ShowMainMenu(belt.Controls.OfType<BeltButton>().Single()); };
                // Answering No must leave the saved slots alone, with slot 2 still Notepad. Yes
                // empties every slot both in memory and in the file.
                Ui.Answer("No", null, delegate { Ui.Click(menu, "Clear all slots..."); });
                Assert.Equal("Notepad", Settings.Load().Slots[1].Label);
                Ui.Answer("Yes", null, delegate { Ui.Click(menu, "Clear all slots..."); });
                Assert.True(belt.Settings.Slots.All(delegate(Slot s) { return s.IsEmpty; }));
                Assert.True(Settings.Load().Slots.All(delegate(Slot s) { return s.IsEmpty; }));
            }
        }

        [Fact]
        public void ReleaseNotesGuideAboutAndExit()
        {
            // The belt is not in a using block because Exit Tool Belt is expected to dispose it,
            // which the end of the test checks.
            BeltForm belt = Ui.NewBelt();
            Action menu = delegate { belt.ShowMainMenu(belt.Controls.OfType<BeltButton>().Single()); };

            Ui.Click(menu, "Release notes");
            using (Form notes = Application.OpenForms.OfType<ReleaseNotesForm>().Single())
            {
                string[] texts = Ui.Controls(notes).Select(delegate(Control c) { return c.Text; }).ToArray();
                Assert.Contains("Tool Belt " + Program.Version + " - what's changed", texts);
                // Some control's text must start with the 1.0.0 entry, which shows the embedded
                // notes were loaded under the heading.
                Assert.Contains(texts, delegate(string t) { return t.StartsWith("Tool Belt 1.0.0"); });
            }

            // Here no browser takes the page, so the belt says it couldn't open it.
            string guide = Path.Combine(Path.GetTempPath(), "ToolBelt-Guide.html");
            // The file is deleted first, so finding the heading in it proves this click wrote it.
            File.Delete(guide);
            Ui.Answer("OK", null, delegate { Ui.Click(menu, "User guide"); }, 3000);
            Assert.Contains("<h1>Tool Belt user guide</h1>", File.ReadAllText(guide));

            Ui.Answer("OK", null, delegate { Ui.Click(menu, "About Tool Belt"); });
            Assert.StartsWith("Tool Belt " + Program.Version, Ui.Said);

            // ShowClock is changed only in memory. Reading it back as false after Exit shows that
            // exiting saves the settings.
            belt.Settings.ShowClock = false;
            Ui.Click(menu, "Exit Tool Belt");
            Assert.True(belt.IsDisposed);
            Assert.False(Settings.Load().ShowClock);
        }

        [Fact]
        public void ClockTipIsRenewedWithTheFullDate()
        {
            using (BeltForm belt = Ui.NewBelt())
            {
                ClockControl clock = belt.Controls.OfType<ClockControl>().Single();
                // Planting a stale tip first makes the assertion prove that mouse-enter replaced
                // it with a tip starting with the fully written-out date.
                Ui.Tips(belt).SetToolTip(clock, "stale");
                Ui.Raise(clock, "OnMouseEnter", EventArgs.Empty);
                Assert.StartsWith(DateTime.Now.ToString("dddd, MMMM d, yyyy"), Ui.Tips(belt).GetToolTip(clock));
            }
        }
    }
}
