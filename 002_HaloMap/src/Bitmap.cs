/*
 * Converts a bitmap chunk's stored pixel data to and from the linear layout of a DDS file, and
 * renders the top level as a preview image. Decode and Encode both run Transcode, which sizes each
 * mip level with LevelSize, PixelSize and BlockSize, reorders texels through Swizzle when the
 * chunk is swizzled, and widens or narrows P8 texels. LoadPreview decodes first, then turns the
 * top level into ARGB ints, through DecodeBlocks for DXT formats or ToArgb pixel by pixel. Bits,
 * Mix, Argb and AlphaDXT5 build the colours.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace HaloMap
{
    /// <summary>
    /// Turns a chunk's SourceData into the pixel data that follows the header DDS_Header.Generate
    /// makes for it, and back. Levels are max(1, MipMapCount), the count that header declares;
    /// bytes past them (other faces, padding) are passed through unchanged.
    /// </summary>
    public static class Bitmap
    {
        #region Decode / Encode
        public static byte[] Decode(Map map, BitmapChunk chunk)
        {
            return Transcode(chunk, true);
        }

        public static byte[] Encode(Map map, BitmapChunk chunk)
        {
            return Transcode(chunk, false);
        }

        /// <summary>
        /// Decode unswizzles each level (when Swizzle) and widens P8 to the 32 bits the header
        /// declares for it; Encode does the reverse. Block formats are copied as they are.
        /// </summary>
        private static byte[] Transcode(BitmapChunk chunk, bool decode)
        {
            BitmapFormat f = chunk.BitmapFormat;
            // P8 is one byte per texel in the map but four once decoded, so a 64x64 single-level
            // P8 chunk reads 4096 bytes and decodes to 16384.
            int Wide = f == BitmapFormat.P8 ? 4 : PixelSize(f);
            int inBpp = decode ? PixelSize(f) : Wide;
            int outBpp = decode ? Wide : PixelSize(f);
            // Shifting Width and Height by l can reach 0 on small levels; LevelSize clamps each
            // side to 1, so every level still has a size.
            int Levels = Math.Max(1, (int)chunk.MipMapCount);
            int inTotal = 0, outTotal = 0;
            for (int l = 0; l < Levels; l++)
            {
                inTotal += LevelSize(f, chunk.Width >> l, chunk.Height >> l, inBpp);
                outTotal += LevelSize(f, chunk.Width >> l, chunk.Height >> l, outBpp);
            }
            byte[] src = chunk.SourceData;
            // A short source is zero-padded, so reading the declared levels stays within the
            // array.
            if (src.Length < inTotal) Array.Resize(ref src, inTotal);
            // dst holds the converted levels followed by everything in src after them, and the
            // next line puts that tail right after the output levels.
            byte[] dst = new byte[outTotal + src.Length - inTotal];
            Buffer.BlockCopy(src, inTotal, dst, outTotal, src.Length - inTotal);

            int inOff = 0, outOff = 0;
            for (int l = 0; l < Levels; l++)
            {
                int w = Math.Max(1, chunk.Width >> l), h = Math.Max(1, chunk.Height >> l);
                // Block formats keep their layout. With bpp 0 (float and unlisted formats) every
                // LevelSize is 0, so inTotal is 0 and the whole SourceData has already gone
                // through the tail copy.
                if (BlockSize(f) > 0 || inBpp == 0)
                    Buffer.BlockCopy(src, inOff, dst, outOff, LevelSize(f, w, h, inBpp));
                else
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                        {
                            // s is the texel's stored index. Decoding reads at s and writes
                            // linearly; encoding reads linearly and writes at s, so the two
                            // directions undo each other.
                            int s = chunk.Swizzle ? Swizzle(x, y, w, h) : y * w + x;
                            int si = inOff + (decode ? s : y * w + x) * inBpp;
                            int di = outOff + (decode ? y * w + x : s) * outBpp;
                            // Equal widths copy the bytes. Otherwise decoding P8 repeats the byte
                            // into blue, green and red with alpha 255, and encoding keeps only the
                            // first byte.
                            if (inBpp == outBpp) Buffer.BlockCopy(src, si, dst, di, inBpp);
                            else if (decode) { dst[di] = dst[di + 1] = dst[di + 2] = src[si]; dst[di + 3] = 255; }
                            else dst[di] = src[si];
                        }
                // The offsets advance by the same clamped sizes that made the totals.
                inOff += LevelSize(f, w, h, inBpp);
                outOff += LevelSize(f, w, h, outBpp);
            }
            return dst;
        }
        #endregion

        #region Preview
        /// <summary>
        /// The top level as a 32-bit ARGB System.Drawing bitmap.
        /// </summary>
        public static Image LoadPreview(Map map, BitmapChunk chunk)
        {
            int w = chunk.Width, h = chunk.Height;
            // Decode returns every level, but only the first w*h pixels, the linear top level, are
            // read.
            byte[] d = Decode(map, chunk);
            int[] argb = new int[w * h];
            if (BlockSize(chunk.BitmapFormat) > 0)
                DecodeBlocks(chunk.BitmapFormat, d, w, h, argb);
            else
                for (int i = 0; i < w * h; i++)
                    argb[i] = ToArgb(chunk.BitmapFormat, d, i);
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(w, h, PixelFormat.Format32bppArgb);
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // 32bpp rows are exactly w*4 bytes, so the whole int array copies in one call with no
            // row padding.
            Marshal.Copy(argb, 0, bd.Scan0, w * h);
            bmp.UnlockBits(bd);
            return bmp;
        }

        /// <summary>
        /// Pixel i of linear decoded data as ARGB. 8-bit formats show as grey.
        /// </summary>
        private static int ToArgb(BitmapFormat f, byte[] d, int i)
        {
            int v;
            // After Decode, P8 is 32-bit grey, so it is read as 4 bytes wide.
            switch (f == BitmapFormat.P8 ? 4 : PixelSize(f))
            {
                case 4:
                    // Bytes stored as blue, green, red, alpha form an ARGB value when read as one
                    // little-endian int.
                    v = BitConverter.ToInt32(d, i * 4);
                    return f == BitmapFormat.X8R8G8B8 ? v | unchecked((int)0xFF000000) : v;
                case 2:
                    v = BitConverter.ToUInt16(d, i * 2);
                    switch (f)
                    {
                        case BitmapFormat.R5G6B5: return Argb(255, Bits(v, 11, 5), Bits(v, 5, 6), Bits(v, 0, 5));
                        case BitmapFormat.A1R5G5B5: return Argb(Bits(v, 15, 1), Bits(v, 10, 5), Bits(v, 5, 5), Bits(v, 0, 5));
                        case BitmapFormat.A4R4G4B4: return Argb(Bits(v, 12, 4), Bits(v, 8, 4), Bits(v, 4, 4), Bits(v, 0, 4));
                        case BitmapFormat.A8Y8: return Argb(v >> 8, v & 255, v & 255, v & 255);
                        // The remaining 2-byte formats (V8U8, G8B8) show the high byte as red and
                        // the low byte as green.
                        default: return Argb(255, v >> 8, v & 255, 0);
                    }
                case 1:
                    return Argb(255, d[i], d[i], d[i]);
                // Zero-width formats such as the float ones show as opaque black.
                default:
                    return Argb(255, 0, 0, 0);
            }
        }

        /// <summary>
        /// DXT1/3/5: 4x4 blocks, colour in the last 8 bytes of each block, alpha before it.
        /// </summary>
        private static void DecodeBlocks(BitmapFormat f, byte[] d, int w, int h, int[] argb)
        {
            int bs = BlockSize(f), o = 0;
            int[] col = new int[4];
            for (int by = 0; by < (h + 3) / 4; by++)
                for (int bx = 0; bx < (w + 3) / 4; bx++, o += bs)
                {
                    // The colour half is the last 8 bytes: at o for 8-byte DXT1 blocks, and at o+8
                    // for 16-byte DXT3 and DXT5 blocks.
                    int c = o + bs - 8;
                    int c0 = BitConverter.ToUInt16(d, c), c1 = BitConverter.ToUInt16(d, c + 2);
                    col[0] = Argb(255, Bits(c0, 11, 5), Bits(c0, 5, 6), Bits(c0, 0, 5));
                    col[1] = Argb(255, Bits(c1, 11, 5), Bits(c1, 5, 6), Bits(c1, 0, 5));
                    // DXT1 with c0 <= c1 uses three colours and makes index 3 transparent black
                    // (0); DXT3 and DXT5 always use four colours.
                    bool Four = c0 > c1 || f != BitmapFormat.DXT1;
                    col[2] = Four ? Mix(col[0], col[1], 2, 1, 3) : Mix(col[0], col[1], 1, 1, 2);
                    col[3] = Four ? Mix(col[0], col[1], 1, 2, 3) : 0;
                    // Two bits per texel, where texel p is row*4 + column, taken from the lowest
                    // bits upward.
                    uint Indices = BitConverter.ToUInt32(d, c + 4);
                    ulong Alpha = BitConverter.ToUInt64(d, o);
                    for (int p = 0; p < 16; p++)
                    {
                        int x = bx * 4 + p % 4, y = by * 4 + p / 4;
                        // Edge blocks of a side that is not a multiple of 4 cover texels past the
                        // image; those are skipped.
                        if (x >= w || y >= h) continue;
                        int px = col[(Indices >> (2 * p)) & 3];
                        // DXT3 stores 4-bit alpha per texel, and multiplying by 17 maps 15 to 255.
                        // DXT5 takes its alpha endpoints from bytes o and o+1 and its 3-bit
                        // indices from bit 16 on.
                        if (f == BitmapFormat.DXT3)
                            px = px & 0xFFFFFF | (int)((Alpha >> (4 * p)) & 15) * 17 << 24;
                        else if (f == BitmapFormat.DXT5)
                            px = px & 0xFFFFFF | AlphaDXT5(d[o], d[o + 1], (int)((Alpha >> (16 + 3 * p)) & 7)) << 24;
                        argb[y * w + x] = px;
                    }
                }
        }

        private static int AlphaDXT5(int a0, int a1, int i)
        {
            if (i < 2) return i == 0 ? a0 : a1;
            // With a0 > a1 there are eight levels; for a0 255, a1 0 and i 2 this gives 6*255/7 =
            // 218.
            if (a0 > a1) return ((8 - i) * a0 + (i - 1) * a1) / 7;
            // Otherwise there are six interpolated levels, and indices 6 and 7 are fixed at 0 and
            // 255.
            if (i > 5) return i == 6 ? 0 : 255;
            return ((6 - i) * a0 + (i - 1) * a1) / 5;
        }

        private static int Mix(int a, int b, int wa, int wb, int div)
        {
            int r = unchecked((int)0xFF000000);
            for (int s = 0; s < 24; s += 8)
                r |= (((a >> s) & 255) * wa + ((b >> s) & 255) * wb) / div << s;
            return r;
        }

        private static int Bits(int v, int shift, int count)
        {
            int max = (1 << count) - 1;
            // Scales an n-bit field to 0-255; for example, a 5-bit value of 16 gives 16*255/31 =
            // 131.
            return ((v >> shift) & max) * 255 / max;
        }

        private static int Argb(int a, int r, int g, int b)
        {
            return a << 24 | r << 16 | g << 8 | b;
        }
        #endregion

        #region Layout
        /// <summary>
        /// Bytes per pixel in the map; 0 for block formats and the float formats, which are
        /// passed through as they are.
        /// </summary>
        private static int PixelSize(BitmapFormat f)
        {
            // A zero here makes Transcode copy the data unchanged.
            switch (f)
            {
                case BitmapFormat.A8:
                case BitmapFormat.Y8:
                case BitmapFormat.AY8:
                case BitmapFormat.P8:
                case BitmapFormat.P8Bump:
                    return 1;
                case BitmapFormat.A8Y8:
                case BitmapFormat.V8U8:
                case BitmapFormat.G8B8:
                case BitmapFormat.R5G6B5:
                case BitmapFormat.A1R5G5B5:
                case BitmapFormat.A4R4G4B4:
                    return 2;
                case BitmapFormat.A8R8G8B8:
                case BitmapFormat.X8R8G8B8:
                    return 4;
                default:
                    return 0;
            }
        }

        private static int BlockSize(BitmapFormat f)
        {
            // Bytes per 4x4 block, or 0 for non-block formats.
            return f == BitmapFormat.DXT1 ? 8 : f == BitmapFormat.DXT3 || f == BitmapFormat.DXT5 ? 16 : 0;
        }

        private static int LevelSize(BitmapFormat f, int w, int h, int bpp)
        {
            w = Math.Max(1, w);
            h = Math.Max(1, h);
            // For example, DXT1 at 30x10 is 8x3 blocks of 8 bytes, which is 192 bytes.
            if (BlockSize(f) > 0) return ((w + 3) / 4) * ((h + 3) / 4) * BlockSize(f);
            return w * h * bpp;
        }

        /// <summary>
        /// Morton (Z-order) index of texel x,y: bits of x and y interleaved, x lowest, until the
        /// smaller side runs out.
        /// </summary>
        private static int Swizzle(int x, int y, int w, int h)
        {
            int Offset = 0, Shift = 0;
            // For w=4 and h=2, texel (2,0) maps to 4 while its linear index is 2. Once the smaller
            // side's bits run out, only the larger side's bits are added.
            for (int bit = 1; bit < w || bit < h; bit <<= 1)
            {
                if (bit < w) Offset |= ((x & bit) != 0 ? 1 : 0) << Shift++;
                if (bit < h) Offset |= ((y & bit) != 0 ? 1 : 0) << Shift++;
            }
            return Offset;
        }
        #endregion
    }
}
