using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The belts share one settings folder variable and one display, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ToolBelt.Tests
{
    /// <summary>Drives the belt the way a user does: its menus and its dialogs.</summary>
    internal static class Ui
    {
        /// <summary>A belt as Program opens it, on a settings folder of its own.</summary>
        public static BeltForm NewBelt()
        {
            // No check may leave this machine; update tests point this at their own feed.
            Environment.SetEnvironmentVariable("TOOLBELT_FEED_URL", "http://127.0.0.1:9/latest.json");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "ToolBeltTests", Guid.NewGuid().ToString("N")));
            BeltForm belt = new BeltForm();
            belt.Show();
            Application.DoEvents();
            return belt;
        }

        public static SlotControl Slot(BeltForm belt, int index)
        {
            return belt.Controls.OfType<SlotControl>().Single(delegate(SlotControl s) { return s.Index == index; });
        }

        /// <summary>Opens a menu and clicks the entry with this text, looking in submenus too.</summary>
        public static void Click(Action openMenu, string text)
        {
            MenuCatcher catcher = new MenuCatcher();
            Application.AddMessageFilter(catcher);
            openMenu();
            Application.DoEvents();
            Application.RemoveMessageFilter(catcher);
            Assert.NotNull(catcher.Menu);
            ToolStripMenuItem item = Find(catcher.Menu.Items, text);
            Assert.True(item != null, "no menu entry " + text);
            // As with a real click, the menu closes before the entry's handler runs.
            catcher.Menu.Close(ToolStripDropDownCloseReason.ItemClicked);
            item.PerformClick();
            Application.DoEvents();
        }

        /// <summary>The menu entry with this text, or null.</summary>
        public static ToolStripMenuItem Find(ToolStripItemCollection items, string text)
        {
            foreach (ToolStripMenuItem it in items.OfType<ToolStripMenuItem>())
            {
                if (it.Text == text) return it;
                ToolStripMenuItem inner = Find(it.DropDownItems, text);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>The text of the dialog answered last.</summary>
        public static string Said;

        /// <summary>Runs the action, and when a dialog opens meanwhile, types the text (if any)
        /// into it and presses the button; false when no dialog came within the time.</summary>
        public static bool Answer(string button, string text, Action act, int waitMs = 10000)
        {
            bool answered = false;
            Timer t = new Timer();
            t.Interval = 100;
            t.Tick += delegate
            {
                Form f = Application.OpenForms.Cast<Form>().LastOrDefault(delegate(Form o) { return !(o is BeltForm); });
                Button b = f == null ? null : Controls(f).OfType<Button>().FirstOrDefault(delegate(Button o) { return o.Text == button; });
                if (b == null || !b.Enabled) return;
                t.Stop();
                answered = true;
                // A message box paints its text itself; this is where Mono's keeps it.
                FieldInfo said = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                Said = said == null ? f.Text : (string)said.GetValue(f);
                if (text != null) Controls(f).OfType<TextBox>().First().Text = text;
                b.PerformClick();
            };
            t.Start();
            act();
            Pump(delegate { return answered; }, waitMs);
            t.Dispose();
            return answered;
        }

        /// <summary>Handles the belt's messages until the condition holds or the time runs out.</summary>
        public static void Pump(Func<bool> until, int waitMs)
        {
            DateTime end = DateTime.Now.AddMilliseconds(waitMs);
            while (!until() && DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>The tooltips the belt gives its controls.</summary>
        public static ToolTip Tips(BeltForm belt)
        {
            return (ToolTip)typeof(BeltForm).GetField("tips", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(belt);
        }

        /// <summary>Calls a control's own mouse or drag handler, as the window system does.</summary>
        public static void Raise(Control c, string handler, EventArgs e)
        {
            typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { e });
        }

        public static Control[] Controls(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(delegate(Control o) { return new[] { o }.Concat(Controls(o)); }).ToArray();
        }

        /// <summary>Catches the menu that opens, from the messages sent to its window.</summary>
        private class MenuCatcher : IMessageFilter
        {
            public ContextMenuStrip Menu;

            public bool PreFilterMessage(ref Message m)
            {
                ContextMenuStrip c = Control.FromHandle(m.HWnd) as ContextMenuStrip;
                if (c != null && c.Visible) Menu = c;
                return false;
            }
        }
    }
}
