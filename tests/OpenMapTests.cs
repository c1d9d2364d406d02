using System.IO;
using System.Linq;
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
            string external = TestMaps.Save(TestMaps.SinglePlayer(), "external.map");
            TestMaps.Settings(external);
            MapBuilder b = TestMaps.SinglePlayer(0x1000);
            string path = TestMaps.Save(b, "sp.map");
            MapForm form = TestMaps.Open(path);
            try
            {
                Map map = form.map;
                TreeView tree = TestMaps.Find<TreeView>(form);
                Assert.StartsWith("test", tree.Nodes[0].Text);
                TreeNode bitm = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "bitm");
                Assert.Equal("textures\\sky", bitm.Nodes[0].Text);
                Assert.Equal(6, tree.Nodes[0].Nodes.Count);
                for (int i = 0; i < b.Classes.Count; i++)
                {
                    Assert.Equal(b.Classes[i], map.Tags[i].Class);
                    Assert.Equal(b.Paths[i], map.Tags[i].Path);
                    Assert.Equal(MapBuilder.Ident(i), map.Tags[i].Identifier);
                    Assert.Equal(b.MetaOffset[i], map.Tags[i].MetaOffset);
                }
                Assert.Equal("Idle...", TestMaps.Find<StatusStrip>(form).Items[0].Text);

                Assert.Equal(new[] { "default", "beep", "sky", "test", "one", "two", "three" },
                    map.ScriptReferences.Select(s => s.Reference).ToArray());
                Assert.Equal(0x1000, map.Index.SecondaryMagic);
                Assert.Equal(2, map.Unicode.Tables[0].UnicodeStringCount);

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
    }
}
