/*
 * Drives the plugin-based meta editor. Each test writes a plugin XML into the application's
 * Plugins folder, builds a map whose meta matches it, opens the map, selects the tag in the tree,
 * then edits controls found by their Description field. Changes are saved with PluginReader.Save
 * and written to console memory with PluginReader.Poke. Private fields and handlers are reached by
 * reflection through P and Pick, so renaming textBox1, comboBox1, comboBoxEx1, comboBoxEx2,
 * groupPanel1 or comboBox1_DropDown breaks these tests. Results are checked in the saved file and
 * in RealTimeHalo.ps, read at magic plus file offset.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ConsoleLink;
using HaloMap;
using Xunit;

namespace Gravemind.Tests
{
    /// <summary>
    /// Jobs 2 and 3 on a test class "mted" whose plugin holds every field kind at the top level, in
    /// a reflexive R and in a reflexive N nested in R (each 484 bytes of fields, then the reflexive).
    /// </summary>
    public class MetaEditorTests
    {
        /// <summary>
        /// The bitmask option values are bit numbers: checking y and clearing x turns 0x82 into
        /// 0xA0, and bit 7 is kept.
        /// </summary>
        const string Opt = "<option name='a' value='0'/><option name='b' value='1'/><option name='c' value='2'/><option name='d' value='3'/>";
        const string Bits = "<option name='x' value='1'/><option name='y' value='5'/>";
        /// <summary>
        /// The fields of one block end at 484, since unicode256 starts at 228 and spans 256 bytes.
        /// A nested reflexive placed at 484 therefore gives R entries of 492 bytes and N entries of
        /// 484.
        /// </summary>
        static string Fields(string p) =>
            $"<byte name='{p}byte' offset='0'/><short name='{p}short' offset='2'/><ushort name='{p}ushort' offset='4'/>" +
            $"<int name='{p}int' offset='8'/><uint name='{p}uint' offset='12'/><float name='{p}float' offset='16'/>" +
            $"<unknown name='{p}unknown' offset='20'/><long name='{p}long' offset='24'/><string name='{p}string' offset='32' length='8'/>" +
            $"<ident name='{p}ident' offset='40'/><stringid name='{p}sid' offset='48'/><enum8 name='{p}enum8' offset='52'>{Opt}</enum8>" +
            $"<enum16 name='{p}enum16' offset='54'>{Opt}</enum16><enum32 name='{p}enum32' offset='56'>{Opt}</enum32>" +
            $"<bitmask8 name='{p}bitmask8' offset='60'>{Bits}</bitmask8><bitmask16 name='{p}bitmask16' offset='62'>{Bits}</bitmask16>" +
            $"<bitmask32 name='{p}bitmask32' offset='64'>{Bits}</bitmask32><string32 name='{p}string32' offset='68'/>" +
            $"<string64 name='{p}string64' offset='100'/><unicode64 name='{p}unicode64' offset='164'/><unicode256 name='{p}unicode256' offset='228'/>";
        /// <summary>
        /// Pairs of field suffix and the text Edit types into that field's text box.
        /// </summary>
        static readonly string[] Text = { "byte", "200", "short", "-3", "ushort", "60000", "int", "-5", "uint", "4000000000", "float", "1.5",
            "unknown", "77", "long", "1234567890123", "string", "abcdefgh", "string32", "hello", "string64", "world", "unicode64", "uni", "unicode256", "code" };

        /// <summary>
        /// Depth-first search for the first control whose public Description field equals name;
        /// returns null if none matches. The t, r and n prefixes keep names unique across nesting
        /// levels.
        /// </summary>
        static Control C(Control root, string name)
        {
            foreach (Control c in root.Controls)
            {
                FieldInfo f = c.GetType().GetField("Description");
                if (f != null && (string)f.GetValue(c) == name) return c;
                Control r = C(c, name);
                if (r != null) return r;
            }
            return null;
        }
        static T P<T>(object o, string n) { return (T)o.GetType().GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        /// <summary>
        /// Finds the class node with text c under the tree's first root, then returns its first
        /// tag.
        /// </summary>
        static TreeNode Node(TreeView t, string c) { return t.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == c).Nodes[0]; }
        static void Pick(Control r, int i)
        {
            // The private drop-down handler is run before SelectedIndex is set, as when a user
            // opens the list.
            r.GetType().GetMethod("comboBox1_DropDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(r, new object[] { null, EventArgs.Empty });
            P<ComboBox>(r, "comboBox1").SelectedIndex = i;
        }

        static void Edit(Control root, string p)
        {
            for (int i = 0; i < Text.Length; i += 2)
            {
                Control c = C(root, p + Text[i]);
                // Fields missing from a plugin are skipped because C returns null.
                if (c != null) P<TextBox>(c, "textBox1").Text = Text[i + 1];
            }
            // Points the ident at the bitm tag, number 2, so Check expects "mtib" and Ident(2).
            P<ComboBox>(C(root, p + "ident"), "comboBoxEx1").Text = "bitm";
            P<ComboBox>(C(root, p + "ident"), "comboBoxEx2").Text = "textures\\sky";
            // "two" is string id 5, which Check expects as bytes 5, 0, 0, 3: the index short plus
            // the length at +3.
            P<ComboBox>(C(root, p + "sid"), "comboBox1").Text = "two";
            // Option values equal their indexes here, so the stored bytes become 2, 3 and 1.
            P<ComboBox>(C(root, p + "enum8"), "comboBox1").SelectedIndex = 2;
            P<ComboBox>(C(root, p + "enum16"), "comboBox1").SelectedIndex = 3;
            P<ComboBox>(C(root, p + "enum32"), "comboBox1").SelectedIndex = 1;
            foreach (string m in new[] { "bitmask8", "bitmask16", "bitmask32" })
                foreach (CheckBox box in P<Control>(C(root, p + m), "groupPanel1").Controls)
                    if (box.Text == "x" || box.Text == "y") box.Checked = box.Text == "y";
        }

        /// <summary>The edited fields at file position at (the long and the unicode layout only at the top level).</summary>
        static void Check(byte[] f, int at, bool top)
        {
            BinaryReader br = new BinaryReader(new MemoryStream(f));
            br.BaseStream.Position = at;
            Assert.Equal(200, br.ReadByte()); br.ReadByte();
            Assert.Equal(-3, br.ReadInt16()); Assert.Equal(60000, br.ReadUInt16()); br.ReadInt16();
            Assert.Equal(-5, br.ReadInt32()); Assert.Equal(4000000000, br.ReadUInt32());
            Assert.Equal(1.5f, br.ReadSingle()); Assert.Equal(77, br.ReadInt32());
            // Only the top-level long is checked; nested blocks just skip past it.
            if (top) Assert.Equal(1234567890123, br.ReadInt64()); else br.ReadInt64();
            Assert.Equal("abcdefgh", new string(br.ReadChars(8)));
            Assert.Equal("mtib", new string(br.ReadChars(4))); Assert.Equal(MapBuilder.Ident(2), br.ReadInt32());
            // From 48: the string id, enum8 2, enum16 3, enum32 1, then the bitmasks 0x82 to 0xA0,
            // 0x8002 to 0x8020 and 0x80000002 to 0x80000020.
            Assert.Equal(new byte[] { 5, 0, 0, 3, 2, 0, 3, 0, 1, 0, 0, 0, 0xA0, 0, 0x20, 0x80, 0x20, 0, 0, 0x80 }, br.ReadBytes(20));
            // string32 and string64 are checked as zero-padded ASCII.
            Assert.Equal("hello".PadRight(32, '\0') + "world".PadRight(64, '\0'), new string(br.ReadChars(96)));
            // unicode64 and unicode256 are stored as UTF-16LE, one zero byte after each ASCII
            // character, padded to 64 and 256 bytes.
            if (top) Assert.Equal("u\0n\0i\0".PadRight(64, '\0') + "c\0o\0d\0e\0".PadRight(256, '\0'), Encoding.ASCII.GetString(br.ReadBytes(320)));
        }

        [Fact]
        public void EveryFieldKindIsShownSavedAndPokedAtTopLevelAndInReflexiveEntries()
        {
            TestMaps.Settings(TestMaps.Save(TestMaps.SinglePlayer(), "external.map"));
            Directory.CreateDirectory(Path.Combine(Application.StartupPath, "Plugins"));
            File.WriteAllText(Path.Combine(Application.StartupPath, "Plugins", "mted.Xml"), (
                $"<plugin class='mted'><revision>1</revision>{Fields("t")}<reflexive name='R' offset='484' size='492'>{Fields("r")}" +
                $"<reflexive name='N' offset='484' size='484'>{Fields("n")}</reflexive></reflexive></plugin>").Replace("><", ">\n<"));
            MapBuilder b = new MapBuilder(0, 0x1000);
            b.Strings.AddRange(new[] { "default", "beep", "sky", "test", "one", "two", "three" });
            b.AddTag("scnr", "scenarios\\test", 700);
            // 3412 bytes: top 492, two R entries of 492 (984), and two N entries of 484 for each
            // of the two R entries (1936).
            b.AddTag("mted", "test\\all", 3412);
            b.AddTag("bitm", "textures\\sky", 200);
            b.AddTag("ugh!", "sound\\cache", 0x58);
            b.Layout();
            // R's two entries follow the top block; n0 holds R entry 0's two N entries (968 bytes)
            // and n1 holds R entry 1's.
            int m = b.MetaOffset[1], r = m + 492, n0 = r + 984, n1 = n0 + 968;
            b.Reflexive(m + 484, 2, r); b.Reflexive(r + 484, 2, n0); b.Reflexive(r + 492 + 484, 2, n1);
            // Seven blocks: top, R entries 0 and 1, n0's two entries and n1's two entries.
            int[] at = { m, r, r + 492, n0, n0 + 484, n1, n1 + 484 };
            for (int i = 0; i < at.Length; i++)
            {
                // The int at +8 holds 1 to 7 so the shown value tells which block is loaded, such
                // as 3 for R entry 1 and 7 for its second N entry.
                b.Int(at[i] + 8, i + 1);
                b.TagRef(at[i] + 40, 0);
                b.Bytes(at[i] + 60, new byte[] { 0x82, 0, 2, 0x80, 2, 0, 0, 0x80 });
            }
            string path = TestMaps.Save(b, "meta.map");

            MapForm form = TestMaps.Open(path);
            TreeView tree = TestMaps.Find<TreeView>(form);
            // The scnr tag gets no plugin from this test, and selecting it answers one message.
            Assert.Equal(new[] { "Can not find plugin!" }, TestMaps.Answering(() => tree.SelectedNode = Node(tree, "scnr")));
            tree.SelectedNode = Node(tree, "mted");
            Application.DoEvents();
            Assert.Equal("1", P<TextBox>(C(form.Meta, "tint"), "textBox1").Text);
            Assert.Equal("2", P<TextBox>(C(form.Meta, "rint"), "textBox1").Text);
            // Picking entry 1 in R and then in N moves both views, so the edits below land at r +
            // 492 and n1 + 484.
            Pick(C(form.Meta, "R"), 1);
            Pick(C(form.Meta, "N"), 1);
            Assert.Equal("3", P<TextBox>(C(form.Meta, "rint"), "textBox1").Text);
            Assert.Equal("7", P<TextBox>(C(form.Meta, "nint"), "textBox1").Text);
            foreach (string p in new[] { "t", "r", "n" }) Edit(form.Meta, p);
            PluginReader.Save(form.map, ref form.Meta);
            byte[] file = File.ReadAllBytes(path);
            Check(file, m, true); Check(file, r + 492, false); Check(file, n1 + 484, false);
            // Blocks that were not shown during editing keep their original ints.
            foreach (int i in new[] { 1, 3, 4, 5 }) Assert.Equal(i + 1, BitConverter.ToInt32(file, at[i] + 8));

            PluginReader.Poke(form.map, ref form.Meta);
            ConsoleMemory ps = RealTimeHalo.ps;
            byte[] mem = new byte[file.Length];
            // Reading from 0x1000, the magic, makes mem's index equal the file offset that Check
            // expects.
            ps.Base = 0; ps.Position = 0x1000; ps.Read(mem, 0, mem.Length);
            Check(mem, m, true); Check(mem, r + 492, false); Check(mem, n1 + 484, false);
            form.map.Dispose(); form.Close();

            // The reopened map starts at entry 0 again, so R and N are picked anew before checking
            // the saved values.
            form = TestMaps.Open(path);
            tree = TestMaps.Find<TreeView>(form);
            tree.SelectedNode = Node(tree, "mted");
            Application.DoEvents();
            Pick(C(form.Meta, "R"), 1);
            Pick(C(form.Meta, "N"), 1);
            foreach (string p in new[] { "t", "r", "n" })
            {
                Assert.Equal("-5", P<TextBox>(C(form.Meta, p + "int"), "textBox1").Text);
                Assert.Equal("textures\\sky", P<ComboBox>(C(form.Meta, p + "ident"), "comboBoxEx2").Text);
                Assert.Equal("two", P<ComboBox>(C(form.Meta, p + "sid"), "comboBox1").Text);
                // Index 3 of enum16 is option "d".
                Assert.Equal("d", P<ComboBox>(C(form.Meta, p + "enum16"), "comboBox1").Text);
            }
            Assert.Single(PluginReader.Revisions);
            form.map.Dispose(); form.Close();
        }

        /// <summary>
        /// E is empty; P's entry 0 has an empty R, entry 1 an R whose N has two entries and whose
        /// ident names the scenario; R's entry and N's edit are saved, and shortened texts are saved
        /// with the rest of their field cleared.
        /// </summary>
        [Fact]
        public void EmptyBlocksLoadAndShowTheirEntriesLaterAndShortenedTextsAreCleared()
        {
            TestMaps.Settings(TestMaps.Save(TestMaps.SinglePlayer(), "external.map"));
            Directory.CreateDirectory(Path.Combine(Application.StartupPath, "Plugins"));
            File.WriteAllText(Path.Combine(Application.StartupPath, "Plugins", "memp.Xml"), (
                $"<plugin class='memp'><string name='s' offset='0' length='8'/><reflexive name='E' offset='8' size='4'><bitmask8 name='b' offset='0'>{Bits}" +
                "</bitmask8></reflexive><reflexive name='P' offset='16' size='16'><string name='ps' offset='0' length='8'/><reflexive name='R' offset='8' size='16'>" +
                "<reflexive name='N' offset='0' size='4'><int name='ni' offset='0'/></reflexive><ident name='ri' offset='8'/></reflexive></reflexive></plugin>").Replace("><", ">\n<"));
            MapBuilder b = new MapBuilder(0, 0x1000);
            b.Strings.AddRange(new[] { "default", "beep" });
            b.AddTag("scnr", "scenarios\\test", 700);
            b.AddTag("memp", "test\\empty", 80);
            b.AddTag("ugh!", "sound\\cache", 0x58);
            b.Layout();
            int m = b.MetaOffset[1];
            // E is empty. P has two 16-byte entries at m + 24; entry 0's R is empty, and entry 1's
            // R has one entry at m + 56.
            b.Ascii(m, "abcdefgh"); b.Reflexive(m + 8, 0, 0); b.Reflexive(m + 16, 2, m + 24);
            b.Ascii(m + 24, "abcdefgh"); b.Reflexive(m + 32, 0, 0); b.Ascii(m + 40, "ijklmnop"); b.Reflexive(m + 48, 1, m + 56);
            // R's entry holds N, pointing at two ints at m + 72 (31 and 32), and its ident at m +
            // 64 names the scenario, tag 0.
            b.Reflexive(m + 56, 2, m + 72); b.TagRef(m + 64, 0); b.Int(m + 72, 31); b.Int(m + 76, 32);
            string path = TestMaps.Save(b, "empty.map");

            MapForm form = TestMaps.Open(path);
            TreeView tree = TestMaps.Find<TreeView>(form);
            tree.SelectedNode = Node(tree, "memp");
            Application.DoEvents();
            Pick(C(form.Meta, "P"), 1);
            // P entry 1 and then N entry 1 bring up the int 32 at m + 76.
            Pick(C(form.Meta, "N"), 1);
            Assert.Equal("32", P<TextBox>(C(form.Meta, "ni"), "textBox1").Text);
            Assert.Equal("scnr", P<ComboBox>(C(form.Meta, "ri"), "comboBoxEx1").Text);
            P<TextBox>(C(form.Meta, "s"), "textBox1").Text = "abc";
            P<TextBox>(C(form.Meta, "ps"), "textBox1").Text = "ij";
            P<TextBox>(C(form.Meta, "ni"), "textBox1").Text = "33";
            PluginReader.Save(form.map, ref form.Meta);
            form.map.Dispose(); form.Close();
            byte[] f = File.ReadAllBytes(path);
            // The shortened texts are saved with the rest of their 8 bytes zeroed, not left
            // holding "defgh" or "klmnop".
            Assert.Equal("abc\0\0\0\0\0|ij\0\0\0\0\0\0", Encoding.ASCII.GetString(f, m, 8) + "|" + Encoding.ASCII.GetString(f, m + 40, 8));
            Assert.Equal(33, BitConverter.ToInt32(f, m + 76));
        }

        [Fact]
        public void AnEnumShowsAndSavesItsOptionsByValue()
        {
            TestMaps.Settings(TestMaps.Save(TestMaps.SinglePlayer(), "external.map"));
            Directory.CreateDirectory(Path.Combine(Application.StartupPath, "Plugins"));
            // The enum's option values are 0, 2 and 5, so their values differ from their indexes.
            File.WriteAllText(Path.Combine(Application.StartupPath, "Plugins", "menv.Xml"),
                "<plugin class='menv'>\n<int name='i' offset='0'/>\n<enum16 name='e' offset='4'>\n<option name='none' value='0'/>\n" +
                "<option name='gold' value='2'/>\n<option name='red' value='5'/>\n</enum16>\n</plugin>");
            MapBuilder b = new MapBuilder(0, 0);
            b.Strings.AddRange(new[] { "default", "beep" });
            b.AddTag("scnr", "scenarios\\test", 700);
            b.AddTag("menv", "test\\enum", 8);
            b.AddTag("ugh!", "sound\\cache", 0x58);
            b.Layout();
            int m = b.MetaOffset[1];
            // A stored 2 must show as "gold", found by value rather than by index 2, which is
            // "red".
            b.Short(m + 4, (short)2);
            string path = TestMaps.Save(b, "enum.map");

            MapForm form = TestMaps.Open(path);
            TreeView tree = TestMaps.Find<TreeView>(form);
            tree.SelectedNode = Node(tree, "menv");
            Application.DoEvents();
            ComboBox e = P<ComboBox>(C(form.Meta, "e"), "comboBox1");
            Assert.Equal("gold", e.Text);
            P<TextBox>(C(form.Meta, "i"), "textBox1").Text = "9";
            PluginReader.Save(form.map, ref form.Meta);
            form.map.fs.Flush();
            // Saving an unrelated edit must keep the stored value 2 rather than writing the
            // option's index 1.
            Assert.Equal(2, BitConverter.ToInt16(File.ReadAllBytes(path), m + 4));
            // Index 2 is "red", so both the saved and the poked value must be 5.
            e.SelectedIndex = 2;
            PluginReader.Save(form.map, ref form.Meta);
            PluginReader.Poke(form.map, ref form.Meta);
            form.map.fs.Flush();
            Assert.Equal(5, BitConverter.ToInt16(File.ReadAllBytes(path), m + 4));
            byte[] mem = new byte[2];
            // With magic 0, memory position m + 4 matches the file offset.
            RealTimeHalo.ps.Base = 0; RealTimeHalo.ps.Position = m + 4; RealTimeHalo.ps.Read(mem, 0, 2);
            Assert.Equal(5, BitConverter.ToInt16(mem, 0));
            form.map.Dispose(); form.Close();
        }
    }
}
