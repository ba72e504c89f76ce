/*
 * Tests of Settings reading a hand-written file and of saving and reloading. Before creating
 * Settings.Folder and writing the given lines, LoadFile points XDG_CONFIG_HOME at a new GUID-named
 * temporary folder, so each call works on its own file.
 */
using System;
using System.IO;
using Xunit;

namespace ToolBelt.Tests
{
    public class SettingsTests
    {
        private static Settings LoadFile(params string[] lines)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "ToolBeltTests", Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(Settings.Folder);
            File.WriteAllLines(Settings.FilePath, lines);
            return Settings.Load();
        }

        [Fact]
        public void HandEditedFileIsReadByTheRules()
        {
            // The asserts fix these rules. Comments, sections and malformed lines do not stop the
            // load. Keys ignore case, and a later line wins. Slot1 to Slot12 map to indexes 0 to
            // 11, while Slot0 and Slot13 are dropped. Values are trimmed. "true" is not read as
            // on, but 1 is. BarSize 7 is held to 2.
            Settings s = LoadFile(
                "; a comment=1", "[Anything]", "BARSIZE = 7", "ShowLabels=true", "ShowClock=1", "=1", "no equals sign",
                "Slot1.Target=C:\\one", "SLOT1.TARGET=C:\\later", "Slot0.Target=C:\\zero", "Slot13.Target=C:\\thirteen",
                "Slot12.Label= Last ", "Slot12.Admin=1", "SkipVersion=1.2.3");
            Assert.Equal(2, s.BarSize);
            Assert.False(s.ShowLabels);
            Assert.True(s.ShowClock);
            Assert.Equal("C:\\later", s.Slots[0].Target);
            Assert.Equal("Last", s.Slots[11].Label);
            Assert.True(s.Slots[11].Admin);
            Assert.Equal("1.2.3", s.SkipVersion);
            Assert.Equal(Settings.SlotCount, s.Slots.Length);
            // A slot missing from an existing file stays empty rather than taking a default.
            Assert.True(s.Slots[10].IsEmpty);

            // Non-numeric and negative sizes fall back to 0.
            Assert.Equal(0, LoadFile("BarSize=big").BarSize);
            Assert.Equal(0, LoadFile("BarSize=-3").BarSize);
        }

        [Fact]
        public void SaveRoundTrips()
        {
            Settings s = LoadFile("[Belt]");
            s.BarSize = 0; s.ShowLabels = false; s.ShowClock = false; s.CenterSlots = true;
            s.Monitor = "DISPLAY2"; s.AutoUpdate = false; s.SkipVersion = "2.0.0";
            s.Slots[5] = new Slot { Target = "%WINDIR%\\notepad.exe", Args = "/p a.txt", Label = "Print", Admin = true };
            s.Save();
            Settings back = Settings.Load();
            Assert.Equal(0, back.BarSize);
            Assert.False(back.ShowLabels);
            Assert.False(back.ShowClock);
            Assert.True(back.CenterSlots);
            Assert.Equal("DISPLAY2", back.Monitor);
            Assert.False(back.AutoUpdate);
            Assert.Equal("2.0.0", back.SkipVersion);
            Assert.Equal("%WINDIR%\\notepad.exe", back.Slots[5].Target);
            Assert.Equal("/p a.txt", back.Slots[5].Args);
            Assert.Equal("Print", back.Slots[5].Label);
            Assert.True(back.Slots[5].Admin);

            // A file locked while the belt starts gives the defaults, and saving leaves it as it is.
            Settings locked;
            // FileShare.None keeps Load from reading the file, so it yields the defaults, with
            // Notepad in slot 2.
            using (File.Open(Settings.FilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) locked = Settings.Load();
            Assert.Equal("Notepad", locked.Slots[1].Label);
            // The lock is released by now. This shows that settings loaded from an unreadable file
            // are not written over it.
            locked.Save();
            Assert.Equal("Print", Settings.Load().Slots[5].Label);
        }
    }
}
