/*
 * Builds a small map in memory, opens it in the map form and drives the Chunk Cloner dialog
 * through its private tree, amount box and buttons. It checks both the messages shown and the
 * bytes written to disk. Build lays out two test-class tags with nested reflexives, then a
 * sound-cache tag whose one chunk points at six bytes placed in the gap before the index. Each
 * test saves a fresh map, opens it with Open (which first writes the plugins the form reads) and
 * opens the cloner from the Meta menu. It then compares the saved file with the original bytes
 * plus the expected insertions and pointer changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using HaloMap;
using Xunit;

namespace Gravemind.Tests
{
    /// <summary>
    /// Job 4 on a test class "tcln": Outer (16-byte entries) holds Inner (12) holds Deep (4), then
    /// Blocks (4); entries are laid out depth first. The sound cache tag is last, its chunk's data
    /// before the index.
    /// The plugin is written one element a line, as plugins are.
    /// </summary>
    public class ChunkClonerTests
    {
        /// <summary>
        /// The offsets must agree with Build: Outer's reflexive sits at meta offset 96 and Blocks'
        /// at 104, Inner at 4 inside a 16-byte Outer entry, and Deep at 4 inside a 12-byte Inner
        /// entry.
        /// </summary>
        const string Plugin = "<plugin class='tcln'><reflexive name='Outer' offset='96' size='16'><int name='A' offset='0'/>" +
            "<reflexive name='Inner' offset='4' size='12'><int name='B' offset='0'/><reflexive name='Deep' offset='4' size='4'>" +
            "<int name='C' offset='0'/></reflexive></reflexive></reflexive><reflexive name='Blocks' offset='104' size='4'>" +
            "<int name='N' offset='0'/></reflexive></plugin>";

        static MapBuilder Build()
        {
            // The 0x1000 is added to file offsets to form the stored pointers, as the expected
            // values below show: a chunk at m + 180 is stored as m + 180 + 0x1000.
            MapBuilder b = new MapBuilder(0, 0x1000);
            b.Strings.Add("default");
            b.AddTag("scnr", "scenarios\\test", 700);
            b.AddTag("tcln", "test\\first", 196);
            b.AddTag("tcln", "test\\second", 152);
            // A meta size of 0x58 + 16 leaves room for exactly one 16-byte chunk entry at 0x58,
            // the one Reflexive writes at u + 0x40.
            b.AddTag("ugh!", "sound\\cache", 0x58 + 16);
            // Leaves 16 bytes before the index, which take the sound chunk's data at IndexOffset -
            // 16.
            b.Gap = 16;
            b.Layout();
            int u = b.MetaOffset[3];
            b.Bytes(b.IndexOffset - 16, Sound);
            // The chunk entry holds the data's file offset and its length, 6, which is
            // Sound.Length.
            b.Reflexive(u + 0x40, 1, u + 0x58); b.Int(u + 0x58, b.IndexOffset - 16); b.Int(u + 0x5C, 6);
            int m = b.MetaOffset[1];
            // Tag 1 layout, depth first: Outer's two entries at 112 and 128, Inner of Outer 0 at
            // 144 and 156, its Deep at 168, Inner of Outer 1 at 172, its Deep at 184, and Blocks
            // at 188 and 192, ending at 196, the meta size.
            b.Reflexive(m + 96, 2, m + 112); b.Reflexive(m + 104, 2, m + 188);
            // Outer entry 0: A = 11, and an Inner reflexive of two entries at m + 144.
            b.Int(m + 112, 11); b.Reflexive(m + 116, 2, m + 144);
            // Outer entry 1: A = 12, and an Inner reflexive of one entry at m + 172.
            b.Int(m + 128, 12); b.Reflexive(m + 132, 1, m + 172);
            // Inner entry 0 has one Deep entry at m + 168. Inner entry 1 (B = 22) leaves its Deep
            // count at zero.
            b.Int(m + 144, 21); b.Reflexive(m + 148, 1, m + 168); b.Int(m + 156, 22);
            // The Deep entry at m + 168 (C = 24) is the chunk the first test clones. Outer 1's
            // Inner (B = 23) has its Deep at m + 184 (C = 25).
            b.Int(m + 168, 24); b.Int(m + 172, 23); b.Reflexive(m + 176, 1, m + 184); b.Int(m + 184, 25);
            b.Int(m + 188, 31); b.Int(m + 192, 32);
            m = b.MetaOffset[2];
            // Tag 2 packs one of each into its 152 bytes: Outer at 112 (A = 41), Inner at 128 (B =
            // 42), Deep at 140 (C = 43), and Blocks at 144 and 148.
            b.Reflexive(m + 96, 1, m + 112); b.Reflexive(m + 104, 2, m + 144);
            b.Int(m + 112, 41); b.Reflexive(m + 116, 1, m + 128);
            b.Int(m + 128, 42); b.Reflexive(m + 132, 1, m + 140); b.Int(m + 140, 43);
            b.Int(m + 144, 51); b.Int(m + 148, 52);
            return b;
        }

        /// <summary>
        /// Written as the sound chunk's data by Build and expected back unchanged after every edit.
        /// </summary>
        static readonly byte[] Sound = { 0x52, 0x49, 0x46, 0x46, 0x10, 0x20 };

        static MapForm Open(string path, int tag)
        {
            // The settings point at a separately saved single-player map before the form opens.
            TestMaps.Settings(TestMaps.Save(TestMaps.SinglePlayer(), "external.map"));
            Directory.CreateDirectory(Path.Combine(Application.StartupPath, "Plugins"));
            // Putting every element on its own line keeps the plugin one element a line, as the
            // class summary requires.
            File.WriteAllText(Path.Combine(Application.StartupPath, "Plugins", "tcln.Xml"), Plugin.Replace("><", ">\n<"));
            // The sound-cache plugin is copied from the test output folder into the folder the
            // application reads plugins from.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins", "ugh!.Xml"), Path.Combine(Application.StartupPath, "Plugins", "ugh!.Xml"), true);
            MapForm form = TestMaps.Open(path);
            TreeView tree = TestMaps.Find<TreeView>(form);
            // Tags 1 and 2 are the first and second node under the tcln folder; tag 3 is the first
            // node under ugh!.
            tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == (tag == 3 ? "ugh!" : "tcln")).Nodes[tag == 3 ? 0 : tag - 1];
            return form;
        }

        /// <summary>Meta > Chunk Cloner, as the menu item opens it.</summary>
        static ChunkClonner Cloner(MapForm form)
        {
            // The cloner is opened the way a user opens it, so it starts on the tag the tree
            // selected.
            TestMaps.Find<MenuStrip>(form).Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Meta")
                .DropDownItems.OfType<ToolStripItem>().Single(i => i.Text == "Chunk Cloner").PerformClick();
            // Lets the click's dialog show before it is looked up among the open forms.
            Application.DoEvents();
            return Application.OpenForms.OfType<ChunkClonner>().Last();
        }

        /// <summary>
        /// Reads a private instance field by reflection. It throws if the field is missing or the
        /// cast fails.
        /// </summary>
        static T F<T>(object o, string n) { return (T)o.GetType().GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

        static TreeNode Node(ChunkClonner c, params string[] path)
        {
            TreeNode n = F<TreeView>(c, "treeView1").Nodes[0];
            // Walks from the root node down child texts. Single throws when no child, or more than
            // one, has the text.
            foreach (string p in path) n = n.Nodes.Cast<TreeNode>().Single(x => x.Text == p);
            return n;
        }

        static List<string> Click(ChunkClonner c, string button, TreeNode node, string amount = "2")
        {
            F<TreeView>(c, "treeView1").SelectedNode = node;
            F<TextBox>(c, "txtChunkstoCopy").Text = amount;
            // Returns the message texts answered during the click; the tests compare them as
            // lists.
            return TestMaps.Answering(() => F<Button>(c, button).PerformClick());
        }

        /// <summary>The meta editor's control for a field or reflexive name.</summary>
        static Control Editor(Control root, string name)
        {
            foreach (Control c in root.Controls)
            {
                // Searches depth first and returns the first Value or Reflex whose Description
                // matches, or null when none does.
                if ((c as Value)?.Description == name || (c as Reflex)?.Description == name) return c;
                Control r = Editor(c, name);
                if (r != null) return r;
            }
            return null;
        }

        static string Field(Control root, string name) { return F<TextBox>(Editor(root, name), "textBox1").Text; }

        static int Int(byte[] f, int at) { return BitConverter.ToInt32(f, at); }

        [Fact]
        public void CloningANestedChunkInsertsCopiesAndMovesLaterMeta()
        {
            MapBuilder b = Build();
            string path = TestMaps.Save(b, "clone.map");
            MapForm form = Open(path, 1);
            byte[] before = File.ReadAllBytes(path);
            try
            {
                ChunkClonner c = Cloner(form);
                Assert.Equal("test\\first", Node(c).Text);
                // The number in Inner[i] and Deep[i] is the parent's chunk index. Outer chunk 0's
                // Inner has two chunks, so it shows two Deep nodes; Outer chunk 1's Inner has one
                // chunk.
                Assert.Equal(new[] { "Deep[0]", "Deep[1]" }, Node(c, "Outer", "Inner[0]").Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(new[] { "Deep[0]" }, Node(c, "Outer", "Inner[1]").Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(new[] { "Chunk #0", "Chunk #1" }, Node(c, "Blocks").Nodes.Cast<TreeNode>().Select(n => n.Text));

                // Clones the Deep entry at m + 168 (C = 24) twice, inserting 8 bytes.
                Assert.Equal(new[] { "Done!" }, Click(c, "btnCloneChunks", Node(c, "Outer", "Inner[0]", "Deep[0]", "Chunk #0")));
                Assert.Same(form.map.Tags[1], form.map.SelectedTag);
                // Deep's count, 1 + 2 = 3, is seen in the meta editor after the clone.
                Assert.Equal(3, ((Reflex)Editor(form.Meta, "Deep")).Reflexive.ChunkCount);
                c.Close();
            }
            finally { form.Close(); }

            // Up to the second tag: the two copies after Deep's entry, the sizes, Deep's count, the
            // moved pointers of Inner[1], of its Deep (now 8 bytes on) and of Blocks, and the later
            // tags' meta offsets.
            byte[] f = File.ReadAllBytes(path);
            // Tag i's index entry starts at idx + 16 * i, with its meta offset at + 8 and its size
            // at + 12, as the positions below show.
            int m = b.MetaOffset[1], idx = b.IndexOffset + 32;
            // The copies go straight after Deep's 4-byte entry, which ends at m + 172.
            byte[] e = before.Take(m + 172).Concat(new byte[] { 24, 0, 0, 0, 24, 0, 0, 0 }).Concat(before.Skip(m + 172)).ToArray();
            // Each pair is a position in the new file and its value. The header words at 8, 24 and
            // 28 follow the 8 extra bytes. Tag 1's size goes 196 to 204. Inner of Outer 1 moves
            // from m + 172 to m + 180. Its Deep pointer now sits at m + 188 and points at m + 192.
            // Blocks moves from m + 188 to m + 196.
            int[,] changed = { { 8, f.Length }, { 24, Int(before, 24) + 8 }, { 28, Int(before, 28) + 8 }, { idx + 28, 204 },
                { idx + 40, b.MetaOffset[2] + 8 + 0x1000 }, { idx + 56, b.MetaOffset[3] + 8 + 0x1000 }, { m + 148, 3 },
                { m + 136, m + 180 + 0x1000 }, { m + 188, m + 192 + 0x1000 }, { m + 108, m + 196 + 0x1000 } };
            for (int i = 0; i < changed.GetLength(0); i++) BitConverter.GetBytes(changed[i, 1]).CopyTo(e, changed[i, 0]);
            Assert.Equal(before.Length + 8, f.Length);
            // Bytes from tag 2's moved start onward are checked by reading tag 2 back, not byte
            // for byte.
            Assert.Equal(e.Take(b.MetaOffset[2] + 8), f.Take(b.MetaOffset[2] + 8));

            form = Open(path, 2);
            try
            {
                Assert.Equal(b.MetaOffset[2] + 8, form.map.Tags[2].MetaOffset);
                Assert.Equal(new[] { "41", "42", "43", "51" }, new[] { "A", "B", "C", "N" }.Select(n => Field(form.Meta, n)));
                // The sound chunk, whose meta moved 8 bytes, still reads the same six bytes.
                Assert.Equal(Sound, Coconuts.SoundChunks.Single().Raw);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void CopyPutsTheChunkOrTheBlockOnTheClipboard()
        {
            MapForm form = Open(TestMaps.Save(Build(), "copy.map"), 1);
            try
            {
                ChunkClonner c = Cloner(form);
                // Copying one chunk puts just that 4-byte entry on the clipboard.
                Assert.Equal(new[] { "Copied!" }, Click(c, "btnCopy", Node(c, "Outer", "Inner[0]", "Deep[0]", "Chunk #0")));
                ClipboardContainer cc = (ClipboardContainer)Clipboard.GetData("HaloData");
                Assert.Equal(new byte[] { 24, 0, 0, 0 }, cc.Data);
                Assert.True(cc.IsChunk);
                Assert.Equal("Deep[0]", cc.Name);

                // Copying the reflexive node puts all of its entries on the clipboard, 31 then 32,
                // marked as not a chunk.
                Assert.Equal(new[] { "Copied!" }, Click(c, "btnCopy", Node(c, "Blocks")));
                cc = (ClipboardContainer)Clipboard.GetData("HaloData");
                Assert.Equal(new byte[] { 31, 0, 0, 0, 32, 0, 0, 0 }, cc.Data);
                Assert.False(cc.IsChunk);
                c.Close();
            }
            finally { form.Close(); }
        }

        [Fact]
        public void RootReflexivesBadAmountsAndTheLastTag()
        {
            MapBuilder b = Build();
            string path = TestMaps.Save(b, "last.map");
            MapForm form = Open(path, 3);
            byte[] before = File.ReadAllBytes(path);
            try
            {
                ChunkClonner c = Cloner(form);
                // With the sound tag selected on open, the cloner starts on its root node.
                TreeNode root = F<TreeView>(c, "treeView1").SelectedNode;
                Assert.Same(Node(c), root);
                // No node is set here, so the click runs on the root the dialog selected.
                Assert.Equal(new[] { "Invalid Section!" }, TestMaps.Answering(() => F<Button>(c, "btnCopy").PerformClick()));
                Assert.Equal(new[] { "Clone chunks not reflexives!" }, Click(c, "btnCloneChunks", root));
                Assert.Equal(new[] { "Clone chunks not reflexives!" }, Click(c, "btnCloneChunks", Node(c, "Sound Chunks")));
                // A non-numeric amount makes the click throw FormatException rather than show a
                // message.
                Assert.Throws<FormatException>(() => Click(c, "btnCloneChunks", Node(c, "Sound Chunks", "Chunk #0"), "x"));
                // None of the refused actions above wrote to the file.
                Assert.Equal(before, File.ReadAllBytes(path));

                Assert.Equal(new[] { "Done!" }, Click(c, "btnCloneChunks", Node(c, "Sound Chunks", "Chunk #0"), "1"));
                Assert.Same(form.map.Tags[3], form.map.SelectedTag);
                c.Close();
            }
            finally { form.Close(); }
            // The sound tag's meta ends the file and its one entry is its last 16 bytes, so the
            // single copy is those 16 bytes appended.
            byte[] f = File.ReadAllBytes(path), e = before.Concat(before.Skip(before.Length - 16)).ToArray();
            // The header words grow by 16, tag 3's size goes from 0x58 + 16 to 0x58 + 32, and the
            // count at u + 0x40 goes from 1 to 2.
            int[,] changed = { { 8, f.Length }, { 24, Int(before, 24) + 16 }, { 28, Int(before, 28) + 16 },
                { b.IndexOffset + 32 + 60, 0x58 + 32 }, { b.MetaOffset[3] + 0x40, 2 } };
            for (int i = 0; i < changed.GetLength(0); i++) BitConverter.GetBytes(changed[i, 1]).CopyTo(e, changed[i, 0]);
            Assert.Equal(e, f);
            TestMaps.Open(path).Close();
            // Both entries hold the same offset and length, so both chunks read Sound.
            Assert.Equal(new[] { Sound, Sound }, Coconuts.SoundChunks.Select(k => k.Raw));
        }
    }
}
