/*
 * Opens maps made by MapBuilder and checks what MapForm and Map read from them: the tag list and
 * tree, the string and Unicode tables, sound permutations, bsp and lightmap raw, and the status
 * label. Each test first points the settings at a saved external map, or at none, because opening
 * reports a missing external map and then leaves the sound data empty. Forms are closed in finally
 * blocks so the map file is released even when an assertion fails. The reload test also proves
 * that Close frees the file for an exclusive write. The last test calls Intialize directly to show
 * that a bad value at offset 4 stops loading before the header size or any tag is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using HaloMap;
using Xunit;

namespace Gravemind.Tests
{
    public class OpenMapTests
    {
        [Fact]
        public void OpeningASinglePlayerMapReadsItsTagsAndTables()
        {
            // The external map has to exist before Open, because Settings points the external
            // lookups at it. The map under test is a separate file.
            string external = TestMaps.Save(TestMaps.SinglePlayer(), "external.map");
            TestMaps.Settings(external);
            // The argument 0x1000 comes back as map.Index.SecondaryMagic in the assertions below.
            MapBuilder b = TestMaps.SinglePlayer(0x1000);
            string path = TestMaps.Save(b, "sp.map");
            MapForm form = TestMaps.Open(path);
            try
            {
                Map map = form.map;
                TreeView tree = TestMaps.Find<TreeView>(form);
                // The tree has one root whose text begins with "test" and six class nodes under
                // it. The bitm node lists the bitmap by its path.
                Assert.StartsWith("test", tree.Nodes[0].Text);
                TreeNode bitm = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "bitm");
                Assert.Equal("textures\\sky", bitm.Nodes[0].Text);
                Assert.Equal(6, tree.Nodes[0].Nodes.Count);
                // Tags must keep the builder's order, with the same class, path, identifier and
                // meta offset. Ident(i) is the identifier the builder gives the i-th tag.
                for (int i = 0; i < b.Classes.Count; i++)
                {
                    Assert.Equal(b.Classes[i], map.Tags[i].Class);
                    Assert.Equal(b.Paths[i], map.Tags[i].Path);
                    Assert.Equal(MapBuilder.Ident(i), map.Tags[i].Identifier);
                    Assert.Equal(b.MetaOffset[i], map.Tags[i].MetaOffset);
                }
                // "Idle..." is the status text once loading is over, so the open ran to its end.
                Assert.Equal("Idle...", TestMaps.Find<StatusStrip>(form).Items[0].Text);

                Assert.Equal(new[] { "default", "beep", "sky", "test", "one", "two", "three" },
                    map.ScriptReferences.Select(s => s.Reference).ToArray());
                Assert.Equal(0x1000, map.Index.SecondaryMagic);
                Assert.Equal(new[] { "Hello", "World" }, map.Unicode.Tables[0].UnicodeStrings.Select(u => u.Unicode).ToArray());

                // Coconuts is static state filled during the open, so it can be read without going
                // through form.map.
                Assert.Single(Coconuts.Permutations);
                Assert.Equal(1, Coconuts.Permutations[0].ChunkCount);
                Assert.Equal(new byte[] { 0x52, 0x49, 0x46, 0x46, 0x10, 0x20 }, Coconuts.SoundChunks[0].Raw);

                Assert.Single(map.Bsps);
                Assert.Equal(3, map.Bsps[0].DetailObjects[0].VertexCount);
                Assert.Equal(8, map.Bsps[0].DetailObjects[0].RawSize);
                Assert.Single(map.Lightmaps);
                Assert.Equal(4, map.Lightmaps[0].Groups[0].Clustors[0].RawSize);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void AMultiplayerMapIsReadWithoutItsUnicodeTables()
        {
            TestMaps.Settings(TestMaps.Save(TestMaps.SinglePlayer(), "external.map"));
            // The second argument yields a Multiplayer header. Such a map keeps all its tags, but
            // its first Unicode table is read empty.
            MapBuilder b = TestMaps.SinglePlayer(0, 1);
            MapForm form = TestMaps.Open(TestMaps.Save(b, "mp.map"));
            try
            {
                Assert.Equal(MapType.Multiplayer, form.map.Header.MapType);
                Assert.Equal(b.Paths.ToArray(), form.map.Tags.Select(t => t.Path).ToArray());
                Assert.Empty(form.map.Unicode.Tables[0].UnicodeStrings);
                Assert.Equal("Idle...", TestMaps.Find<StatusStrip>(form).Items[0].Text);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void ReloadReadsTheChangedFileAndCloseReleasesIt()
        {
            TestMaps.Settings(TestMaps.Save(TestMaps.SinglePlayer(), "external.map"));
            string path = TestMaps.Save(TestMaps.SinglePlayer(), "reload.map");
            MapForm form = TestMaps.Open(path);
            try
            {
                Assert.Equal("beep", form.map.ScriptReferences[1].Reference);
                byte[] data = File.ReadAllBytes(path);
                // Each 4-byte "beep", in the string table and inside the sound tag's path, becomes
                // "bop!". The file keeps its length, so every offset stays valid.
                for (int i = 0; i + 4 <= data.Length; i++)
                    if (Encoding.ASCII.GetString(data, i, 4) == "beep")
                        Encoding.ASCII.GetBytes("bop!").CopyTo(data, i);
                // FileShare.ReadWrite lets this write succeed while the form still holds the file
                // open.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                    fs.Write(data, 0, data.Length);
                // Reload must replace state, not add to it: one root, six classes, and a single
                // permutation, not two.
                TestMaps.Click(form, "File", "Reload");
                Assert.Equal("bop!", form.map.ScriptReferences[1].Reference);
                Assert.Equal("sound\\bop!", form.map.Tags[4].Path);
                Assert.Single(Coconuts.Permutations);
                Assert.Equal("Idle...", TestMaps.Find<StatusStrip>(form).Items[0].Text);
                TreeView tree = TestMaps.Find<TreeView>(form);
                Assert.Single(tree.Nodes);
                Assert.Equal(6, tree.Nodes[0].Nodes.Count);
                TreeNode snd = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "snd!");
                Assert.Equal(new[] { "sound\\bop!" }, snd.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());
                // Answering dismisses any box that the selection opens. Selecting the node must
                // make the very same Tag object the map's SelectedTag.
                TestMaps.Answering(() => tree.SelectedNode = snd.Nodes[0]);
                Assert.Same(form.map.Tags[4], form.map.SelectedTag);

                TestMaps.Click(form, "File", "Close");
                Assert.True(form.IsDisposed);
                // FileShare.None only opens if Close left no handle on the file.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
                    fs.WriteByte(0);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void MissingSettingsOrExternalMapsAreReportedAndTheMapStillOpens()
        {
            string path = TestMaps.Save(TestMaps.SinglePlayer(), "settings.map");
            // With no settings, opening shows "Please set settings!" and still reads all six tags.
            TestMaps.Settings(null);
            MapForm form = null;
            List<string> shown = TestMaps.Answering(() => form = TestMaps.Open(path));
            form.Close();
            Assert.Contains("Please set settings!", shown);
            Assert.Equal(6, form.map.Tags.Count);

            TestMaps.Settings(Path.Combine(TestMaps.Dir, "missing.map"));
            // Dispose clears Coconuts left from an earlier open, so the empty check reflects this
            // open only.
            Coconuts.Dispose();
            shown = TestMaps.Answering(() => form = TestMaps.Open(path));
            form.Close();
            Assert.Contains("Error finding shared.map!", shown);
            Assert.Empty(Coconuts.Permutations);
            Assert.Equal("Idle...", form.map.lb.Text);
        }

        [Fact]
        public void AFileOfAnotherVersionIsRefusedBeforeAnythingElseIsRead()
        {
            TestMaps.Settings(TestMaps.Save(TestMaps.SinglePlayer(), "external.map"));
            MapBuilder b = TestMaps.SinglePlayer();
            // Overwrites the 32-bit value at file offset 4 with 7, which Intialize rejects with a
            // message ending in "Map Type!".
            b.Int(4, 7);
            Map map = new Map(TestMaps.Save(b, "version.map"));
            try
            {
                // Fresh label and tree are passed because no MapForm exists. MapSize staying 0 and
                // Tags staying empty show that the check runs first.
                Exception e = Assert.Throws<Exception>(() => map.Intialize(new ToolStripStatusLabel(), new TreeView()));
                Assert.EndsWith("Map Type!", e.Message);
                Assert.Equal(0, map.Header.MapSize);
                Assert.Empty(map.Tags);
            }
            finally
            {
                // No form owns this Map, so its stream is closed by hand.
                map.fs.Close();
            }
        }
    }
}
