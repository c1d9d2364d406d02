using System;
using System.Drawing;
using System.IO;
using System.Linq;
using HaloMap;
using Xunit;
using Bitmap = HaloMap.Bitmap;

namespace Gravemind.Tests
{
    public class BitmapTests
    {
        // 4x2 A8R8G8B8 pixels (x + 4y, distinct bytes), linear, and as the map stores them swizzled
        // (texel x,y at x0 | y0<<1 | x1<<2).
        static readonly int[] Linear = Enumerable.Range(0, 8).Select(i => unchecked((int)0xFF000000) | i * 0x10203 + 0x100).ToArray();
        static readonly int[] Swizzled = new[] { 0, 1, 4, 5, 2, 3, 6, 7 }.Select(i => Linear[i]).ToArray();

        static byte[] Bytes(int[] px) { byte[] b = new byte[px.Length * 4]; Buffer.BlockCopy(px, 0, b, 0, b.Length); return b; }

        static BitmapChunk Chunk(BitmapFormat f, int w, int h, bool swizzle, byte[] data)
        {
            return new BitmapChunk { BitmapFormat = f, Width = (ushort)w, Height = (ushort)h, Swizzle = swizzle, SourceData = data };
        }

        /// <summary>
        /// scnr (sky at +8, multiplayer preview chain at +920), bitm "textures\sky" with one
        /// bitmap at pointer lod, bitm "textures\other" with LOD1 before and LOD2 after it, tag 3
        /// holding the single player preview chain. Data at lod 0 goes into the gap before the index.
        /// </summary>
        static MapBuilder Build(int type, BitmapFormat f, int w, int h, bool swizzle, byte[] data, int lod = 0)
        {
            MapBuilder b = new MapBuilder(type, 0x2000);
            b.Strings.AddRange(new[] { "default", "sky", "a", "b", "c" });
            b.AddTag("scnr", "scenarios\\test", 1000);
            b.AddTag("bitm", "textures\\sky", 200);
            b.AddTag("bitm", "textures\\other", 200);
            b.AddTag("skyx", "sky\\sky", 960);
            b.AddTag("ugh!", "sound\\cache", 0x58);
            b.Gap = 8192;
            b.Layout();
            int[] m = b.MetaOffset;
            int at = b.IndexOffset - b.Gap;
            b.Reflexive(m[0] + 8, 1, m[0] + 660); b.TagRef(m[0] + 660, 1);
            b.Reflexive(m[0] + 920, 1, m[0] + 928); b.Reflexive(m[0] + 944, 1, m[0] + 952); b.TagRef(m[0] + 956, 1);
            b.Reflexive(m[3] + 920, 1, m[3] + 928); b.Reflexive(m[3] + 936, 1, m[3] + 944); b.TagRef(m[3] + 952, 1);
            Entry(b, m[1], f, w, h, swizzle, lod == 0 ? at + 16 : lod, data.Length);
            if (lod == 0) b.Bytes(at + 16, data);
            Entry(b, m[2], BitmapFormat.A8, 4, 4, false, at, 16);
            b.Int(m[2] + 80 + 32, at + 4096);
            b.Bytes(at, Enumerable.Range(100, 16).Select(i => (byte)i).ToArray());
            b.Bytes(at + 4096, Enumerable.Range(200, 16).Select(i => (byte)i).ToArray());
            return b;
        }

        static void Entry(MapBuilder b, int meta, BitmapFormat f, int w, int h, bool swizzle, int lod, int size)
        {
            int e = meta + 80;
            b.Reflexive(meta + 68, 1, e);
            b.Ascii(e, "mtib"); b.Short(e + 4, (short)w); b.Short(e + 6, (short)h);
            b.Short(e + 12, (short)f); b.Short(e + 14, (short)(swizzle ? 8 : 0));
            b.Int(e + 28, lod); b.Int(e + 32, -1); b.Int(e + 36, -1); b.Int(e + 52, size);
        }

        /// <summary>
        /// Points the settings at an external map (a swizzled sky map, data at IndexOffset - Gap + 16) and
        /// opens the map with its bitm tag selected; no message box may open.
        /// </summary>
        static MapForm OpenOn(string path, string tag = "textures\\sky")
        {
            TestMaps.Settings(TestMaps.Save(Build(0, BitmapFormat.A8R8G8B8, 4, 2, true, Bytes(Swizzled)), "bmpext.map"));
            MapForm form = null;
            Assert.Empty(TestMaps.Answering(() => form = TestMaps.Open(path)));
            form.map.SelectedTag = form.map.FindTag("bitm", tag);
            return form;
        }

        static int[] Pixels(Image img)
        {
            System.Drawing.Bitmap bmp = (System.Drawing.Bitmap)img;
            int[] p = new int[bmp.Width * bmp.Height];
            for (int i = 0; i < p.Length; i++) p[i] = bmp.GetPixel(i % bmp.Width, i / bmp.Width).ToArgb();
            return p;
        }

        [Fact]
        public void DecodeAndEncodeRoundTripEachFormatFamily()
        {
            Assert.Equal(Bytes(Linear), Bitmap.Decode(null, Chunk(BitmapFormat.A8R8G8B8, 4, 2, true, Bytes(Swizzled))));
            Assert.Equal(Bytes(Swizzled), Bitmap.Encode(null, Chunk(BitmapFormat.A8R8G8B8, 4, 2, true, Bytes(Linear))));
            byte[] r565 = { 1, 2, 3, 4, 5, 6, 7, 8 };
            Assert.Equal(r565, Bitmap.Decode(null, Chunk(BitmapFormat.R5G6B5, 2, 2, false, r565)));
            byte[] p8 = { 9, 8, 7, 6 };
            BitmapChunk c = Chunk(BitmapFormat.P8, 2, 2, true, p8);
            c.SourceData = Bitmap.Decode(null, c);
            Assert.Equal(new byte[] { 9, 9, 9, 255, 8, 8, 8, 255, 7, 7, 7, 255, 6, 6, 6, 255 }, c.SourceData);
            Assert.Equal(p8, Bitmap.Encode(null, c));
            byte[] dxt = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            Assert.Equal(dxt, Bitmap.Encode(null, Chunk(BitmapFormat.DXT5, 4, 4, true, dxt)));
        }

        [Fact]
        public void PreviewShowsTheSkyOfSinglePlayerAndMultiplayerMaps()
        {
            foreach (int type in new[] { 0, 1 })
            {
                MapForm form = OpenOn(TestMaps.Save(Build(type, BitmapFormat.A8R8G8B8, 4, 2, true, Bytes(Swizzled)), "bmp" + type + ".map"));
                try
                {
                    Assert.Equal(Linear, Pixels(form.map.LoadPreview()));
                    Assert.Equal("textures\\sky", form.map.GetSky().Path);
                }
                finally { form.map.Dispose(); form.Close(); }
            }
        }

        [Fact]
        public void ExtractWritesADdsOfTheChunk()
        {
            string dds = Path.Combine(TestMaps.Dir, "bmp");
            byte[] dxt = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            foreach (int i in new[] { 0, 1, 2 })
            {
                byte[] data = i == 2 ? dxt : Bytes(i == 1 ? Swizzled : Linear);
                MapForm form = OpenOn(TestMaps.Save(Build(0, i == 2 ? BitmapFormat.DXT5 : BitmapFormat.A8R8G8B8, 4, i == 2 ? 4 : 2, i == 1, data), "bmpx.map"));
                BitmapRaw.Read(form.map);
                DDS.Extract(form.map, BitmapRaw.RawChunks[0], dds);
                form.map.Dispose(); form.Close();
                byte[] f = File.ReadAllBytes(dds + ".dds");
                Assert.Equal(new[] { i == 2 ? 4 : 2, 4 }, new[] { 12, 16 }.Select(o => BitConverter.ToInt32(f, o)));
                Assert.Equal(i == 2 ? "DXT5" : "\0\0\0\0", System.Text.Encoding.ASCII.GetString(f, 84, 4));
                Assert.Equal(i == 2 ? dxt : Bytes(Linear), f.Skip(128).ToArray());
            }
        }

        static void Inject(MapForm form, string dds)
        {
            BitmapRaw.Read(form.map);
            DDS.Inject(form.map, BitmapRaw.RawChunks[0], dds);
        }

        [Fact]
        public void ExtractThenInjectSameSizeAndLargerBitmapsAndReopen()
        {
            string path = TestMaps.Save(Build(0, BitmapFormat.X8R8G8B8, 4, 2, true, Bytes(Swizzled)), "bmpi.map");
            string dds = Path.Combine(TestMaps.Dir, "bmpi");
            long length = new FileInfo(path).Length;
            MapForm form = OpenOn(path);
            BitmapRaw.Read(form.map);
            int lod = BitmapRaw.RawChunks[0].LOD1;
            DDS.Extract(form.map, BitmapRaw.RawChunks[0], dds);
            byte[] f = File.ReadAllBytes(dds + ".dds");
            int[] same = Linear.Reverse().ToArray();
            File.WriteAllBytes(dds + ".dds", f.Take(128).Concat(Bytes(same)).ToArray());
            Inject(form, dds + ".dds");
            form.map.Dispose(); form.Close();
            Assert.Equal(length, new FileInfo(path).Length);

            form = OpenOn(path);
            BitmapRaw.Read(form.map);
            Assert.Equal(lod, BitmapRaw.RawChunks[0].LOD1);
            Assert.Equal(same, Pixels(form.map.LoadPreview()));
            int[] big = Enumerable.Range(0, 64).Select(i => unchecked((int)0xFF000000) | i * 0x30507).ToArray();
            BitConverter.GetBytes(8).CopyTo(f, 12); BitConverter.GetBytes(8).CopyTo(f, 16);
            f[80] |= 1; // alpha pixels and mask: an A8R8G8B8 DDS
            BitConverter.GetBytes(unchecked((int)0xFF000000)).CopyTo(f, 104);
            File.WriteAllBytes(dds + ".dds", f.Take(128).Concat(Bytes(big)).ToArray());
            form.map.SelectedTag = form.map.FindTag("bitm", "textures\\sky");
            Inject(form, dds + ".dds");
            form.map.Dispose(); form.Close();

            form = OpenOn(path);
            try
            {
                BitmapRaw.Read(form.map);
                BitmapChunk c = BitmapRaw.RawChunks[0];
                Assert.Equal(new object[] { lod, BitmapFormat.A8R8G8B8, true, 256 }, new object[] { c.LOD1, c.BitmapFormat, c.Swizzle, c.Size1 });
                Assert.Equal(big, Pixels(form.map.LoadPreview()));
                form.map.SelectedTag = form.map.FindTag("bitm", "textures\\other");
                BitmapRaw.Read(form.map);
                c = BitmapRaw.RawChunks[0];
                Assert.Equal(Enumerable.Range(100, 16).Select(i => (byte)i), c.SourceData);
                form.map.br.BaseStream.Position = c.LOD2;
                Assert.Equal(Enumerable.Range(200, 16).Select(i => (byte)i), form.map.br.ReadBytes(16));
                Assert.Equal("textures\\sky", form.map.GetSky().Path);
            }
            finally { form.map.Dispose(); form.Close(); }
        }

        [Fact]
        public void ExternalBitmapIsInternalizedOrInjectedBeforeTheIndex()
        {
            int index = Build(0, BitmapFormat.A8R8G8B8, 4, 2, true, new byte[32]).IndexOffset;
            int ext = unchecked((int)0x80000000) | index - 8192 + 16;
            string dds = Path.Combine(TestMaps.Dir, "bmpe");
            foreach (bool internalize in new[] { true, false })
            {
                string path = TestMaps.Save(Build(0, BitmapFormat.A8R8G8B8, 4, 2, true, new byte[32], ext), "bmpe.map");
                MapForm form = OpenOn(path);
                BitmapRaw.Read(form.map);
                if (internalize) DDS.Internalize(form.map, BitmapRaw.RawChunks[0]);
                else
                {
                    DDS.Extract(form.map, BitmapRaw.RawChunks[0], dds);
                    File.WriteAllBytes(dds + ".dds", File.ReadAllBytes(dds + ".dds").Take(128).Concat(Bytes(Linear.Reverse().ToArray())).ToArray());
                    Inject(form, dds + ".dds");
                }
                form.map.Dispose(); form.Close();

                form = OpenOn(path);
                try
                {
                    BitmapRaw.Read(form.map);
                    BitmapChunk c = BitmapRaw.RawChunks[0];
                    Assert.Equal(RawLocation.Internal, c.RawLocation);
                    Assert.Equal(index, c.LOD1);
                    Assert.Equal(internalize ? Linear : Linear.Reverse().ToArray(), Pixels(form.map.LoadPreview()));
                    form.map.SelectedTag = form.map.FindTag("bitm", "textures\\other");
                    BitmapRaw.Read(form.map);
                    Assert.Equal(Enumerable.Range(100, 16).Select(i => (byte)i), BitmapRaw.RawChunks[0].SourceData);
                }
                finally { form.map.Dispose(); form.Close(); }
            }
        }
    }
}
