/*
 * Builds, writes and reads the 128-byte DDS header (a 4-byte magic plus a 124-byte surface
 * description) around a bitmap chunk's pixel data, and moves pixel data between DDS files and a
 * map. Extract decodes the chunk's data, derives the header fields from the chunk's format, size
 * and mip count through the nested Generate calls, then writes the header followed by the data.
 * Inject and Internalize go the other way: new data either overwrites the old region in place or
 * is inserted at the map's index offset. After an insertion, the file length and index offset in
 * the map header are rewritten, the index and tags are reread, and the bitmap's raw offset and
 * size are patched in its meta.
 */
using System;
using System.IO;

namespace Gravemind
{
    /// <summary>
    /// DDS Header
    /// </summary>
    public struct DDS_Header
    {
        public string Magic;
        public DDS_SurfaceDesc dds_SurfaceDesc;

        /// <summary>
        /// For an ASCII magic this consumes 128 bytes: 4 for the magic, then 124 in the surface
        /// description, so the stream ends at the pixel data.
        /// </summary>
        public void ReadStruct(ref BinaryReader br)
        {
            Magic = new string(br.ReadChars(4));
            dds_SurfaceDesc.ReadStruct(ref br);
        }

        /// <summary>
        /// Magic and the nested Reserved1 array must be set first, as Generate does; otherwise the
        /// write throws on null.
        /// </summary>
        public void WriteStruct(ref BinaryWriter br)
        {
            br.Write(Magic.ToCharArray());
            dds_SurfaceDesc.WriteStruct(ref br);
        }

        /// <summary>
        /// Run this on a fresh header, because the nested Generate methods add flag bits onto
        /// whatever the flag fields already hold.
        /// </summary>
        public void Generate(ref BitmapChunk bi)
        {
            Magic = "DDS ";            
            
            dds_SurfaceDesc.Generate(ref bi);
        }

    }

    /// <summary>
    /// DDS Surface Structure
    /// </summary>
    public struct DDS_SurfaceDesc
    {
        /// <summary>
        /// Fields follow the on-disk order and add up to 124 bytes: seven ints (28), eleven
        /// reserved ints (44), pixel format (32), caps (16) and one int (4).
        /// </summary>
        public int size_of_structure;
        public int flags;
        public int height;
        public int width;
        public int PitchOrLinearSize;
        public int depth;
        public int MipMapCount;
        /// <summary>
        /// WriteStruct indexes 0 to 10 without checking the length, so this must hold eleven ints.
        /// </summary>
        public int[] Reserved1;
        public DDS_PixelFormat dds_PixelFormat;
        public DDS_Caps dds_Caps;
        public int Reserved2;

        public void ReadStruct(ref BinaryReader br)
        {
            size_of_structure = br.ReadInt32();
            flags = br.ReadInt32();
            height = br.ReadInt32();
            width = br.ReadInt32();
            PitchOrLinearSize = br.ReadInt32();
            depth = br.ReadInt32();
            MipMapCount = br.ReadInt32();
            Reserved1 = new int[11];
            for (int i = 0; i < 11; i++)
                Reserved1[i] = br.ReadInt32();            
            dds_PixelFormat.ReadStruct(ref br);
            dds_Caps.ReadStruct(ref br);
            Reserved2 = br.ReadInt32();
        }

        public void WriteStruct(ref BinaryWriter bw)
        {
            bw.Write(size_of_structure);
            bw.Write(flags);
            bw.Write(height);
            bw.Write(width);
            bw.Write(PitchOrLinearSize);
            bw.Write(depth);
            bw.Write(MipMapCount);
            for (int i = 0; i < 11; i++)
                bw.Write(Reserved1[i]);
            dds_PixelFormat.WriteStruct(ref bw);
            dds_Caps.WriteStruct(ref bw);
            bw.Write(Reserved2);
        }

        /// <summary>
        /// Adding flags with += acts like OR only because each value is a distinct bit added once,
        /// so flags must start at zero.
        /// </summary>
        public void Generate(ref BitmapChunk bi)
        {
            Reserved1 = new int[11];

            size_of_structure = 124;

            #region Dirty Flags

            flags+=(int)DDSEnum.DDSD_CAPS;
            flags+=(int)DDSEnum.DDSD_PIXELFORMAT;
            flags+=(int)DDSEnum.DDSD_WIDTH;
            flags+=(int)DDSEnum.DDSD_HEIGHT;

            // Compressed formats get the linear-size flag and all others get the pitch flag.
            switch (bi.BitmapFormat)
            {
                case BitmapFormat.DXT1:
                case BitmapFormat.DXT3:
                case BitmapFormat.DXT5:
                    flags+=(int)DDSEnum.DDSD_LINEARSIZE;
                    break;
                default:
                    flags+=(int)DDSEnum.DDSD_PITCH;
                    break;
            }

            #endregion

            height = bi.Height;
            width = bi.Width;

            // Bits per pixel. Formats not listed, DXT included, keep 0, so PitchOrLinearSize comes
            // out 0 for them.
            int bitdepth = 0;
            switch (bi.BitmapFormat)
            {
                case BitmapFormat.R5G6B5:
                case BitmapFormat.A1R5G5B5:
                case BitmapFormat.A4R4G4B4:
                    bitdepth = 16; break;
                case BitmapFormat.X8R8G8B8:
                case BitmapFormat.A8R8G8B8:
                case BitmapFormat.P8:
                    bitdepth = 32; break;
            }

            // For example, width 256 in A8R8G8B8 gives 256 * (32 / 8) = 1024 bytes per row.
            PitchOrLinearSize = bi.Width * (bitdepth / 8);

            depth = 0;

            // A count of 0 leaves the mip-map flag off, both here and in the caps.
            MipMapCount = bi.MipMapCount;
            if (MipMapCount > 0)
                flags+=(int)DDSEnum.DDSD_MIPMAPCOUNT;

            // Both calls read the chunk only: the pixel format uses its format, and the caps use
            // its mip count.
            dds_PixelFormat.Generate(bi);
            dds_Caps.Generate(ref bi);
        }
    }
    public struct DDS_PixelFormat
    {
        public int size;
        public int Flags;
        public string FourCC;
        public int RGBBitCount;
        public int RBitMask;
        public int GBitMask;
        public int BBitMask;
        public int RGBAlphaBitMask;

        public void ReadStruct(ref BinaryReader br)
        {
            size = br.ReadInt32();
            Flags = br.ReadInt32();
            FourCC = new string(br.ReadChars(4));
            RGBBitCount = br.ReadInt32();
            RBitMask = br.ReadInt32();
            GBitMask = br.ReadInt32();
            BBitMask = br.ReadInt32();
            RGBAlphaBitMask = br.ReadInt32();
        }

        public void WriteStruct(ref BinaryWriter bw)
        {
            bw.Write(size);
            bw.Write(Flags);
            bw.Write(FourCC.ToCharArray());
            bw.Write(RGBBitCount);
            bw.Write(RBitMask);
            bw.Write(GBitMask);
            bw.Write(BBitMask);
            bw.Write(RGBAlphaBitMask);
        }

        /// <summary>
        /// Three switches run on the same format. The first picks a compressed FourCC or plain RGB,
        /// the second sets the bit count and alpha flag, and the third sets the channel masks.
        /// </summary>
        public void Generate(BitmapChunk bi)
        {
            size = 32;            

            #region DDS Format & Flags

            Flags = 0;
            switch (bi.BitmapFormat)
            {
                case BitmapFormat.DXT1:
                    FourCC = "DXT1";
                    Flags += (int)DDSEnum.DDPF_FOURCC;
                    break;
                case BitmapFormat.DXT3:
                    FourCC = "DXT3";
                    Flags += (int)DDSEnum.DDPF_FOURCC;
                    break;
                case BitmapFormat.DXT5:
                    FourCC = "DXT5";
                    Flags += (int)DDSEnum.DDPF_FOURCC;
                    break;
                default:
                    // Uncompressed formats write four zero characters, which keeps the field four
                    // bytes wide.
                    FourCC = "\0\0\0\0";
                    Flags += (int)DDSEnum.DDPF_RGB;
                    break;
            }

            switch (bi.BitmapFormat)
            {
                case BitmapFormat.R5G6B5:
                    RGBBitCount = 16;
                    break;
                case BitmapFormat.A1R5G5B5:
                case BitmapFormat.A4R4G4B4:
                    RGBBitCount = 16;
                    Flags += (int)DDSEnum.DDPF_ALPHAPIXELS;
                    break;
                case BitmapFormat.X8R8G8B8:
                    RGBBitCount = 32;
                    break;
                case BitmapFormat.A8R8G8B8:
                // P8 gets the same bit count, alpha flag and masks as A8R8G8B8.
                case BitmapFormat.P8:
                    Flags += (int)DDSEnum.DDPF_ALPHAPIXELS;
                    RGBBitCount = 32;
                    break;
                default:
                    RGBBitCount = 0;
                    break;
            }

            switch (bi.BitmapFormat)
            {
                case BitmapFormat.R5G6B5:
                    // 63488, 2016 and 31 are 0xF800, 0x07E0 and 0x001F: 5 red, 6 green and 5 blue
                    // bits of a 16-bit pixel.
                    RBitMask = 63488;
                    GBitMask = 2016;
                    BBitMask = 31;
                    RGBAlphaBitMask = 0;
                    break;
                case BitmapFormat.A1R5G5B5:
                    // These are 0x7C00, 0x03E0 and 0x001F with alpha 0x8000: five bits per colour
                    // plus one alpha bit.
                    RBitMask = 31744;
                    GBitMask = 992;
                    BBitMask = 31;
                    RGBAlphaBitMask = 32768;
                    break;
                case BitmapFormat.A4R4G4B4:
                    // These are 0x0F00, 0x00F0 and 0x000F with alpha 0xF000: four bits per
                    // channel.
                    RBitMask = 3840;
                    GBitMask = 240;
                    BBitMask = 15;
                    RGBAlphaBitMask = 61440;
                    break;
                case BitmapFormat.X8R8G8B8:
                    // These are 0xFF0000, 0xFF00 and 0xFF: one byte per colour channel.
                    RBitMask = 16711680;
                    GBitMask = 65280;
                    BBitMask = 255;
                    RGBAlphaBitMask = 0;
                    break;
                case BitmapFormat.A8R8G8B8:
                case BitmapFormat.P8:
                    RBitMask = 16711680;
                    GBitMask = 65280;
                    BBitMask = 255;
                    // Parsing "FF000000" as hex yields -16777216, the int whose bit pattern is
                    // 0xFF000000.
                    RGBAlphaBitMask = Int32.Parse("FF000000",System.Globalization.NumberStyles.HexNumber);
                    break;
                default:
                    RBitMask = 0;
                    GBitMask = 0;
                    BBitMask = 0;
                    RGBAlphaBitMask = 0;
                    break;
            }

            #endregion
        }

    }
    /// <summary>
    /// Occupies 16 bytes: two caps ints and two reserved ints.
    /// </summary>
    public struct DDS_Caps
    {
        public int caps1;
        public int caps2;
        public int[] Reserved;

        public void ReadStruct(ref BinaryReader br)
        {
            caps1 = br.ReadInt32();
            caps2 = br.ReadInt32();
            Reserved = new int[2];
            Reserved[0] = br.ReadInt32();
            Reserved[1] = br.ReadInt32();
        }

        /// <summary>
        /// The reserved slots are written as zeros whatever Reserved holds, so a generated Caps
        /// with a null Reserved can still be written.
        /// </summary>
        public void WriteStruct(ref BinaryWriter bw)
        {
            bw.Write(caps1);
            bw.Write(caps2);
            bw.Write(0);
            bw.Write(0);
        }

        /// <summary>
        /// COMPLEX is added even when there are no mip maps. Because caps1 is added to, this needs
        /// a fresh struct.
        /// </summary>
        public void Generate(ref BitmapChunk b2)
        {
            caps1+=(int)DDSEnum.DDSCAPS_TEXTURE;
            if (b2.MipMapCount > 0)
                caps1+=(int)DDSEnum.DDSCAPS_MIPMAP;
            caps1+=(int)DDSEnum.DDSCAPS_COMPLEX;
            caps2 = 0;
        }
    }

    public class DDS
    {
        /// <summary>
        /// FileMode.Create truncates an existing file. The writer opens before decoding, so if
        /// Decode throws, the finally closes a file left empty.
        /// </summary>
        public static void Extract(Map map, BitmapChunk Chunk, string Path)
        {
            BinaryWriter bw  = new BinaryWriter(new FileStream(Path,FileMode.Create, FileAccess.Write, FileShare.Write));
            try
            {
            byte[] data = Bitmap.Decode(map, Chunk);

            DDS_Header dds_Header = new DDS_Header();
            dds_Header.Generate(ref Chunk);

            dds_Header.WriteStruct(ref bw);

            bw.Write(data);
            }
            finally { bw.Close(); }
        }

        public static void Inject(Map map, BitmapChunk Chunk, string Path)
        {
            // Captured before SourceData is replaced, so the old and new sizes can be compared.
            int oldlength = Chunk.SourceData.Length;

            BinaryReader br = new BinaryReader(new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read));
            try
            {
            DDS_Header dds = new DDS_Header();
            // The parsed header only advances the reader; none of its fields are used.
            dds.ReadStruct(ref br);

            br.BaseStream.Position = 128;
            Chunk.SourceData = br.ReadBytes((int)(br.BaseStream.Length - 128));
            // Encode sees the chunk with the raw DDS bytes already in SourceData and replaces them
            // with its result.
            Chunk.SourceData = Bitmap.Encode(map, Chunk);
            }
            finally { br.Close(); }

            byte[] temp;
            int length = 0;
            int padding = 0;

            // For example, with 0x2000 old bytes and 0x1800 new ones, internal data is overwritten
            // at LOD1 and 0x800 zero bytes fill the rest of the old region. A larger result throws
            // after SourceData has already been replaced.
            if (oldlength >= Chunk.SourceData.Length)
            {
                if (Chunk.RawLocation == RawLocation.Internal)
                {
                    map.bw.BaseStream.Position = Chunk.LOD1;
                    map.bw.Write(Chunk.SourceData);
                    byte[] pad = new byte[oldlength - Chunk.SourceData.Length];
                    map.bw.Write(pad);
                }
                else
                {
                    // Everything from the index offset to the end is held in memory. The new data
                    // and padding are written at the old index offset, then the held bytes follow,
                    // shifted forward by length.
                    map.br.BaseStream.Position = map.Header.IndexOffset;
                    temp = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));

                    map.bw.BaseStream.Position = map.Header.IndexOffset;
                    Chunk.LOD1 = (int)map.bw.BaseStream.Position;
                    map.bw.Write(Chunk.SourceData);
                    padding = map.Padding();
                    map.bw.Write(new byte[padding]);
                    map.bw.Write(temp);
                    length = Chunk.SourceData.Length + padding;

                    map.Header.IndexOffset += length;

                    // Offset 8 gets the new file length; skipping 4 bytes after that write lands
                    // at offset 16, which gets the new index offset.
                    map.bw.BaseStream.Position = 8;
                    map.bw.Write((Int32)map.bw.BaseStream.Length);
                    map.bw.BaseStream.Position += 4;
                    map.bw.Write((Int32)map.Header.IndexOffset);

                    // Index and tag offsets moved with the shift, so both are reread and the
                    // selected tag is looked up again by identifier to get its current meta
                    // offset.
                    map.Index.Read(map);
                    map.TagHandler.Read(map);
                    map.SelectedTag = map.FindTag(map.SelectedTag.Identifier);

                    // The reflexive read from meta offset 68 supplies the Translation that the
                    // following writes are based on.
                    map.br.BaseStream.Position = map.SelectedTag.MetaOffset + 68;
                    Reflexive r = new Reflexive();
                    r.Read(map, true);

                    // Width, height and depth are written back to back, starting at Translation+4.
                    map.bw.BaseStream.Position = r.Translation+4;
                    map.bw.Write(Chunk.Width);
                    map.bw.Write(Chunk.Height);
                    map.bw.Write(Chunk.Depth);
                    map.bw.BaseStream.Position = r.Translation + 28;
                    // +28 holds the raw data offset and +52 holds its size. Both must match the
                    // newly written data.
                    map.bw.Write(Chunk.LOD1);
                    map.bw.BaseStream.Position = r.Translation + 52;
                    map.bw.Write(Chunk.SourceData.Length);
                }
            }
            else { throw new NotImplementedException("Not Implamented yet, make Texture the same size"); }
        }

        /// <summary>
        /// Does the same insertion as Inject's external branch, but writes SourceData without
        /// encoding and leaves width, height and depth untouched. LOD1 is a local here, so the
        /// chunk's own LOD1 is not updated.
        /// </summary>
        public static void Internalize(Map map, BitmapChunk Chunk)
        {
            map.br.BaseStream.Position = map.Header.IndexOffset;
            byte[] temp = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));

            map.bw.BaseStream.Position = map.Header.IndexOffset;
            int LOD1 = (int)map.bw.BaseStream.Position;
            map.bw.Write(Chunk.SourceData);
            int padding = map.Padding();
            map.bw.Write(new byte[padding]);
            map.bw.Write(temp);
            // For example, index offset 0x100000 with 0x5000 bytes of data and 0x200 of padding
            // moves to 0x105200.
            map.Header.IndexOffset += Chunk.SourceData.Length + padding;

            map.bw.BaseStream.Position = 8;
            map.bw.Write((Int32)map.bw.BaseStream.Length);
            map.bw.BaseStream.Position += 4;
            map.bw.Write((Int32)map.Header.IndexOffset);

            map.Index.Read(map);
            map.TagHandler.Read(map);
            map.SelectedTag = map.FindTag(map.SelectedTag.Identifier);

            map.br.BaseStream.Position = map.SelectedTag.MetaOffset + 68;
            Reflexive r = new Reflexive();
            r.Read(map, true);

            map.bw.BaseStream.Position = r.Translation + 28;
            map.bw.Write(LOD1);
            map.bw.BaseStream.Position = r.Translation + 52;
            map.bw.Write(Chunk.SourceData.Length);
        }
    }
}
