/*
 * Runs the tag handler's extract, inject and build paths on small MapBuilder maps. It uses a test
 * plugin whose fields PluginReader follows: a bitmap reference, a reflexive of parts that
 * reference tags, two string ids and an int. Extraction writes a meta file plus XML naming class,
 * path, size, references, reflexive translations and string ids. A .Tag file lists such files for
 * Build. Build adds each listed tag under its path with "(1)" ahead of the final ugh! tag, and
 * re-points references, string ids, reflexives and raw pointers to the new places. Tests flush
 * map.bw, close and reopen through OpenOn, so assertions read what reached the file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HaloMap;
using Xunit;

namespace Gravemind.Tests
{
    public class TagsTests
    {
        /// <summary>
        /// Sixteen distinct bytes; a reversed copy later shows which bitmap raw was built.
        /// </summary>
        static readonly byte[] Pixels = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };

        /// <summary>
        /// The plugin's offsets match the 64-byte "thing" layout that Small writes.
        /// </summary>
        static void TestPlugin()
        {
            Directory.CreateDirectory(Path.Combine(Application.StartupPath, "Plugins"));
            File.WriteAllText(Path.Combine(Application.StartupPath, "Plugins", "test.Xml"),
                "<plugin class='test'>\n <ident name='Bitmap' offset='0'/>\n <reflexive name='Parts' offset='8' size='16'>\n" +
                "  <ident name='Part' offset='0'/>\n  <int name='Weight' offset='8'/>\n </reflexive>\n" +
                " <stringid name='Name' offset='16'/>\n <int name='Value' offset='20'/>\n <stringid name='Kind' offset='24'/>\n</plugin>");
        }

        // Tag 1 "sky": one bitmap whose 16 pixel bytes lie before the index. Tag 2 "thing" (64
        // bytes): +0 bitm reference, +8 reflexive of 16-byte parts at +40 (part reference at +0,
        // weight at +8), +16 string id, +20 value, +24 string id. Tag 3 "other": same class, zeros.
        static MapBuilder Small(int magic, string other = "test")
        {
            TestPlugin();
            // magic becomes the secondary magic; stored reflexive pointers include it, as the
            // inject test's 0x1000 shows.
            MapBuilder b = new MapBuilder(0, magic);
            b.Strings.AddRange(new[] { "default", "beep", "sky", "test" });
            b.AddTag("scnr", "scenarios\\test", 700);
            b.AddTag("bitm", "textures\\sky", 200);
            b.AddTag("test", "objects\\thing", 64);
            b.AddTag(other, "objects\\other", 64);
            b.AddTag("ugh!", "sound\\cache", 220);
            // Gap leaves 16 bytes before the index, where the pixels go. The bitmap entry points
            // at them: offset at +28, size 16 at +52.
            b.Gap = 16;
            b.Layout();
            b.Bytes(b.IndexOffset - 16, Pixels);
            // The reflexive at +68 points at one entry at +80, which the extracted XML records as
            // translation 80.
            b.Reflexive(b.MetaOffset[1] + 68, 1, b.MetaOffset[1] + 80);
            b.Ascii(b.MetaOffset[1] + 80, "mtib");
            b.Int(b.MetaOffset[1] + 80 + 28, b.IndexOffset - 16);
            b.Int(b.MetaOffset[1] + 80 + 52, 16);
            int m = b.MetaOffset[2];
            // Reference to tag 1 (sky), string ids 1 ("beep") and 0 ("default"), and value 1234.
            // The part at +40 references tag 3 with weight 7; AssertThing checks these.
            b.TagRef(m, 1);
            b.Reflexive(m + 8, 1, m + 40);
            b.StringId(m + 16, 1);
            b.Int(m + 20, 1234);
            b.StringId(m + 24, 0);
            b.TagRef(m + 40, 3);
            b.Int(m + 48, 7);
            // The cache tag's reflexives at +48, +72 and +80 lead to entries at 88, 140 and 168.
            // Four more, inside those entries, all point at +212, so a move of the last tag shows
            // in every one of them.
            int u = b.MetaOffset[4];
            b.Reflexive(u + 48, 1, u + 88);
            b.Reflexive(u + 72, 1, u + 140);
            b.Reflexive(u + 80, 1, u + 168);
            foreach (int at in new[] { 88 + 20, 140, 148, 168 + 24 }) b.Reflexive(u + at, 1, u + 212);
            return b;
        }

        /// <summary>
        /// Each call rewrites external.map and copies the test binaries' plugins beside the
        /// application. A null builder reopens an existing file. The tag given by class and path is
        /// selected, since the handler works on it.
        /// </summary>
        static MapForm OpenOn(MapBuilder b, string name, string cls, string path)
        {
            TestMaps.Settings(TestMaps.Save(TestMaps.SinglePlayer(), "external.map"));
            foreach (string plugin in Directory.GetFiles(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Plugins")))
                File.Copy(plugin, Path.Combine(Application.StartupPath, "Plugins", Path.GetFileName(plugin)), true);
            MapForm form = TestMaps.Open(b == null ? Path.Combine(TestMaps.Dir, name) : TestMaps.Save(b, name));
            form.map.SelectedTag = form.map.FindTag(cls, path);
            return form;
        }

        /// <summary>
        /// Reads a tag's meta straight from the file by offset and size.
        /// </summary>
        static byte[] Meta(Map map, Tag tag)
        {
            map.br.BaseStream.Position = tag.MetaOffset;
            return map.br.ReadBytes(tag.MetaSize);
        }

        /// <summary>
        /// Follows the reflexive at +68 to the first bitmap entry, then that entry's +28 pointer,
        /// and returns 16 raw bytes there.
        /// </summary>
        static byte[] BitmapPixels(Map map, Tag tag)
        {
            Reflexive r = new Reflexive();
            r.Read(map, tag.MetaOffset + 68, true);
            map.br.BaseStream.Position = r.Translation + 28;
            map.br.BaseStream.Position = map.br.ReadInt32();
            return map.br.ReadBytes(16);
        }

        [Fact]
        public void RecursiveExtractWritesTheTagEveryTagItReferencesTheBitmapRawAndTheListOrStopsWithoutTheExternalMaps()
        {
            string dir = Path.Combine(TestMaps.Dir, "recursive");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            MapForm form = OpenOn(Small(0x1000), "recursive.map", "test", "objects\\thing");
            Map map = form.map;
            // The list names referenced tags first and the selected tag last, each as a relative
            // path with its class as extension.
            Assert.Empty(TestMaps.Answering(() => map.TagHandler.RecrusiveExtract(map, dir)));
            Assert.Equal(new[] { "\\textures\\sky.bitm", "\\objects\\other.test", "\\objects\\thing.test" },
                File.ReadAllLines(Path.Combine(dir, "thing.Tag")));
            // Meta goes to a file named after the path without extension; the XML sits beside it
            // with the class extension.
            Assert.Equal(Meta(map, map.FindTag("test", "objects\\other")), File.ReadAllBytes(Path.Combine(dir, "objects", "other")));
            Assert.Contains("<Path>objects\\other</Path>", File.ReadAllText(Path.Combine(dir, "objects", "thing.test")));
            Assert.Contains("<Translation>80</Translation>", File.ReadAllText(Path.Combine(dir, "textures", "sky.bitm")));
            Assert.Equal(Pixels, File.ReadAllBytes(Path.Combine(dir, "textures", "sky.Raw")));

            // With the external lookups missing, both errors are shown and no list is written. The
            // old list is deleted so its absence proves this.
            TestMaps.Settings(Path.Combine(dir, "missing.map"));
            File.Delete(Path.Combine(dir, "thing.Tag"));
            Assert.Equal(new[] { "Error finding shared.map!", "Error finding external map!" },
                TestMaps.Answering(() => map.TagHandler.RecrusiveExtract(map, dir)));
            Assert.False(File.Exists(Path.Combine(dir, "thing.Tag")));
            form.Close();
        }

        [Fact]
        public void ExtractedMetaInjectedIntoAnotherTagTakesItsChangeAndPointsAtItsOwnPlace()
        {
            MapBuilder b = Small(0x1000);
            string file = Path.Combine(TestMaps.Dir, "thing.meta");
            MapForm form = OpenOn(b, "inject.map", "test", "objects\\thing");
            Map map = form.map;
            byte[] before = Meta(map, map.SelectedTag);
            // A 100-byte file exists beforehand. Its matching the 64-byte meta afterwards shows
            // ExtractMeta replaces the file's contents rather than writing over its start.
            File.WriteAllBytes(file, new byte[100]);
            map.TagHandler.ExtractMeta(map, map.SelectedTag, file);
            string xml = File.ReadAllText(file + ".test");
            Assert.Equal(before, File.ReadAllBytes(file));
            foreach (string s in new[] { "<Class>test</Class>", "<Path>objects\\thing</Path>", "<Size>64</Size>",
                "<Path>textures\\sky</Path>", "<Path>objects\\other</Path>", "<Reference>beep</Reference>", "<Translation>40</Translation>" })
                Assert.Contains(s, xml);

            byte[] meta = File.ReadAllBytes(file);
            // Byte 20 is the Value int.
            meta[20] = 99;
            File.WriteAllBytes(file, meta);
            map.SelectedTag = map.FindTag("test", "objects\\other");
            // XML claiming 65 bytes is refused for a 64-byte tag, and the target's zeros are kept.
            File.WriteAllText(file + ".big", xml.Replace("<Size>64</Size>", "<Size>65</Size>"));
            Assert.Equal(new[] { "New Meta is to big!" },
                TestMaps.Answering(() => map.TagHandler.InjectMeta(map, map.SelectedTag, file + ".big")));
            Assert.Equal(new byte[64], Meta(map, map.SelectedTag));
            map.TagHandler.InjectMeta(map, map.SelectedTag, file + ".test");
            // Injecting must not change the file length.
            long length = map.fs.Length;
            map.bw.Flush();
            form.Close();

            form = TestMaps.Open(Path.Combine(TestMaps.Dir, "inject.map"));
            map = form.map;
            Assert.Equal(length, map.fs.Length);
            Tag other = map.FindTag("test", "objects\\other");
            byte[] after = Meta(map, other);
            Assert.Equal(99, after[20]);
            // The reflexive's stored pointer at +12 is rebased to the new tag: its own offset + 40
            // + 0x1000. Every other byte matches the source, and the source tag is untouched.
            Assert.Equal(other.MetaOffset + 40 + 0x1000, System.BitConverter.ToInt32(after, 12));
            after[20] = before[20];
            System.Array.Copy(before, 12, after, 12, 4);
            Assert.Equal(before, after);
            Assert.Equal(before, Meta(map, map.FindTag("test", "objects\\thing")));
            form.Close();
        }

        // The last tag's reflexives (+48, +72, +80 and those in their entries) point past the tags
        // built in front of it.
        static void AssertLastTagMoved(Map map)
        {
            Tag last = map.Tags[map.Tags.Count - 1];
            Assert.Equal("ugh!", last.Class);
            // Each reflexive's target must still be the last tag's own +212 after the insertion
            // moved that tag.
            foreach (int at in new[] { 88 + 20, 140, 148, 168 + 24 })
            {
                Reflexive r = new Reflexive();
                r.Read(map, last.MetaOffset + at, true);
                Assert.Equal(last.MetaOffset + 212, r.Translation);
            }
        }

        /// <summary>
        /// Reads the tag's references through the plugin. String ids are compared as reference plus
        /// length, so "fresh" gives "fresh5".
        /// </summary>
        static void AssertThing(Map map, Tag tag, string[] refs, string[] sids)
        {
            map.SelectedTag = tag;
            PluginReader.ReadReferences(map);
            Assert.Equal(refs, tag.Idents.Select(r => r.Tag.Path).ToArray());
            Assert.Equal(tag.MetaOffset + 40, tag.Reflexives[0].Translation);
            Assert.Equal(sids, tag.ScriptReferences.Select(r => r.Reference + r.Length).ToArray());
            byte[] meta = Meta(map, tag);
            Assert.Equal(1234, System.BitConverter.ToInt32(meta, 20));
            Assert.Equal(7, System.BitConverter.ToInt32(meta, 48));
        }

        [Fact]
        public void BuildingATagListAddsNewTagsPointingAtEachOtherThatTheReopenedMapListsAndReads()
        {
            string dir = Path.Combine(TestMaps.Dir, "build");
            Directory.CreateDirectory(dir);
            MapForm form = OpenOn(Small(0x1000), "build.map", "test", "objects\\thing");
            Map map = form.map;
            map.TagHandler.ExtractMeta(map, map.SelectedTag, Path.Combine(dir, "thing"));
            // The list names only thing.test. Renaming its string ids makes Build add "fresh" and
            // "more" to the string table.
            File.WriteAllText(Path.Combine(dir, "one.Tag"), "\\thing.test\r\n");
            File.WriteAllText(Path.Combine(dir, "thing.test"), File.ReadAllText(Path.Combine(dir, "thing.test")).Replace("beep", "fresh").Replace("default", "more"));
            Assert.Empty(TestMaps.Answering(() => map.TagHandler.Build(map, Path.Combine(dir, "one.Tag"))));
            map.bw.Flush();
            form.Close();

            // The built copy is named objects\thing(1).
            form = OpenOn(null, "build.map", "test", "objects\\thing(1)");
            map = form.map;
            Assert.Equal(new[] { "objects\\other", "objects\\thing", "objects\\thing(1)" },
                TestMaps.Find<TreeView>(form).Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "test").Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());
            // Identifiers stay consecutive, 0 to 5, across the six tags.
            Assert.Equal(Enumerable.Range(0, 6).Select(MapBuilder.Ident), map.Tags.Select(t => t.Identifier));
            // Tag 4 is the new copy, placed ahead of ugh!. It still refers to the old sky and
            // other because only thing was listed.
            AssertThing(map, map.Tags[4], new[] { "textures\\sky", "objects\\other" }, new[] { "fresh5", "more4" });
            Assert.Equal(new[] { "default", "beep", "sky", "test", "fresh", "more" }, map.ScriptReferences.Select(r => r.Reference).ToArray());
            AssertLastTagMoved(map);

            // The recursive list (a bitmap with its raw and a new string id, and two tags referring
            // to it and to each other) built into another map.
            map.SelectedTag = map.FindTag("test", "objects\\thing");
            // Re-extracts from the built map into the same folder, overwriting thing.test and
            // writing the whole recursive list.
            Assert.Empty(TestMaps.Answering(() => map.TagHandler.RecrusiveExtract(map, dir)));
            form.Close();
            // The edits give the built copies telltales: reversed pixels, an extra string id "new"
            // at offset 0 of the bitmap, and renamed ids in thing.
            File.WriteAllBytes(Path.Combine(dir, "textures", "sky.Raw"), Pixels.Reverse().ToArray());
            File.WriteAllText(Path.Combine(dir, "textures", "sky.bitm"), File.ReadAllText(Path.Combine(dir, "textures", "sky.bitm")).Replace("<ScriptCount>0", "<ScriptCount>1")
                .Replace("</Tag>", "<ScriptReference><Offset>0</Offset><Index>0</Index><Reference>new</Reference></ScriptReference></Tag>"));
            File.WriteAllText(Path.Combine(dir, "objects", "thing.test"), File.ReadAllText(Path.Combine(dir, "objects", "thing.test")).Replace("beep", "again").Replace("default", "last"));
            form = OpenOn(Small(0x1000), "build2.map", "test", "objects\\thing");
            map = form.map;
            Assert.Empty(TestMaps.Answering(() => map.TagHandler.Build(map, Path.Combine(dir, "thing.Tag"))));
            map.bw.Flush();
            form.Close();

            form = OpenOn(null, "build2.map", "test", "objects\\thing");
            map = form.map;
            // The three new tags sit in list order between the old tags and sound\cache.
            Assert.Equal(new[] { "scenarios\\test", "textures\\sky", "objects\\thing", "objects\\other", "textures\\sky(1)",
                "objects\\other(1)", "objects\\thing(1)", "sound\\cache" }, map.Tags.Select(t => t.Path).ToArray());
            Assert.Equal(Enumerable.Range(0, 8).Select(MapBuilder.Ident), map.Tags.Select(t => t.Identifier));
            map.br.BaseStream.Position = map.Header.FileTableIndexOffset;
            // Each file-table index entry must be the tag's path offset relative to the start of
            // the file table.
            Assert.Equal(map.Tags.Select(t => t.FileTableOffset - map.Header.FileTableOffset), map.Tags.Select(t => map.br.ReadInt32()).ToArray());
            // The new thing refers to the new copies, while the old thing keeps its references and
            // string ids.
            AssertThing(map, map.Tags[6], new[] { "textures\\sky(1)", "objects\\other(1)" }, new[] { "again5", "last4" });
            AssertThing(map, map.Tags[2], new[] { "textures\\sky", "objects\\other" }, new[] { "beep4", "default7" });
            // "new" is added before "again" and "last" because the bitmap comes first in the list.
            Assert.Equal(new[] { "default", "beep", "sky", "test", "new", "again", "last" }, map.ScriptReferences.Select(r => r.Reference).ToArray());
            // The added ScriptReference is written into the first four bytes of the new bitmap's
            // meta.
            Assert.Equal(new byte[] { 4, 0, 0, 3 }, Meta(map, map.Tags[4]).Take(4));
            Assert.Equal(Pixels.Reverse(), BitmapPixels(map, map.Tags[4]));
            Assert.Equal(Pixels, BitmapPixels(map, map.Tags[1]));
            AssertLastTagMoved(map);
            form.Close();
        }

        [Fact]
        public void RecursiveExtractListsTheFileItWroteForAClassWithReplacedCharactersAndBuildPointsAtTheBuiltTag()
        {
            string dir = Path.Combine(TestMaps.Dir, "fx");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            // The other tag's class is "<fx>". A copy of the test plugin named _fx_.Xml is
            // provided for it.
            MapForm form = OpenOn(Small(0x1000, "<fx>"), "fx.map", "test", "objects\\thing");
            File.Copy(Path.Combine(Application.StartupPath, "Plugins", "test.Xml"), Path.Combine(Application.StartupPath, "Plugins", "_fx_.Xml"), true);
            Assert.Empty(TestMaps.Answering(() => form.map.TagHandler.RecrusiveExtract(form.map, dir)));
            form.Close();
            // Each line of the list, prefixed with dir, must name a file that really exists.
            Assert.All(File.ReadAllLines(Path.Combine(dir, "thing.Tag")), line => Assert.True(File.Exists(dir + line), line));
            form = OpenOn(Small(0x1000, "<fx>"), "fx.map", "test", "objects\\thing");
            Assert.Empty(TestMaps.Answering(() => form.map.TagHandler.Build(form.map, Path.Combine(dir, "thing.Tag"))));
            form.map.bw.Flush();
            form.Close();
            form = OpenOn(null, "fx.map", "test", "objects\\thing");
            AssertThing(form.map, form.map.FindTag("test", "objects\\thing(1)"), new[] { "textures\\sky(1)", "objects\\other(1)" }, new[] { "beep4", "default7" });
            form.Close();
        }

        // Clicks No on each Yes/No box Action opens.
        static void AnsweringNo(System.Action action)
        {
            // The timer ticks on the UI thread while a modal box pumps messages. Each tick clicks
            // every button reading "No", ignoring the mnemonic "&".
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    foreach (Button no in f.Controls.OfType<Button>().Where(c => c.Text.Replace("&", "") == "No").ToList()) no.PerformClick();
            };
            timer.Start();
            try { action(); }
            finally { timer.Dispose(); }
        }

        // A new bsp then its lightmap (each list entry's own file is what Build reads as its raw),
        // built into a map whose bsp detail raw and then lightmap cluster raw follow the header.
        [Fact]
        public void BuildingANewBspAndItsLightmapInsertsTheirRawAtTheLightmapsAndKeepsTheRawAround()
        {
            string dir = Path.Combine(TestMaps.Dir, "bspbuild");
            Directory.CreateDirectory(dir);
            // Each class gets 776 zero bytes of meta and an XML with path scenarios\new and no
            // references.
            foreach (string c in new[] { "sbsp", "ltmp" })
            {
                File.WriteAllBytes(Path.Combine(dir, c), new byte[776]);
                File.WriteAllText(Path.Combine(dir, c + "." + c), "<Tag><Class>" + c + "</Class><Path>scenarios\\new</Path><Ident>0</Ident><Size>776</Size>" +
                    "<IdentCount>0</IdentCount><ReflexiveCount>0</ReflexiveCount><ScriptCount>0</ScriptCount></Tag>");
            }
            File.WriteAllText(Path.Combine(dir, "new.Tag"), "\\sbsp.sbsp\r\n\\ltmp.ltmp\r\n");
            MapBuilder b = new MapBuilder(0, 0x1000);
            b.Strings.Add("default");
            b.Unicode.Add("Hello");
            foreach (string[] t in new[] { new[] { "scnr", "scenarios\\test", "700" }, new[] { "sbsp", "scenarios\\test_bsp", "776" },
                new[] { "ltmp", "scenarios\\test_lightmap", "324" }, new[] { "ugh!", "sound\\cache", "88" } })
                b.AddTag(t[0], t[1], int.Parse(t[2]));
            // Front places raw after the header in call order and returns its offset: detail raw
            // first, then cluster raw.
            int detail = b.Front(Data(8, 1)), cluster = b.Front(Data(4, 9));
            b.Layout();
            int[] m = b.MetaOffset;
            // Bsp detail entry via the reflexive at +156: values 3 and 1 at +600 and +604, raw
            // offset at +640, size 8 at +644.
            b.Reflexive(m[1] + 156, 1, m[1] + 600); b.Int(m[1] + 600, 3); b.Int(m[1] + 604, 1); b.Int(m[1] + 640, detail); b.Int(m[1] + 644, 8);
            // Lightmap group at +136 via +128 and cluster at +240 via +168; the cluster's raw
            // offset is at +280 and its size at +284.
            b.Reflexive(m[2] + 128, 1, m[2] + 136); b.Reflexive(m[2] + 168, 1, m[2] + 240); b.Int(m[2] + 280, cluster); b.Int(m[2] + 284, 4);
            MapForm form = OpenOn(b, "bspbuild.map", "sbsp", "scenarios\\test_bsp");
            // Build's questions are answered No.
            AnsweringNo(() => form.map.TagHandler.Build(form.map, Path.Combine(dir, "new.Tag")));
            form.map.bw.Flush();
            form.Close();
            form = OpenOn(null, "bspbuild.map", "sbsp", "scenarios\\test_bsp");
            Map map = form.map;
            // Both new tags get the same path, scenarios\new(1), ahead of sound\cache.
            Assert.Equal(new[] { "scenarios\\test", "scenarios\\test_bsp", "scenarios\\test_lightmap", "scenarios\\new(1)", "scenarios\\new(1)", "sound\\cache" }, map.Tags.Select(t => t.Path));
            // The existing detail raw is still at its recorded place, unchanged.
            map.br.BaseStream.Position = map.Bsps[0].DetailObjects[0].RawOffset;
            Assert.Equal(Data(8, 1), map.br.ReadBytes(8));
            byte[] bsp = File.ReadAllBytes(Path.Combine(dir, "sbsp.sbsp")), lightmap = File.ReadAllBytes(Path.Combine(dir, "ltmp.ltmp"));
            // The new bsp's raw is the whole sbsp.sbsp file, inserted at the old cluster offset.
            map.br.BaseStream.Position = cluster;
            Assert.Equal(bsp, map.br.ReadBytes(bsp.Length));
            map.br.BaseStream.Position = map.Lightmaps[0].Groups[0].Clustors[0].RawOffset;
            // The cluster raw moved past the bsp's raw, and the lightmap's raw, the ltmp.ltmp
            // file, follows it directly.
            Assert.Equal(Data(4, 9).Concat(lightmap), map.br.ReadBytes(4 + lightmap.Length));
            form.Close();
        }

        static byte[] Data(int n, int seed) { return Enumerable.Range(0, n).Select(i => (byte)(seed + i)).ToArray(); }

        // Raw after the header: the sound's chunk and the cache's raw chunk, then the model raw table
        // (model sections and block, decorator, two weather blocks, particle). "thing" refers to the
        // sound and the model, "scene" to the decorator, the weather and the particle; every raw is
        // internal and the cache tag's blocks lie in the order of their reflexives.
        static MapBuilder RawSource()
        {
            TestPlugin();
            MapBuilder b = new MapBuilder(0, 0x1000);
            b.Strings.AddRange(new[] { "default", "beep", "sky", "test" });
            b.Unicode.AddRange(new[] { "Hello", "World" });
            foreach (string[] t in new[] { new[] { "scnr", "scenarios\\test", "700" }, new[] { "test", "objects\\thing", "64" }, new[] { "snd!", "sound\\beep", "16" },
                new[] { "mode", "objects\\box", "344" }, new[] { "test", "objects\\scene", "72" }, new[] { "DECR", "decals\\leaf", "64" },
                new[] { "weat", "weather\\rain", "288" }, new[] { "PRTM", "effects\\spark", "168" }, new[] { "ugh!", "sound\\cache", "180" } })
                b.AddTag(t[0], t[1], int.Parse(t[2]));
            // The sound chunk starts at 2048, as the Sound Chunks messages show, so 2048 + 11 is
            // just past its 6 bytes and the cache's 5.
            int sound = b.Front(Data(6, 0x30)), cache = b.Front(Data(5, 0x40));
            b.TableStart = 2048 + 11;
            // Table sizes in order: model sections 10, model block 7, decorator 4, weather 3 and
            // 5, particle 8.
            int[] table = { b.Front(Data(10, 0x50)), b.Front(Data(7, 0x60)), b.Front(Data(4, 0x70)), b.Front(Data(3, 0x80)), b.Front(Data(5, 0x90)), b.Front(Data(8, 0xA0)) };
            b.Layout();
            int[] m = b.MetaOffset;
            // thing refers to the sound and, through its part, to the model. The model's
            // reflexives at +20, +36 and +116 lead to the entries holding its raw.
            b.TagRef(m[1], 2); b.Reflexive(m[1] + 8, 1, m[1] + 40); b.TagRef(m[1] + 40, 3);
            b.Reflexive(m[3] + 20, 1, m[3] + 124); b.Reflexive(m[3] + 36, 1, m[3] + 164); b.Reflexive(m[3] + 116, 1, m[3] + 256);
            b.Int(m[3] + 164 + 56, table[0]); b.Int(m[3] + 164 + 60, 10); b.Int(m[3] + 256 + 52, table[1]); b.Int(m[3] + 256 + 56, 7);
            // scene refers to the decorator, and its two parts refer to the weather and the
            // particle.
            b.TagRef(m[4], 5); b.Reflexive(m[4] + 8, 2, m[4] + 40); b.TagRef(m[4] + 40, 6); b.TagRef(m[4] + 56, 7);
            b.Int(m[5] + 56, table[2]); b.Int(m[5] + 60, 4);
            b.Reflexive(m[6], 2, m[6] + 8);
            b.Int(m[6] + 8 + 64, table[3]); b.Int(m[6] + 8 + 68, 3); b.Int(m[6] + 148 + 64, table[4]); b.Int(m[6] + 148 + 68, 5);
            b.Int(m[7] + 160, table[5]); b.Int(m[7] + 164, 8);
            int u = m[8];
            int[] at = { 0x58, 0x58, 0x58, 0x5C, 0x5C, 0x68, 0x78, 0x78, 0x78, 0x88, 0x88 }, count = { 0, 0, 1, 0, 1, 1, 0, 0, 1, 0, 1 };
            // Eleven cache reflexives, 8 bytes apart from u. i = 2, for example, puts one entry at
            // u + 0x58; the zero-count ones still point at their entry offsets.
            for (int i = 0; i < 11; i++) b.Reflexive(u + 8 * i, count[i], u + at[i]);
            b.StringId(u + 0x58, 1);
            b.Short(u + 0x5C + 10, 1); b.Short(u + 0x68 + 14, 1);
            // Chunk offset and size of the sound, then of the cache's own raw entry, which also
            // has an empty reflexive.
            b.Int(u + 0x78, sound); b.Int(u + 0x7C, 6);
            b.Int(u + 0x88 + 8, cache); b.Int(u + 0x88 + 12, 5); b.Reflexive(u + 0x88 + 24, 0, u + 0xB4);
            return b;
        }

        // Extract Raw of each tag (by class and path) into a folder of its own; the files by name.
        static Dictionary<string, byte[]> Raw(Map map, string dir, params string[] tags)
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // Pairs run class then path. Rawxml files are left out, and keys are paths relative to
            // dir.
            for (int i = 0; i < tags.Length; i += 2) map.TagHandler.SaveRaw(map, map.FindTag(tags[i], tags[i + 1]), dir);
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith("xml")).ToDictionary(f => f.Substring(dir.Length), File.ReadAllBytes);
        }

        // Extracts the list of the tag at path from the source map, builds it into a fresh copy and
        // reopens that copy; the source's raw files and the built copy's are compared.
        static MapForm BuildList(string name, string path, string[] classes, string[] paths)
        {
            string dir = Path.Combine(TestMaps.Dir, name);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            MapForm form = OpenOn(RawSource(), name + "-source.map", "test", path);
            Assert.Empty(TestMaps.Answering(() => form.map.TagHandler.RecrusiveExtract(form.map, dir)));
            // old adds the cache tag to the listed tags; its raw must survive the build.
            string[] pairs = classes.SelectMany((c, i) => new[] { c, paths[i] }).ToArray(), old = pairs.Concat(new[] { "ugh!", "sound\\cache" }).ToArray();
            Dictionary<string, byte[]> source = Raw(form.map, dir + "-raw", old);
            form.Close();
            form = OpenOn(RawSource(), name + ".map", "test", path);
            // path.Substring(8) drops "objects\", so "objects\thing" reads the list thing.Tag.
            Assert.Empty(TestMaps.Answering(() => form.map.TagHandler.Build(form.map, Path.Combine(dir, path.Substring(8) + ".Tag"))));
            form.map.bw.Flush();
            form.Close();
            form = OpenOn(null, name + ".map", "test", path);
            Map map = form.map;
            TreeNode[] classNodes = TestMaps.Find<TreeView>(form).Nodes[0].Nodes.Cast<TreeNode>().ToArray();
            for (int i = 0; i < classes.Length; i++)
                Assert.Contains(paths[i] + "(1)", classNodes.Single(n => n.Text == classes[i]).Nodes.Cast<TreeNode>().Select(n => n.Text));
            // Building must leave every existing tag's raw unchanged.
            Assert.Equal(source, Raw(map, dir + "-old", old));
            // Each new tag's raw equals the source's, with "(1)" before the extension. Cache files
            // are excluded because the cache tag is not copied.
            Assert.Equal(source.Where(f => !f.Key.Contains("cache")).ToDictionary(f => f.Key.Replace(".", "(1)."), f => f.Value), Raw(map, dir + "-new", pairs.Select((p, i) => i % 2 == 0 ? p : p + "(1)").ToArray()));
            // The Unicode and string tables stay as they were.
            Assert.Equal(new[] { "Hello", "World" }, map.Unicode.Tables[0].UnicodeStrings.Select(s => s.Unicode).ToArray());
            Assert.Equal(new[] { "default", "beep", "sky", "test" }, map.ScriptReferences.Select(r => r.Reference).ToArray());
            Tag thing = map.FindTag("test", path + "(1)");
            map.SelectedTag = thing;
            PluginReader.ReadReferences(map);
            Assert.Equal(paths.Select(p => p + "(1)"), thing.Idents.Select(r => r.Tag.Path));
            return form;
        }

        [Fact]
        public void BuildingASoundAndAModelInsertsTheirRawAndTheSoundsCacheEntries()
        {
            MapForm form = BuildList("soundbuild", "objects\\thing", new[] { "snd!", "mode" }, new[] { "sound\\beep", "objects\\box" });
            Map map = form.map;
            map.SelectedTag = map.FindTag("snd!", "sound\\beep(1)");
            // The new sound has one internal chunk of 6 bytes holding the source sound's data, and
            // a second permutation exists.
            string[] shown = TestMaps.Answering(() => TestMaps.Click(form, "Raw", "Sound Chunks")).Single().Split(' ');
            Assert.Equal(new[] { "Internal", "6" }, new[] { shown[0], shown[2] });
            Assert.Equal(Data(6, 0x30), SoundRaw.Sounds.Single().Raw);
            Assert.Equal(2, Coconuts.Permutations.Count);
            map.SelectedTag = map.FindTag("snd!", "sound\\beep");
            // The original chunk still sits at 2048, since nothing was inserted before it.
            Assert.Equal(new[] { "Internal 2048 6" }, TestMaps.Answering(() => TestMaps.Click(form, "Raw", "Sound Chunks")));
            form.Close();
        }

        [Fact]
        public void BuildingADecoratorWeatherAndParticleInsertsTheirRawAndMovesOnlyTheRawAfterIt()
        {
            MapForm form = BuildList("effectbuild", "objects\\scene", new[] { "DECR", "weat", "PRTM" }, new[] { "decals\\leaf", "weather\\rain", "effects\\spark" });
            form.map.SelectedTag = form.map.FindTag("snd!", "sound\\beep");
            // Building the effects left the sound chunk at 2048, ahead of the raw table.
            Assert.Equal(new[] { "Internal 2048 6" }, TestMaps.Answering(() => TestMaps.Click(form, "Raw", "Sound Chunks")));
            form.Close();
        }
    }
}
