using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Gravemind.Tests
{
    /// <summary>
    /// Settings beside the program (Application.StartupPath under the test host) and the maps the
    /// tests open.
    /// </summary>
    public static class TestMaps
    {
        public static string Dir = Path.Combine(Path.GetTempPath(), "gravemind-tests");

        /// <summary>
        /// Writes Settings.cfg pointing all three external maps at one file, or removes it.
        /// </summary>
        public static void Settings(string external)
        {
            string dir = Path.Combine(Application.StartupPath, "Settings");
            Directory.CreateDirectory(dir);
            string cfg = Path.Combine(dir, "Settings.cfg");
            if (external == null) { File.Delete(cfg); return; }
            File.WriteAllLines(cfg, new[] { external, external, external, "False", "False" });
            File.WriteAllLines(Path.Combine(dir, "Collision.cfg"), new[] { "-16776961", "-16777216", "2" });
        }

        /// <summary>
        /// A single player map: scnr (sky reflexive, unicode tables), bitm, sbsp with one detail
        /// object, ltmp with one cluster, snd! and the sound cache tag last.
        /// </summary>
        public static MapBuilder SinglePlayer(int magic = 0, int mapType = 0)
        {
            MapBuilder b = new MapBuilder(mapType, magic);
            b.Strings.AddRange(new[] { "default", "beep", "sky", "test", "one", "two", "three" });
            b.Unicode.AddRange(new[] { "Hello", "World" });
            b.AddTag("scnr", "scenarios\\test", 700);
            b.AddTag("bitm", "textures\\sky", 200);
            b.AddTag("sbsp", "scenarios\\test_bsp", 600 + 176);
            b.AddTag("ltmp", "scenarios\\test_lightmap", 136 + 104 + 84);
            b.AddTag("snd!", "sound\\beep", 16);
            b.AddTag("ugh!", "sound\\cache", 0x58 + 12 + 16 + 16);
            b.Layout();
            int[] m = b.MetaOffset;
            b.Reflexive(m[0] + 8, 1, m[0] + 660);
            b.TagRef(m[0] + 660, 1);

            int detail = b.Raw(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            b.Reflexive(m[2] + 156, 1, m[2] + 600);
            b.Int(m[2] + 600, 3); b.Int(m[2] + 604, 1);
            b.Int(m[2] + 600 + 40, detail); b.Int(m[2] + 600 + 44, 8);

            int cluster = b.Raw(new byte[] { 9, 9, 9, 9 });
            b.Reflexive(m[3] + 128, 1, m[3] + 136);
            b.Reflexive(m[3] + 136 + 32, 1, m[3] + 240);
            b.Int(m[3] + 240 + 40, cluster); b.Int(m[3] + 240 + 44, 4);

            int sound = b.Raw(new byte[] { 0x52, 0x49, 0x46, 0x46, 0x10, 0x20 });
            int t = m[5];
            b.Reflexive(t + 0x20, 1, t + 0x58);
            b.Short(t + 0x58 + 8, 0); b.Short(t + 0x58 + 10, 1);
            b.Reflexive(t + 0x28, 1, t + 0x64);
            b.Short(t + 0x64 + 12, 0); b.Short(t + 0x64 + 14, 1);
            b.Reflexive(t + 0x40, 1, t + 0x74);
            b.Int(t + 0x74, sound); b.Int(t + 0x78, 6);
            return b;
        }

        public static string Save(MapBuilder b, string name)
        {
            Directory.CreateDirectory(Dir);
            return b.Save(Path.Combine(Dir, name));
        }

        /// <summary>
        /// Starts the editor's window on a map as Program.Main does, and lets its Load run.
        /// </summary>
        public static MapForm Open(string path)
        {
            MapForm form = new MapForm(path);
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Runs Action with a timer that closes every message box it opens (and answers a Yes/No
        /// box with its default), and returns their texts in order.
        /// </summary>
        public static List<string> Answering(Action action)
        {
            List<string> texts = new List<string>();
            FieldInfo text = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic)
                .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.GetType().Name == "MessageBoxForm")
                    {
                        texts.Add((string)text.GetValue(f));
                        f.Close();
                    }
            };
            timer.Start();
            try { action(); }
            finally { timer.Dispose(); }
            return texts;
        }

        /// <summary>
        /// Clicks a MapForm menu item, as a user would.
        /// </summary>
        public static void Click(MapForm form, string menu, string item)
        {
            ToolStripMenuItem top = (ToolStripMenuItem)Find<MenuStrip>(form).Items.Cast<ToolStripItem>().First(i => i.Text == menu);
            top.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
        }

        public static T Find<T>(Control parent) where T : Control
        {
            return parent.Controls.OfType<T>().First();
        }
    }
}
