/*
 * Exercises the belt's slots the way a user would. Each test opens a fresh belt on its own
 * settings folder, calls the slot's protected mouse and drag handlers directly, and answers any
 * dialog or menu that opens. It then checks the live settings, the file that Settings.Load reads
 * back, and the slot's tooltip. LeftClick acts at once, while RightClick returns an action so that
 * Ui.Click can install its menu catcher before the menu opens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ToolBelt.Tests
{
    public class SlotTests
    {
        private static void LeftClick(SlotControl slot)
        {
            Ui.Raise(slot, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
        }

        private static Action RightClick(SlotControl slot)
        {
            // This is returned as an action rather than run, because Ui.Click must start catching
            // menu messages before the right-click opens the menu.
            return delegate { Ui.Raise(slot, "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0)); };
        }

        private static void Drop(SlotControl slot, DataObject data)
        {
            // The allowed effects are All and the current effect is None, so OnDragEnter alone
            // decides whether the slot accepts the data.
            DragEventArgs e = new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
            Ui.Raise(slot, "OnDragEnter", e);
            // A slot that refuses the data leaves Effect at None, and then the drop is never
            // raised, just as the window system would skip it.
            if (e.Effect != DragDropEffects.None) Ui.Raise(slot, "OnDragDrop", e);
        }

        [Fact]
        public void LeftClickStartsTheTargetWithItsOptionsInItsFolder()
        {
            using (BeltForm belt = Ui.NewBelt())
            {
                string dir = Path.GetDirectoryName(Settings.FilePath);
                string script = Path.Combine(dir, "tool.sh");
                string output = Path.Combine(dir, "ran.txt");
                // The script writes its arguments and then its working folder to ran.txt. The path
                // is relative, so the file lands in dir only when the slot starts the target in
                // the target's own folder.
                File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > ran.txt\npwd >> ran.txt\n");
                // WaitForExit makes sure the script is executable before the click tries to start
                // it.
                Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
                Environment.SetEnvironmentVariable("TOOLBELT_TEST_WORD", "expanded");
                // Args name the variable as %NAME%, so the expected "one expanded" shows that the
                // slot expands variables before starting the target.
                belt.Settings.Slots[2] = new Slot { Target = script, Args = "one %TOOLBELT_TEST_WORD%" };

                LeftClick(Ui.Slot(belt, 2));
                // The file appears after the echo but before pwd appends, so the wait is for the
                // folder line itself, for up to five seconds.
                Ui.Pump(delegate { return File.Exists(output) && File.ReadAllText(output).Contains(dir); }, 5000);
                Assert.Equal("one expanded\n" + dir + "\n", File.ReadAllText(output));
            }
        }

        [Fact]
        public void MissingTargetAsksAndEmptySlotOpensItsMenu()
        {
            using (BeltForm belt = Ui.NewBelt())
            {
                belt.Settings.Slots[0] = new Slot { Target = "/no/such/program.exe" };
                Ui.Answer("No", null, delegate { LeftClick(Ui.Slot(belt, 0)); });
                // Index 0 is reported to the user as slot 1, so the message numbering is
                // one-based.
                Assert.Contains("can't find what slot 1 points to", Ui.Said);

                // Slot 5 starts empty; a website typed into its menu fills it.
                Ui.Answer("OK", "example.org", delegate { Ui.Click(delegate { LeftClick(Ui.Slot(belt, 4)); }, "Put a website..."); });
                Assert.Equal("https://example.org", belt.Settings.Slots[4].Target);
            }
        }

        [Fact]
        public void WebsiteEntryIgnoresBlankAndBareHttps()
        {
            using (BeltForm belt = Ui.NewBelt())
            {
                SlotControl slot = Ui.Slot(belt, 0);
                Ui.Answer("OK", "https://", delegate { Ui.Click(RightClick(slot), "Change to a website..."); });
                Ui.Answer("OK", "  ", delegate { Ui.Click(RightClick(slot), "Change to a website..."); });
                // Neither the bare scheme nor whitespace replaced the target, so the saved slot
                // still holds its default explorer entry.
                Assert.Equal(@"%WINDIR%\explorer.exe", Settings.Load().Slots[0].Target);
                Ui.Answer("OK", "http://intranet.example", delegate { Ui.Click(RightClick(slot), "Change to a website..."); });
                // An http address is kept as typed rather than changed to https. It is written to
                // the settings file at once under the one-based key Slot1.Target.
                Assert.Contains("Slot1.Target=http://intranet.example", File.ReadAllText(Settings.FilePath));
                Assert.Contains("Website:  http://intranet.example", Ui.Tips(belt).GetToolTip(slot));
            }
        }

        [Fact]
        public void SlotMenuEditsSaveAtOnce()
        {
            using (BeltForm belt = Ui.NewBelt())
            {
                string program = typeof(BeltForm).Assembly.Location;
                // The belt's own assembly file serves as a program that exists on disk.
                belt.AssignSlot(4, program);
                SlotControl slot = Ui.Slot(belt, 4);

                Ui.Answer("OK", " Mine ", delegate { Ui.Click(RightClick(slot), "Rename..."); });
                // The spaces around the typed name are trimmed before it shows in the tooltip.
                Assert.StartsWith("Slot 5: Mine", Ui.Tips(belt).GetToolTip(slot));
                Ui.Answer("OK", "", delegate { Ui.Click(RightClick(slot), "Rename..."); });
                // An empty rename leaves the display name as ToolBelt rather than blank.
                Assert.Equal("ToolBelt", belt.Settings.Slots[4].DisplayName);
                Ui.Answer("OK", "--fast", delegate { Ui.Click(RightClick(slot), "Command-line options..."); });
                Ui.Click(RightClick(slot), "Always run as administrator");
                Assert.Contains("Always runs as administrator", Ui.Tips(belt).GetToolTip(slot));

                Ui.Click(RightClick(slot), "Move right");
                // Moving right carries the target, the options and the admin flag from index 4 to
                // index 5, and both slots are saved at once.
                Slot moved = Settings.Load().Slots[5];
                Assert.Equal(program, moved.Target);
                Assert.Equal("--fast", moved.Args);
                Assert.True(moved.Admin);
                Assert.True(Settings.Load().Slots[4].IsEmpty);

                // The control at index 5 is used here. The variable slot still refers to index 4,
                // which is why it serves for the clear that follows.
                Ui.Click(RightClick(Ui.Slot(belt, 5)), "Move left");
                Assert.Equal(program, belt.Settings.Slots[4].Target);
                Ui.Click(RightClick(slot), "Clear this slot");
                Assert.True(Settings.Load().Slots[4].IsEmpty);
                Assert.StartsWith("Slot 5 is empty", Ui.Tips(belt).GetToolTip(slot));
            }
        }

        [Fact]
        public void DropsFillSlotsAndSlotsSwap()
        {
            using (BeltForm belt = Ui.NewBelt())
            {
                string folder = Path.GetDirectoryName(Settings.FilePath);
                Drop(Ui.Slot(belt, 6), new DataObject(DataFormats.FileDrop, new string[] { folder }));
                // Spaces around the dropped text are trimmed, and the address is stored at slot 7
                // before the swap below.
                Drop(Ui.Slot(belt, 7), new DataObject(DataFormats.UnicodeText, " https://example.net/page "));
                // Plain words are refused, so index 8 stays empty.
                Drop(Ui.Slot(belt, 8), new DataObject(DataFormats.UnicodeText, "just some words"));
                // Dragging slot 7's control onto slot 1 swaps the two slots. The address ends up
                // at 1, and slot 1's notepad target moves to 7.
                Drop(Ui.Slot(belt, 1), new DataObject(Ui.Slot(belt, 7)));

                Settings saved = Settings.Load();
                Assert.Equal(folder, saved.Slots[6].Target);
                Assert.Equal("https://example.net/page", saved.Slots[1].Target);
                Assert.Equal(@"%WINDIR%\System32\notepad.exe", saved.Slots[7].Target);
                Assert.True(saved.Slots[8].IsEmpty);
            }
        }
    }
}
