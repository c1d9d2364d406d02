/*
 * Runs the map menu jobs on maps built with MapBuilder. Each test builds a map, saves and opens it
 * in its own form through Open, runs a job on form.map, and compares the output against offsets
 * taken from the builder. Raws builds one map whose raw blocks hold known byte values 1 to 9 under
 * model, decorator, particle, weather, BSP, lightmap and sound meta, so tests can tell which
 * blocks a job touched or skipped. Every test closes its form in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HaloMap;
using Xunit;

namespace Gravemind.Tests
{
    /// <summary>
    /// Map menu jobs: decompile map, decompile BSP, resign, zero the tables, raw ranges.
    /// </summary>
    public class MapJobsTests
    {
        /// <summary>
        /// Each test opens its own file: a map left open by an earlier test must not write into it.
        /// </summary>
        static MapForm Open(MapBuilder b, string name)
        {
            // A separate single-player map is saved and passed to TestMaps.Settings before the
            // test map itself is saved under its own name and opened.
            TestMaps.Settings(TestMaps.Save(TestMaps.SinglePlayer(), "jobs7ext.map"));
            return TestMaps.Open(TestMaps.Save(b, name + ".map"));
        }

        static string Folder(string name)
        {
            string dir = Path.Combine(TestMaps.Dir, name);
            // Deletes output from any earlier run so the assertions only see files written by this
            // job.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            return dir;
        }

        static byte[] Bytes(Map map, int at, int count)
        {
            // Seeks the open map's own reader to an absolute file offset.
            map.br.BaseStream.Position = at;
            return map.br.ReadBytes(count);
        }

        /// <summary>
        /// Models (section 0 external), decorator, particle, weather, a BSP with a detail object,
        /// permutation and water (shader referencing the model tag), a lightmap cluster, a sound chunk.
        /// </summary>
        static MapBuilder Raws(int magic)
        {
            // Raw pointers written here are plain file offsets from Raw; magic only shifts the
            // reflexive pointers.
            MapBuilder b = new MapBuilder(0, magic);
            b.Strings.AddRange(new[] { "default", "a", "b", "c", "d", "e", "f", "g", "h" });
            b.AddTag("scnr", "scenarios\\raws", 700);
            // Model meta is 40 bytes followed by three 92-byte section entries, with the reflexive
            // count and pointer at 36.
            b.AddTag("mode", "objects\\box", 40 + 3 * 92);
            b.AddTag("DECR", "decorators\\grass", 64);
            b.AddTag("PRTM", "effects\\spark", 168);
            b.AddTag("weat", "weather\\rain", 148);
            b.AddTag("sbsp", "scenarios\\raws_bsp", 1148);
            b.AddTag("ltmp", "scenarios\\raws_lightmap", 324);
            b.AddTag("ugh!", "sound\\cache", 0x68);
            b.Layout();
            int[] m = b.MetaOffset;
            b.Reflexive(m[1] + 36, 3, m[1] + 40);
            // Section 0 gets 0x80000010 and size 4, the external offset described on the range
            // test, so no bytes are appended for it.
            b.Int(m[1] + 40 + 56, unchecked((int)0x80000010)); b.Int(m[1] + 40 + 60, 4);
            // Sections 1 and 2 each point at 4 appended bytes of 1, with the raw offset at entry +
            // 56 and the size at entry + 60.
            for (int i = 1; i < 3; i++) { b.Int(m[1] + 40 + i * 92 + 56, b.Raw(new byte[] { 1, 1, 1, 1 })); b.Int(m[1] + 40 + i * 92 + 60, 4); }
            // Decorator raw offset and size sit at 56 and 60; particle raw at 160 and 164.
            b.Int(m[2] + 56, b.Raw(new byte[] { 2, 2 })); b.Int(m[2] + 60, 2);
            b.Int(m[3] + 160, b.Raw(new byte[] { 3, 3 })); b.Int(m[3] + 164, 2);
            // Weather meta starts with a one-entry reflexive whose entry at +8 holds the raw
            // offset at 64 and the size at 68.
            b.Reflexive(m[4], 1, m[4] + 8);
            b.Int(m[4] + 8 + 64, b.Raw(new byte[] { 4, 4 })); b.Int(m[4] + 8 + 68, 2);
            // BSP reflexives sit at 156, 312 and 532 with entries at 600, 776 and 976. The 312
            // entry carries its own reflexive at +24.
            int s = m[5];
            b.Reflexive(s + 156, 1, s + 600);
            b.Int(s + 600 + 40, b.Raw(new byte[] { 5, 5, 5 })); b.Int(s + 600 + 44, 3);
            b.Reflexive(s + 312, 1, s + 776);
            b.Reflexive(s + 776 + 24, 1, s + 776 + 100);
            b.Int(s + 776 + 40, b.Raw(new byte[] { 6, 6 })); b.Int(s + 776 + 44, 2);
            b.Reflexive(s + 532, 1, s + 976);
            // The water entry begins with a reference to the mode tag, which the BSP job replaces
            // with -1.
            b.TagRef(s + 976, 1);
            b.Int(s + 976 + 16, b.Raw(new byte[] { 7 })); b.Int(s + 976 + 20, 1);
            // Lightmap: a reflexive at 128 leads to an entry whose reflexive at +32 leads to the
            // raw pointer at 240 + 40.
            b.Reflexive(m[6] + 128, 1, m[6] + 136);
            b.Reflexive(m[6] + 136 + 32, 1, m[6] + 240);
            b.Int(m[6] + 240 + 40, b.Raw(new byte[] { 8, 8 })); b.Int(m[6] + 240 + 44, 2);
            // The sound tag's reflexive at 0x40 points to one entry at 0x58 holding raw offset and
            // size.
            b.Reflexive(m[7] + 0x40, 1, m[7] + 0x58);
            b.Int(m[7] + 0x58, b.Raw(new byte[] { 9, 9, 9 })); b.Int(m[7] + 0x5C, 3);
            return b;
        }

        [Fact]
        public void DecompileMapWritesProjectListsUnicodeAndMeta()
        {
            MapBuilder b = TestMaps.SinglePlayer(0x1000);
            MapForm form = Open(b, "jobs7-decompile");
            try
            {
                Map map = form.map;
                string dir = Folder("jobs7-decompile");
                // Answering's result is compared elsewhere as the list of message texts the job
                // shows.
                TestMaps.Answering(() => map.DecompileMap(dir));
                // Project lines are a backslash, the tag path, a dot and the class. Tags.list
                // repeats them without the leading backslash.
                Assert.Equal(b.Paths.Select((p, i) => "\\" + p + "." + b.Classes[i]), File.ReadAllLines(Directory.GetFiles(dir, "test.*project").Single()));
                Assert.Equal(b.Paths.Select((p, i) => p + "." + b.Classes[i]), File.ReadAllLines(Path.Combine(dir, "Tags.list")));
                Assert.Equal(b.Strings, File.ReadAllLines(Path.Combine(dir, "Strings.list")));
                Assert.Equal(new[] { "Hello", "World" }, File.ReadAllLines(Path.Combine(dir, "Unicode", "English.unicode")));
                // The nine files match the nine language blocks Layout writes, of which only the
                // English one has a count.
                Assert.Equal(9, Directory.GetFiles(Path.Combine(dir, "Unicode")).Length);
                Assert.Empty(File.ReadAllLines(Path.Combine(dir, "Unicode", "Portuguese.unicode")));
                // Each meta file, at the tag path with slashes, must equal the meta bytes read
                // from the map at that tag's offset.
                for (int i = 0; i < b.Paths.Count; i++)
                    Assert.Equal(Bytes(map, b.MetaOffset[i], map.Tags[i].MetaSize), File.ReadAllBytes(Path.Combine(dir, b.Paths[i].Replace('\\', '/'))));
            }
            finally { form.Close(); }
        }

        [Fact]
        public void DecompileBSPWritesListMetaAndRawsAndNullsReferences()
        {
            // The sbsp plugin shipped with the tests is copied into the application's Plugins
            // folder before the BSP job runs.
            string plugins = Path.Combine(Application.StartupPath, "Plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins", "sbsp.Xml"), Path.Combine(plugins, "sbsp.Xml"), true);
            MapBuilder b = Raws(0x1000);
            MapForm form = Open(b, "jobs7-bsp");
            try
            {
                Map map = form.map;
                int s = b.MetaOffset[5];
                string dir = Folder("jobs7-bsp");
                map.DecompileBSP(dir);
                // The job writes -1 over the water entry's tag ident in the map itself, not only
                // in its output.
                Assert.Equal(-1, BitConverter.ToInt32(Bytes(map, s + 976 + 4, 4), 0));
                string xml = File.ReadAllText(Path.Combine(dir, "test.xml"));
                // Offsets 172, 328 and 548 are the reflexive positions 156, 312 and 532 shifted by
                // the 16-byte header of test.bsp.
                Assert.EndsWith("<BSP><Reflexives>7</Reflexives>" + string.Concat(new[] { 172, -1, 328, -1, 548, -1, -1 }
                    .Select(o => "<Reflexive><Offset>" + o + "</Offset></Reflexive>")) + "</BSP>", xml);
                byte[] bsp = File.ReadAllBytes(Path.Combine(dir, "test.bsp"));
                // The output is 16 zero bytes followed by the 1148 bytes of BSP meta.
                Assert.Equal(16 + 1148, bsp.Length);
                Assert.Equal(new byte[16], bsp.Take(16));
                // Pointers lose the 0x1000 magic and gain the header: 600 + 16 = 616, 776 + 16 =
                // 792 and 976 + 16 = 992.
                Assert.Equal(616, BitConverter.ToInt32(bsp, 16 + 156 + 4));
                Assert.Equal(792, BitConverter.ToInt32(bsp, 16 + 312 + 4));
                Assert.Equal(992, BitConverter.ToInt32(bsp, 16 + 532 + 4));
                Assert.Equal(-1, BitConverter.ToInt32(bsp, 16 + 976 + 4));
                Assert.Equal(new byte[] { 5, 5, 5 }, File.ReadAllBytes(Path.Combine(dir, "Detail Objects", "Detailobject[0].raw")));
                Assert.Equal(new byte[] { 6, 6 }, File.ReadAllBytes(Path.Combine(dir, "Permutations", "Permutation[0].raw")));
                Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(Path.Combine(dir, "Water Definitions", "WaterDefinition[0].raw")));
            }
            finally { form.Close(); }
        }

        /// <summary>
        /// The map's length is not a multiple of 4: its last 3 bytes are left out of the XOR.
        /// </summary>
        [Fact]
        public void ResignStoresTheXorOfTheWordsAfterTheHeader()
        {
            MapBuilder b = TestMaps.SinglePlayer();
            // Three trailing bytes make the length after the header 3 more than a multiple of 4.
            b.Raw(new byte[] { 0x11, 0x22, 0x33 });
            MapForm form = Open(b, "jobs7-resign");
            try
            {
                Map map = form.map;
                byte[] file = Bytes(map, 0, map.Header.MapSize);
                Assert.Equal(3, (file.Length - 2048) % 4);
                int x = 0;
                // Words are XORed from 2048 only while a full 4-byte word remains, so the trailing
                // 3 bytes are skipped.
                for (int i = 2048; i + 4 <= file.Length; i += 4) x ^= BitConverter.ToInt32(file, i);
                // A non-zero expected value keeps a zero checksum from passing by chance.
                Assert.NotEqual(0, x);
                TestMaps.Click(form, "Map", "Resign");
                Assert.Equal(x, map.Header.Checksum);
                // Closing the window writes the checksum through to the file.
                form.Close();
                using (FileStream fs = new FileStream(map.fs.Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Reads back the checksum field at header offset 752.
                    fs.Position = 752;
                    Assert.Equal(x, new BinaryReader(fs).ReadInt32());
                }
            }
            finally { form.Close(); }
        }

        /// <summary>
        /// After the header the test map holds tables, index, meta and raw; of the raw only the
        /// decorator, particle and weather blocks (2, 3, 4) are no part of the zeroing.
        /// </summary>
        [Fact]
        public void ZeroingTablesClearsTablesIndexMetaAndInternalRaw()
        {
            MapForm form = Open(Raws(0x1000), "jobs7-zero");
            try
            {
                Map map = form.map;
                // The zeroing job must leave the 2048-byte header exactly as it was.
                byte[] header = Bytes(map, 0, 2048);
                Assert.Equal(new[] { "Done!" }, TestMaps.Answering(map.Fuck));
                Assert.Equal(header, Bytes(map, 0, 2048));
                // Raw was appended in order 2, 3, 4 after the model raw, so the remaining non-zero
                // bytes are exactly the decorator, particle and weather blocks. Everything else
                // after the header, including model, BSP, lightmap and sound raw, is zero.
                Assert.Equal(new byte[] { 2, 2, 3, 3, 4, 4 }, Bytes(map, 2048, map.Header.MapSize - 2048).Where(v => v != 0));
            }
            finally { form.Close(); }
        }

        /// <summary>
        /// Model section 0 is external (shared map offset 0x10) and is no part of the range; a map
        /// without models reports the same seeds as the other kinds.
        /// </summary>
        [Fact]
        public void RawRangesReportInternalOffsetsPerKind()
        {
            // Magic 0 here; the expected values are read back from the map rather than taken from
            // the Raw return values.
            MapBuilder b = Raws(0);
            MapForm form = Open(b, "jobs7-ranges");
            try
            {
                // These are the stored raw-offset fields for model sections 1 and 2, decorator,
                // particle, weather and BSP detail object, in that order.
                int[] at = { b.MetaOffset[1] + 40 + 92 + 56, b.MetaOffset[1] + 40 + 184 + 56, b.MetaOffset[2] + 56,
                    b.MetaOffset[3] + 160, b.MetaOffset[4] + 8 + 64, b.MetaOffset[5] + 600 + 40 };
                int[] o = at.Select(p => BitConverter.ToInt32(Bytes(form.map, p, 4), 0)).ToArray();
                // Kinds with a single block report the same value as both min and max; models span
                // sections 1 to 2.
                Assert.Equal(new[] { "Model Min: " + o[0] + "\nModel Max: " + o[1] + "\n\nDecorator Min: " + o[2] + "\nDecorator Max: " + o[2] +
                    "\n\nParticle Min: " + o[3] + "\nParticle Max: " + o[3] + "\n\nWeather Min: " + o[4] + "\nWeather Max: " + o[4] +
                    "\n\nBSP1 Min: " + o[5] + "\nBSP1 Max: " + o[5] }, TestMaps.Answering(form.map.MinMax));
            }
            finally { form.Close(); }
            // A map without models still runs the job, and an empty kind reports its seeds
            // unchanged.
            form = Open(TestMaps.SinglePlayer(), "jobs7-nomodel");
            try { Assert.StartsWith("Model Min: 1000000000\nModel Max: 0\n\nDecorator Min: 1000000000", TestMaps.Answering(form.map.MinMax).Single()); }
            finally { form.Close(); }
        }
    }
}
