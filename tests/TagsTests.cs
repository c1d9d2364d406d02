using System.IO;
using System.Linq;
using System.Windows.Forms;
using HaloMap;
using Xunit;

namespace Gravemind.Tests
{
    public class TagsTests
    {
        // Tag 2 "thing" (64 bytes): +0 bitm reference, +8 reflexive of 16-byte parts at +40 (part
        // reference at +0, weight at +8), +16 string id, +20 value. Tag 3 "other": same class, zeros.
        static MapBuilder Small(int magic)
        {
            File.WriteAllText(Path.Combine(Application.StartupPath, "Plugins", "test.Xml"),
                "<plugin class='test'>\n <ident name='Bitmap' offset='0'/>\n <reflexive name='Parts' offset='8' size='16'>\n" +
                "  <ident name='Part' offset='0'/>\n  <int name='Weight' offset='8'/>\n </reflexive>\n" +
                " <stringid name='Name' offset='16'/>\n <int name='Value' offset='20'/>\n</plugin>");
            MapBuilder b = new MapBuilder(0, magic);
            b.Strings.AddRange(new[] { "default", "beep", "sky", "test" });
            b.AddTag("scnr", "scenarios\\test", 700);
            b.AddTag("bitm", "textures\\sky", 200);
            b.AddTag("test", "objects\\thing", 64);
            b.AddTag("test", "objects\\other", 64);
            b.AddTag("ugh!", "sound\\cache", 220);
            b.Layout();
            int m = b.MetaOffset[2];
            b.TagRef(m, 1);
            b.Reflexive(m + 8, 1, m + 40);
            b.StringId(m + 16, 1);
            b.Int(m + 20, 1234);
            b.TagRef(m + 40, 3);
            b.Int(m + 48, 7);
            int u = b.MetaOffset[4];
            b.Reflexive(u + 48, 1, u + 88);
            b.Reflexive(u + 72, 1, u + 140);
            b.Reflexive(u + 80, 1, u + 168);
            foreach (int at in new[] { 88 + 20, 140, 148, 168 + 24 }) b.Reflexive(u + at, 1, u + 212);
            return b;
        }

        static MapForm OpenOn(MapBuilder b, string name, string cls, string path)
        {
            TestMaps.Settings(TestMaps.Save(TestMaps.SinglePlayer(), "external.map"));
            MapForm form = TestMaps.Open(b == null ? Path.Combine(TestMaps.Dir, "build.map") : TestMaps.Save(b, name));
            form.map.SelectedTag = form.map.FindTag(cls, path);
            return form;
        }

        static byte[] Meta(Map map, Tag tag)
        {
            map.br.BaseStream.Position = tag.MetaOffset;
            return map.br.ReadBytes(tag.MetaSize);
        }

        [Fact]
        public void ExtractedMetaInjectedIntoAnotherTagTakesItsChangeAndPointsAtItsOwnPlace()
        {
            MapBuilder b = Small(0x1000);
            string file = Path.Combine(TestMaps.Dir, "thing.meta");
            MapForm form = OpenOn(b, "inject.map", "test", "objects\\thing");
            Map map = form.map;
            byte[] before = Meta(map, map.SelectedTag);
            map.TagHandler.ExtractMeta(map, map.SelectedTag, file);
            string xml = File.ReadAllText(file + ".test");
            Assert.Equal(before, File.ReadAllBytes(file));
            foreach (string s in new[] { "<Class>test</Class>", "<Path>objects\\thing</Path>", "<Size>64</Size>",
                "<Path>textures\\sky</Path>", "<Path>objects\\other</Path>", "<Reference>beep</Reference>", "<Translation>40</Translation>" })
                Assert.Contains(s, xml);

            byte[] meta = File.ReadAllBytes(file);
            meta[20] = 99;
            File.WriteAllBytes(file, meta);
            map.SelectedTag = map.FindTag("test", "objects\\other");
            File.WriteAllText(file + ".big", xml.Replace("<Size>64</Size>", "<Size>65</Size>"));
            Assert.Equal(new[] { "New Meta is to big!" },
                TestMaps.Answering(() => map.TagHandler.InjectMeta(map, map.SelectedTag, file + ".big")));
            Assert.Equal(new byte[64], Meta(map, map.SelectedTag));
            map.TagHandler.InjectMeta(map, map.SelectedTag, file + ".test");
            long length = map.fs.Length;
            map.bw.Flush();
            form.Close();

            form = TestMaps.Open(Path.Combine(TestMaps.Dir, "inject.map"));
            map = form.map;
            Assert.Equal(length, map.fs.Length);
            Tag other = map.FindTag("test", "objects\\other");
            byte[] after = Meta(map, other);
            Assert.Equal(99, after[20]);
            Assert.Equal(other.MetaOffset + 40 + 0x1000, System.BitConverter.ToInt32(after, 12));
            after[20] = before[20];
            System.Array.Copy(before, 12, after, 12, 4);
            Assert.Equal(before, after);
            Assert.Equal(before, Meta(map, map.FindTag("test", "objects\\thing")));
            form.Close();
        }

        [Fact]
        public void BuildingAOneTagListAddsANewTagTheReopenedMapListsAndReads()
        {
            string dir = Path.Combine(TestMaps.Dir, "build");
            Directory.CreateDirectory(dir);
            MapForm form = OpenOn(Small(0x1000), "build.map", "test", "objects\\thing");
            Map map = form.map;
            map.TagHandler.ExtractMeta(map, map.SelectedTag, Path.Combine(dir, "thing"));
            File.WriteAllText(Path.Combine(dir, "one.Tag"), "\\thing.test\r\n");
            File.WriteAllText(Path.Combine(dir, "thing.test"), File.ReadAllText(Path.Combine(dir, "thing.test")).Replace("beep", "fresh"));
            Assert.Empty(TestMaps.Answering(() => map.TagHandler.Build(map, Path.Combine(dir, "one.Tag"))));
            map.bw.Flush();
            form.Close();

            form = OpenOn(null, null, "test", "objects\\thing(1)");
            map = form.map;
            Assert.Equal(6, map.Tags.Count);
            Assert.Equal(new[] { "objects\\other", "objects\\thing", "objects\\thing(1)" },
                TestMaps.Find<TreeView>(form).Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "test").Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());
            Tag tag = map.SelectedTag;
            Assert.Equal(MapBuilder.Ident(4), tag.Identifier);
            Assert.Equal(MapBuilder.Ident(5), map.Tags[5].Identifier);
            Assert.Equal("ugh!", map.Tags[5].Class);
            PluginReader.ReadReferences(map);
            Assert.Equal(new[] { "textures\\sky", "objects\\other" }, tag.Idents.Select(r => r.Tag.Path).ToArray());
            Assert.Equal(tag.MetaOffset + 40, tag.Reflexives[0].Translation);
            Assert.Equal("fresh", tag.ScriptReferences[0].Reference);
            Assert.Equal(5, tag.ScriptReferences[0].Length);
            Assert.Equal(new[] { "default", "beep", "sky", "test", "fresh" }, map.ScriptReferences.Select(r => r.Reference).ToArray());
            byte[] meta = Meta(map, tag);
            Assert.Equal(1234, System.BitConverter.ToInt32(meta, 20));
            Assert.Equal(7, System.BitConverter.ToInt32(meta, 48));
            foreach (int at in new[] { 88 + 20, 140, 148, 168 + 24 })
            {
                Reflexive r = new Reflexive();
                r.Read(map, map.Tags[5].MetaOffset + at, true);
                Assert.Equal(map.Tags[5].MetaOffset + 212, r.Translation);
            }
            form.Close();
        }
    }
}
