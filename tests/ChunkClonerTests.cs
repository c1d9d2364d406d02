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
    /// Blocks (4); entries are laid out depth first, as the clone's list of later reflexives expects.
    /// The plugin is written one element a line, as the readers skip an element that follows a start
    /// tag directly.
    /// </summary>
    public class ChunkClonerTests
    {
        const string Plugin = "<plugin class='tcln'><reflexive name='Outer' offset='96' size='16'><int name='A' offset='0'/>" +
            "<reflexive name='Inner' offset='4' size='12'><int name='B' offset='0'/><reflexive name='Deep' offset='4' size='4'>" +
            "<int name='C' offset='0'/></reflexive></reflexive></reflexive><reflexive name='Blocks' offset='104' size='4'>" +
            "<int name='N' offset='0'/></reflexive></plugin>";

        static MapBuilder Build()
        {
            MapBuilder b = new MapBuilder(0, 0x1000);
            b.Strings.Add("default");
            b.AddTag("scnr", "scenarios\\test", 700);
            b.AddTag("tcln", "test\\first", 192);
            b.AddTag("tcln", "test\\second", 152);
            b.Layout();
            int m = b.MetaOffset[1];
            b.Reflexive(m + 96, 2, m + 112); b.Reflexive(m + 104, 2, m + 184);
            b.Int(m + 112, 11); b.Reflexive(m + 116, 2, m + 144);
            b.Int(m + 128, 12); b.Reflexive(m + 132, 1, m + 172);
            b.Int(m + 144, 21); b.Reflexive(m + 148, 1, m + 168); b.Int(m + 156, 22);
            b.Int(m + 168, 24); b.Int(m + 172, 23); b.Int(m + 184, 31); b.Int(m + 188, 32);
            m = b.MetaOffset[2];
            b.Reflexive(m + 96, 1, m + 112); b.Reflexive(m + 104, 2, m + 144);
            b.Int(m + 112, 41); b.Reflexive(m + 116, 1, m + 128);
            b.Int(m + 128, 42); b.Reflexive(m + 132, 1, m + 140); b.Int(m + 140, 43);
            b.Int(m + 144, 51); b.Int(m + 148, 52);
            return b;
        }

        static MapForm Open(string path, int tag)
        {
            TestMaps.Settings(TestMaps.Save(TestMaps.SinglePlayer(), "external.map"));
            Directory.CreateDirectory(Path.Combine(Application.StartupPath, "Plugins"));
            File.WriteAllText(Path.Combine(Application.StartupPath, "Plugins", "tcln.Xml"), Plugin.Replace("><", ">\n<"));
            MapForm form = TestMaps.Open(path);
            TreeView tree = TestMaps.Find<TreeView>(form);
            tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "tcln").Nodes[tag - 1];
            return form;
        }

        /// <summary>Meta > Chunk Cloner, as the menu item opens it.</summary>
        static ChunkClonner Cloner(MapForm form)
        {
            TestMaps.Find<MenuStrip>(form).Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Meta")
                .DropDownItems.OfType<ToolStripItem>().Single(i => i.Text == "Chunk Cloner").PerformClick();
            Application.DoEvents();
            return Application.OpenForms.OfType<ChunkClonner>().Last();
        }

        static T F<T>(object o, string n) { return (T)o.GetType().GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

        static TreeNode Node(ChunkClonner c, params string[] path)
        {
            TreeNode n = F<TreeView>(c, "treeView1").Nodes[0];
            foreach (string p in path) n = n.Nodes.Cast<TreeNode>().Single(x => x.Text == p);
            return n;
        }

        static List<string> Click(ChunkClonner c, string button, TreeNode node, string amount = "2")
        {
            F<TreeView>(c, "treeView1").SelectedNode = node;
            F<TextBox>(c, "txtChunkstoCopy").Text = amount;
            return TestMaps.Answering(() => F<Button>(c, button).PerformClick());
        }

        /// <summary>The meta editor's control for a field or reflexive name.</summary>
        static Control Editor(Control root, string name)
        {
            foreach (Control c in root.Controls)
            {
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
                Assert.Equal(new[] { "Deep[0]", "Deep[1]" }, Node(c, "Outer", "Inner[0]").Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(new[] { "Chunk #0", "Chunk #1" }, Node(c, "Blocks").Nodes.Cast<TreeNode>().Select(n => n.Text));

                Assert.Equal(new[] { "Done!" }, Click(c, "btnCloneChunks", Node(c, "Outer", "Inner[0]", "Deep[0]", "Chunk #0")));
                Assert.Same(form.map.Tags[1], form.map.SelectedTag);
                Assert.Equal(3, ((Reflex)Editor(form.Meta, "Deep")).Reflexive.ChunkCount);
                c.Close();
            }
            finally { form.Close(); }

            byte[] f = File.ReadAllBytes(path);
            int m = b.MetaOffset[1], idx = b.IndexOffset + 32;
            Assert.Equal(before.Length + 8, f.Length);
            Assert.Equal(before.Take(idx + 40), f.Take(idx + 40));
            Assert.Equal(before.Skip(idx + 44).Take(m + 60 - idx), f.Skip(idx + 44).Take(m + 60 - idx));
            Assert.Equal(3, Int(f, m + 148));
            Assert.Equal(new[] { 24, 24, 24, 23 }, new[] { Int(f, m + 168), Int(f, m + 172), Int(f, m + 176), Int(f, m + 180) });
            Assert.Equal(m + 180 + 0x1000, Int(f, m + 136));
            Assert.Equal(m + 192 + 0x1000, Int(f, m + 108));
            Assert.Equal(b.MetaOffset[2] + 8 + 0x1000, Int(f, idx + 40));

            form = Open(path, 2);
            try
            {
                Assert.Equal(b.MetaOffset[2] + 8, form.map.Tags[2].MetaOffset);
                Assert.Equal(new[] { "41", "42", "43", "51" }, new[] { "A", "B", "C", "N" }.Select(n => Field(form.Meta, n)));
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
                Assert.Equal(new[] { "Copied!" }, Click(c, "btnCopy", Node(c, "Outer", "Inner[0]", "Deep[0]", "Chunk #0")));
                ClipboardContainer cc = (ClipboardContainer)Clipboard.GetData("HaloData");
                Assert.Equal(new byte[] { 24, 0, 0, 0 }, cc.Data);
                Assert.True(cc.IsChunk);
                Assert.Equal("Deep[0]", cc.Name);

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
            MapForm form = Open(path, 2);
            byte[] before = File.ReadAllBytes(path);
            try
            {
                ChunkClonner c = Cloner(form);
                TreeNode root = F<TreeView>(c, "treeView1").SelectedNode;
                Assert.Same(Node(c), root);
                Assert.Equal(new[] { "Invalid Section!" }, TestMaps.Answering(() => F<Button>(c, "btnCopy").PerformClick()));
                Assert.Equal(new[] { "Clone chunks not reflexives!" }, Click(c, "btnCloneChunks", root));
                Assert.Equal(new[] { "Clone chunks not reflexives!" }, Click(c, "btnCloneChunks", Node(c, "Blocks")));
                Assert.Throws<FormatException>(() => Click(c, "btnCloneChunks", Node(c, "Blocks", "Chunk #1"), "x"));
                Assert.Equal(before, File.ReadAllBytes(path));

                Assert.Equal(new[] { "Done!" }, Click(c, "btnCloneChunks", Node(c, "Blocks", "Chunk #1"), "1"));
                Assert.Same(form.map.Tags[2], form.map.SelectedTag);
                c.Close();
            }
            finally { form.Close(); }
            byte[] f = File.ReadAllBytes(path);
            int m = b.MetaOffset[2];
            Assert.Equal(before.Take(m + 104).Concat(new byte[] { 3 }).Concat(before.Skip(m + 105).Take(47)).ToArray(), f.Take(m + 152).ToArray());
            Assert.Equal(52, Int(f, m + 152));
            Assert.Equal(before.Skip(m + 152), f.Skip(m + 156));
        }
    }
}
