/*
 * Builds a map whose tags point at raw chunks, some stored in the map itself and some in an
 * external map. It checks three users of them: SaveRaw's output files with their Rawxml
 * descriptions, the Sound Chunks view, and SoundRaw.Shift. R records the offset of each internal
 * chunk in the static list In, in write order. External returns the offsets of the external
 * chunks, and the assertions index both lists. Pointers to external data OR a high-bit mask onto
 * the external offset, and the Rawxml shows that value with the location Shared,
 * SingleplayerShared or Mainmenu. Open runs Build, which clears In, so each test calls it first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HaloMap;
using Xunit;
using System.Xml.Linq;

namespace Gravemind.Tests
{
    public class RawTests
    {
        /// <summary>
        /// Order of entries: [0] bitmap, [1] model section, [2] decorator, [3] weather, [4]
        /// animation, [5] and [6] the two internal sound chunks, [7] the internal cache chunk.
        /// </summary>
        static List<int> In = new List<int>();

        /// <summary>
        /// n bytes counting up from seed, wrapping past 255; Data(3, 70) is 70, 71, 72. Distinct
        /// seeds make each chunk recognisable in the extracted files.
        /// </summary>
        static byte[] Data(int n, int seed) { return Enumerable.Range(0, n).Select(i => (byte)(seed + i)).ToArray(); }

        // The external map (all three settings point at it): 8 KB of padding, then raw e[0..7].
        static int[] External(out string path)
        {
            MapBuilder x = TestMaps.SinglePlayer();
            x.Raw(new byte[8192]);
            // e[i] is where 5 + i bytes starting at 0x80 + 16 * i were written. For example e[3]
            // holds 8 bytes from 0xB0, exactly what effects/spark extracts.
            int[] e = Enumerable.Range(0, 8).Select(i => x.Raw(Data(5 + i, 0x80 + 16 * i))).ToArray();
            path = TestMaps.Save(x, "rawext.map");
            return e;
        }

        // Every raw class with chunks in this map (offsets kept in In) and in the external map.
        static MapBuilder Build(int[] e, int magic)
        {
            // Cleared so In holds only this build's offsets, matching the indices the tests use.
            In.Clear();
            MapBuilder b = new MapBuilder(0, magic);
            b.Strings.AddRange(new[] { "default", "beep", "sky", "test", "one", "two", "three", "four", "five", "six" });
            // Meta sizes are the regions written below. bitm is 200 plus two 116-byte entries at
            // 200 and 316. mode is 124 plus two 92-byte sections plus one 88-byte block. weat is 8
            // plus two 140-byte entries. jmad is 180 plus two 20-byte entries.
            b.AddTag("scnr", "scenarios\\test", 700);
            b.AddTag("bitm", "textures\\sky", 200 + 232);
            b.AddTag("mode", "objects\\box", 124 + 184 + 88);
            b.AddTag("DECR", "decals\\leaf", 64);
            b.AddTag("PRTM", "effects\\spark", 168);
            b.AddTag("weat", "weather\\rain", 8 + 280);
            b.AddTag("jmad", "objects\\walk", 180 + 40);
            b.AddTag("snd!", "sound\\beep", 16);
            b.AddTag("snd!", "sound\\boop", 16);
            b.AddTag("ugh!", "sound\\cache", 312);
            // Layout fixes MetaOffset, and every write below is relative to it, so it must come
            // first.
            b.Layout();
            int[] m = b.MetaOffset;
            // S, P and M are the masks the Rawxml reports as Shared, SingleplayerShared and
            // Mainmenu.
            int S = unchecked((int)0x80000000), P = unchecked((int)0xC0000000), M = 0x40000000;
            // bitm: internal 7 bytes, shared 5 bytes
            b.Reflexive(m[1] + 68, 2, m[1] + 200);
            // Each bitmap entry has "mtib" at +0, its raw offset at +28 and its size at +52. The
            // Rawxml reports "mtib" as the entry's class.
            b.Ascii(m[1] + 200, "mtib"); b.Int(m[1] + 200 + 28, R(b, Data(7, 1))); b.Int(m[1] + 200 + 52, 7);
            b.Ascii(m[1] + 316, "mtib"); b.Short(m[1] + 316 + 14, 8); b.Int(m[1] + 316 + 28, S | e[0]); b.Int(m[1] + 316 + 52, 5);
            // mode: sections internal 6 + sp shared 6 (e1); second block main menu 7 (e2)
            b.Reflexive(m[2] + 36, 2, m[2] + 124);
            // Model sections keep the offset at +56 and the size at +60. The block reached from
            // +116 keeps them at +52 and +56.
            b.Int(m[2] + 124 + 56, R(b, Data(6, 20))); b.Int(m[2] + 124 + 60, 6);
            b.Int(m[2] + 216 + 56, P | e[1]); b.Int(m[2] + 216 + 60, 6);
            b.Reflexive(m[2] + 116, 1, m[2] + 308);
            b.Int(m[2] + 308 + 52, M | e[2]); b.Int(m[2] + 308 + 56, 7);
            // DECR internal 4
            b.Int(m[3] + 56, R(b, Data(4, 40))); b.Int(m[3] + 60, 4);
            // PRTM shared 8 (e3)
            b.Int(m[4] + 160, S | e[3]); b.Int(m[4] + 164, 8);
            // weat: internal 3, shared 9 (e4)
            b.Reflexive(m[5], 2, m[5] + 8);
            b.Int(m[5] + 8 + 64, R(b, Data(3, 50))); b.Int(m[5] + 8 + 68, 3);
            b.Int(m[5] + 148 + 64, S | e[4]); b.Int(m[5] + 148 + 68, 9);
            // jmad: internal 2, shared 10 (e5)
            b.Reflexive(m[6] + 172, 2, m[6] + 180);
            b.Int(m[6] + 180 + 4, R(b, Data(2, 60))); b.Int(m[6] + 180 + 8, 2);
            b.Int(m[6] + 200 + 4, S | e[5]); b.Int(m[6] + 200 + 8, 10);
            // sounds
            b.Short(m[8] + 8, 1);
            int t = m[9];
            // The sound entries give (first, count) pairs (0,2) and (2,1) into three permutation
            // entries. Those give chunk pairs (0,1), (1,2) and (3,1). So sound 0 reaches chunks 0
            // to 2 and sound 1 reaches chunk 3 only, as the sound test expects.
            b.Reflexive(t + 0x20, 2, t + 0x58);
            b.Short(t + 0x58 + 8, 0); b.Short(t + 0x58 + 10, 2);
            b.Short(t + 0x64 + 8, 2); b.Short(t + 0x64 + 10, 1);
            b.Reflexive(t + 0x28, 3, t + 0x70);
            b.Short(t + 0x70 + 12, 0); b.Short(t + 0x70 + 14, 1);
            b.Short(t + 0x80 + 12, 1); b.Short(t + 0x80 + 14, 2);
            b.Short(t + 0x90 + 12, 3); b.Short(t + 0x90 + 14, 1);
            // Four 16-byte chunk entries, each with an offset then a size. Two are internal; the
            // other two point at e[6] and e[7] under masks.
            b.Reflexive(t + 0x40, 4, t + 0xA0);
            b.Int(t + 0xA0, R(b, Data(3, 70))); b.Int(t + 0xA4, 3);
            b.Int(t + 0xB0, S | e[6]); b.Int(t + 0xB4, 11);
            b.Int(t + 0xC0, R(b, Data(4, 90))); b.Int(t + 0xC4, 4);
            b.Int(t + 0xD0, P | e[7]); b.Int(t + 0xD4, 12);
            // coconut raw chunks: internal 5, shared 5 (e0)
            b.Reflexive(t + 0x50, 2, t + 0xE0);
            b.Int(t + 0xE0 + 8, R(b, Data(5, 100))); b.Int(t + 0xE0 + 12, 5);
            b.Int(t + 0x10C + 8, S | e[0]); b.Int(t + 0x10C + 12, 5);
            return b;
        }

        /// <summary>
        /// Writes internal raw and records where it landed, so the assertions can name the offset.
        /// </summary>
        static int R(MapBuilder b, byte[] d) { int at = b.Raw(d); In.Add(at); return at; }

        /// <summary>
        /// The external map is built and set first, because opening the main map looks it up.
        /// </summary>
        static MapForm Open(out int[] e)
        {
            string ext;
            e = External(out ext);
            TestMaps.Settings(ext);
            return TestMaps.Open(TestMaps.Save(Build(e, 0x1000), "raw.map"));
        }

        static byte[] Cat(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }

        // The Rawxml's counts, offsets, sizes, locations (and a bitmap's class), in document order.
        static string Xml(string file)
        {
            // Flattens the Rawxml into the values of these elements in document order, joined by
            // spaces, so the result can be matched against one string.
            string[] names = { "RawChunks", "Offset", "LOD1", "Size", "Size1", "Location", "Class" };
            return string.Join(" ", XDocument.Load(file).Descendants().Where(x => names.Contains(x.Name.LocalName)).Select(x => x.Value));
        }

        [Fact]
        public void ExtractRawWritesEveryClassFromThisMapAndTheExternalMaps()
        {
            int[] e;
            MapForm form = Open(out e);
            try
            {
                Map map = form.map;
                string dir = Path.Combine(TestMaps.Dir, "raw");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
                // Every tag is saved twice. The exact file contents asserted below therefore also
                // require that a second save replaces the files rather than adding to them.
                for (int k = 0; k < 2; k++)
                    foreach (Tag tag in map.Tags)
                    {
                        map.SelectedTag = tag;
                        map.TagHandler.SaveRaw(map, map.SelectedTag, dir);
                    }
                // Files are keyed by the tag path with forward slashes plus the extension SaveRaw
                // writes.
                Func<string, string, byte[]> raw = (f, x) => File.ReadAllBytes(Path.Combine(dir, f + x));
                int S = unchecked((int)0x80000000), P = unchecked((int)0xC0000000);
                // The internal chunk comes first, then the shared one. Data(5, 0x80) is the
                // content stored at e[0].
                Assert.Equal(Cat(Data(7, 1), Data(5, 0x80)), raw("textures/sky", ".Raw"));
                // Entry count, then for each bitmap its meta offset (200 or 316), class, stored
                // pointer, size and location.
                Assert.Equal("2 200 mtib " + In[0] + " 7 Internal 316 mtib " + (S | e[0]) + " 5 Shared", Xml(Path.Combine(dir, "textures/sky.Rawxml")));
                // Model sections go to .Model1 and the main-menu block to .Model2.
                Assert.Equal(Cat(Data(6, 20), Data(6, 0x90)), raw("objects/box", ".Model1"));
                Assert.Equal(Data(7, 0xA0), raw("objects/box", ".Model2"));
                Assert.Equal("2 " + In[1] + " 6 Internal " + (P | e[1]) + " 6 SingleplayerShared 1 " + (0x40000000 | e[2]) + " 7 Mainmenu", Xml(Path.Combine(dir, "objects/box.Rawxml")));
                Assert.Equal(Data(4, 40), raw("decals/leaf", ".Raw"));
                Assert.Equal(In[2] + " 4 Internal", Xml(Path.Combine(dir, "decals/leaf.Rawxml")));
                Assert.Equal(Data(8, 0xB0), raw("effects/spark", ".Raw"));
                Assert.Equal((S | e[3]) + " 8 Shared", Xml(Path.Combine(dir, "effects/spark.Rawxml")));
                Assert.Equal(Cat(Data(3, 50), Data(9, 0xC0)), raw("weather/rain", ".Raw"));
                Assert.Equal("2 " + In[3] + " 3 Internal " + (S | e[4]) + " 9 Shared", Xml(Path.Combine(dir, "weather/rain.Rawxml")));
                Assert.Equal(Cat(Data(2, 60), Data(10, 0xD0)), raw("objects/walk", ".Raw"));
                Assert.Equal("2 " + In[4] + " 2 Internal " + (S | e[5]) + " 10 Shared", Xml(Path.Combine(dir, "objects/walk.Rawxml")));
                Assert.Equal(Cat(Data(3, 70), Data(11, 0xE0), Data(4, 90)), raw("sound/beep", ".Raw"));
                // Unlike other classes, the sound's shared entry records e[6] without the mask.
                Assert.Equal(In[5] + " 3 Internal " + e[6] + " 11 Shared " + In[6] + " 4 Internal", Xml(Path.Combine(dir, "sound/beep.Rawxml")));
                Assert.Equal(Data(12, 0xF0), raw("sound/boop", ".Raw"));
                Assert.Equal(Cat(Data(5, 100), Data(5, 0x80)), raw("sound/cache", ".Raw"));
                Assert.Equal("2 " + In[7] + " 5 Internal " + (S | e[0]) + " 5 Shared", Xml(Path.Combine(dir, "sound/cache.Rawxml")));
                // The scenario has no raw, so no Rawxml is written for it.
                Assert.False(File.Exists(Path.Combine(dir, "scenarios/test.Rawxml")));
            }
            finally { form.Close(); }
        }

        [Fact]
        public void SoundChunksShowTheSelectedSoundsChunksOnly()
        {
            int[] e;
            MapForm form = Open(out e);
            try
            {
                Map map = form.map;
                map.SelectedTag = map.FindTag("snd!", "sound\\beep");
                // One message box lists location, offset and size per chunk, separated by
                // newlines, covering only the selected sound's three chunks.
                Assert.Equal(new[] { "Internal " + In[5] + " 3\nShared " + e[6] + " 11\nInternal " + In[6] + " 4" },
                    TestMaps.Answering(() => TestMaps.Click(form, "Raw", "Sound Chunks")));
                Assert.Equal(Cat(Data(3, 70), Data(11, 0xE0), Data(4, 90)), SoundRaw.Sounds.SelectMany(c => c.Raw).ToArray());

                map.SelectedTag = map.FindTag("snd!", "sound\\boop");
                // boop's only chunk is reported as SingleplayerShared with the mask removed from
                // e[7].
                Assert.Equal(new[] { "SingleplayerShared " + e[7] + " 12" }, TestMaps.Answering(() => TestMaps.Click(form, "Raw", "Sound Chunks")));
                Assert.Equal(Data(12, 0xF0), SoundRaw.Sounds.Single().Raw);
                // Coconuts.SoundChunks keeps all four chunks of the cache tag, while the selected
                // permutation has just one.
                Assert.Equal(4, Coconuts.SoundChunks.Count);
                Assert.Equal(1, SoundRaw.Permutation.Choices.Single().SoundChunks.Count);

                TestMaps.Settings(Path.Combine(TestMaps.Dir, "missing.map"));
                // With the external map missing, Read reports both errors and leaves Sounds empty.
                Assert.Equal(new[] { "Error finding shared.map!", "Error loading external map!" }, TestMaps.Answering(() => SoundRaw.Read(map)));
                Assert.Empty(SoundRaw.Sounds);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void ShiftMovesInternalChunkPointersAfterTheOffset()
        {
            int[] e;
            MapForm form = Open(out e);
            try
            {
                Map map = form.map;
                map.SelectedTag = map.FindTag("snd!", "sound\\beep");
                // Read fills Coconuts.SoundChunks, which the offset check below uses.
                SoundRaw.Read(map);
                // Flushing the writer first makes the reader see every byte Shift wrote.
                Func<byte[]> file = () => { map.bw.Flush(); map.br.BaseStream.Position = 0; return map.br.ReadBytes((int)map.br.BaseStream.Length); };
                byte[] before = file();
                // Moves internal pointers lying after In[5] by 8. Chunk 0 sits at In[5] itself and
                // stays put, the masked shared pointers stay put, and chunk 2 moves from In[6] to
                // In[6] + 8.
                SoundRaw.Shift(map, 8, In[5]);
                byte[] after = file();
                // Chunk 2's offset field lies at its ChunkOffset plus 8.
                int at = Coconuts.SoundChunks[2].ChunkOffset + 8;
                // Every changed byte must fall within those four bytes.
                Assert.All(Enumerable.Range(0, before.Length).Where(i => before[i] != after[i]), i => Assert.InRange(i, at, at + 3));
                Assert.Equal(In[6] + 8, BitConverter.ToInt32(after, at));
            }
            finally { form.Close(); }
        }
    }
}
