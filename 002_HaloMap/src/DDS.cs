/*
 * Converts bitmap data between the map's BitmapChunk records and standalone DDS files. The three
 * structs mirror the DDS surface description, pixel format and caps blocks; each reads or writes
 * itself field by field in file order, or is generated from a BitmapChunk. Extract decodes a chunk
 * and writes a header and then the pixels. Inject parses a DDS file, encodes its pixels into the
 * chunk and writes them into the map, moving later data when the new data is larger or stored
 * externally. Internalize appends a chunk's data just before the index. After any move, the map's
 * index and tag list are re-read and the selected tag is looked up again.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
namespace HaloMap
{
    /// <summary>
    /// Field order is the on-disk order, and ReadStruct and WriteStruct walk it the same way, so a
    /// field change must be made in both. The sizes add up to 124 bytes: seven Int32s (28), eleven
    /// reserved Int32s (44), the 32-byte pixel format, the 16-byte caps and one reserved Int32.
    /// </summary>
    public struct DDS_SurfaceDesc
    {
        public Int32 size_of_structure;
        public Int32 flags;
        public Int32 height;
        public Int32 width;
        public Int32 PitchOrLinearSize;
        public Int32 depth;
        public Int32 MipMapCount;
        public Int32[] Reserved1;
        public DDS_PixelFormat dds_PixelFormat;
        public DDS_Caps dds_Caps;
        public Int32 Reserved2;
        public void ReadStruct(ref BinaryReader br)
        {
            size_of_structure = br.ReadInt32();
            flags = br.ReadInt32();
            height = br.ReadInt32();
            width = br.ReadInt32();
            PitchOrLinearSize = br.ReadInt32();
            depth = br.ReadInt32();
            MipMapCount = br.ReadInt32();
            // A default struct has a null array, so one is allocated on each read, always with
            // exactly 11 entries.
            Reserved1 = new Int32[11];
            for(int i = 0; i < 11;i++)
            Reserved1[i] = br.ReadInt32();
            // These are struct fields, so calling methods on them fills the fields in place rather
            // than copies.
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
            // Requires Reserved1 to hold at least 11 entries; ReadStruct or Generate provides
            // them.
            for (int i = 0; i < 11; i++)
                bw.Write(Reserved1[i]);
            dds_PixelFormat.WriteStruct(ref bw);
            dds_Caps.WriteStruct(ref bw);
            bw.Write(Reserved2);
        }
        /// <summary>
        /// Fills the description from a chunk. Bits are added with +=, so flags is assumed to start
        /// at zero; each bit is then added once and the sum equals their bitwise OR.
        /// </summary>
        public void Generate(ref BitmapChunk bi)
        {
            // WriteStruct writes all 11 entries, so a zeroed array must exist even for a generated
            // header.
            Reserved1 = new Int32[11];
            size_of_structure = 124;
            // Under the DDS format, these are the caps, pixel-format, height and width bits that
            // every header carries.
            flags += 0x00000001;
            flags += 0x00001000;
            flags += 0x00000002;
            flags += 0x00000004;
            // Block-compressed formats get the linear-size bit, and every other format gets the
            // pitch bit.
            switch (bi.BitmapFormat)
            {
                case BitmapFormat.DXT1:
                case BitmapFormat.DXT3:
                case BitmapFormat.DXT5:
                    flags += 0x00080000;
                    break;
                default:
                    flags += 0x00000008;
                    break;
            }
            height = bi.Height;
            width = bi.Width;
            // DXT formats, and any format not listed, leave BPP at 0, so the pitch becomes 0.
            int BPP = 0;
            switch (bi.BitmapFormat)
            {
                case BitmapFormat.R5G6B5:
                case BitmapFormat.A1R5G5B5:
                case BitmapFormat.A4R4G4B4:
                    BPP = 16;
                    break;
                case BitmapFormat.X8R8G8B8:
                case BitmapFormat.A8R8G8B8:
                // P8 is described as 32 bits per pixel, which matches the A8R8G8B8 masks that
                // DDS_PixelFormat.Generate gives it.
                case BitmapFormat.P8:
                    BPP = 32;
                    break;
                default:
                    break;
            }
            // Example: a width of 256 in A8R8G8B8 gives 256 * 4 = 1024 bytes per row; in R5G6B5 it
            // gives 512.
            PitchOrLinearSize = bi.Width * (BPP/8);
            depth = 0;
            MipMapCount = bi.MipMapCount;
            // The mipmap-count bit is added only when the chunk has mipmaps.
            if (MipMapCount > 0) flags += 0x00020000;
            dds_PixelFormat.Generate(bi);
            dds_Caps.Generate(ref bi);
        }
    }
    /// <summary>
    /// The 32-byte pixel format block. Format is not part of the file: ReadStruct derives it, and
    /// WriteStruct does not write it.
    /// </summary>
    public struct DDS_PixelFormat
    {
        public Int32 size;
        public Int32 Flags;
        public string FourCC;
        public BitmapFormat Format;
        public Int32 RGBBitCount;
        public Int32 RBitMask;
        public Int32 GBitMask;
        public Int32 BBitMask;
        public Int32 RGBAlphaBitMask;
        public void ReadStruct(ref BinaryReader br)
        {
            size = br.ReadInt32();
            Flags = br.ReadInt32();
            // Reads four chars through the reader's encoding; a FourCC is ASCII, so this consumes
            // four bytes.
            FourCC = new string(br.ReadChars(4));
            RGBBitCount = br.ReadInt32();
            RBitMask = br.ReadInt32();
            GBitMask = br.ReadInt32();
            BBitMask = br.ReadInt32();
            RGBAlphaBitMask = br.ReadInt32();
            // Masks are matched exactly. A layout that matches none leaves Format at its previous
            // value, which for a fresh struct is the enum's default.
            if (RGBBitCount == 16)
            {
                if (RBitMask == 0xF800 && GBitMask == 0x07E0 && BBitMask == 0x001F)
                {
                    Format = BitmapFormat.R5G6B5;
                }
                else if (RBitMask == 0x7C00 && GBitMask == 0x03E0 && BBitMask == 0x001F)
                {
                    // Only the colour masks are compared, so this branch is taken whatever the
                    // alpha mask holds.
                    Format = BitmapFormat.A1R5G5B5;
                }
                else if (RBitMask == 0x0F00 && GBitMask == 0x00F0 && BBitMask == 0x000F)
                {
                    Format = BitmapFormat.A4R4G4B4;
                }
            }
            else if (RGBBitCount == 32)
            {
                // The two 32-bit layouts are told apart only by the alpha mask: zero gives
                // X8R8G8B8 and FF000000 gives A8R8G8B8.
                if (RBitMask == 0x00FF0000 && GBitMask == 0x0000FF00 && BBitMask == 0x000000FF && RGBAlphaBitMask == 0x00000000)
                {
                    Format = BitmapFormat.X8R8G8B8;
                }
                else if (RBitMask == 0x00FF0000 && GBitMask == 0x0000FF00 && BBitMask == 0x000000FF && RGBAlphaBitMask == Int32.Parse("FF000000", System.Globalization.NumberStyles.HexNumber))
                {
                    Format = BitmapFormat.A8R8G8B8;
                }
            }
            // Flags must equal the FourCC bit exactly; if it is combined with any other bit, this
            // switch is skipped. A matching FourCC overrides the mask-based result above. DXT2 and
            // DXT4 fold into DXT3 and DXT5, and unknown codes leave Format as it was.
            if (Flags == 0x00000004)
            {
                switch (FourCC)
                {
                    case "DXT1":
                        Format = BitmapFormat.DXT1;
                        break;
                    case "DXT2":
                    case "DXT3":
                        Format = BitmapFormat.DXT3;
                        break;
                    case "DXT4":
                    case "DXT5":
                        Format = BitmapFormat.DXT5;
                        break;
                }
            }
        }
        public void WriteStruct(ref BinaryWriter bw)
        {
            bw.Write(size);
            bw.Write(Flags);
            // Writes the chars through the writer's encoding; four one-byte chars keep the block
            // at 32 bytes.
            bw.Write(FourCC.ToCharArray());
            bw.Write(RGBBitCount);
            bw.Write(RBitMask);
            bw.Write(GBitMask);
            bw.Write(BBitMask);
            bw.Write(RGBAlphaBitMask);
        }

        /// <summary>
        /// Sets every field except Format from the chunk's format. Flags is zeroed first, so unlike
        /// the other Generate methods this one does not depend on prior state.
        /// </summary>
        public void Generate(BitmapChunk bi)
        {
            size = 32;
            Flags = 0;
            switch (bi.BitmapFormat)
            {
                case BitmapFormat.DXT1:
                    FourCC = "DXT1";
                    Flags += 0x00000004;
                    break;
                case BitmapFormat.DXT3:
                    FourCC = "DXT3";
                    Flags += 0x00000004;
                    break;
                case BitmapFormat.DXT5:
                    FourCC = "DXT5";
                    Flags += 0x00000004;
                    break;
                default:
                    // Uncompressed formats write four zero bytes as the FourCC and take the RGB
                    // bit instead of the FourCC bit.
                    FourCC = "\0\0\0\0";
                    Flags += 0x00000040;
                    break;
            }
            // Formats with an alpha channel also get the alpha-pixels bit; P8 is treated as 32-bit
            // with alpha.
            switch (bi.BitmapFormat)
            {
                case BitmapFormat.R5G6B5:
                    RGBBitCount = 16;
                    break;
                case BitmapFormat.A1R5G5B5:
                case BitmapFormat.A4R4G4B4:
                    RGBBitCount = 16;
                    Flags += 0x00000001;
                    break;
                case BitmapFormat.X8R8G8B8:
                    RGBBitCount = 32;
                    break;
                case BitmapFormat.A8R8G8B8:
                case BitmapFormat.P8:
                    Flags += 0x00000001;
                    RGBBitCount = 32;
                    break;
                // DXT formats land here, with no bit count and, below, all-zero masks.
                default:
                    RGBBitCount = 0;
                    break;
            }
            switch (bi.BitmapFormat)
            {
                case BitmapFormat.R5G6B5:
                    RBitMask = 0xF800;
                    GBitMask = 0x07E0;
                    BBitMask = 0x001F;
                    RGBAlphaBitMask = 0x00000000;
                    break;
                case BitmapFormat.A1R5G5B5:
                    RBitMask = 0x7C00;
                    GBitMask = 0x03E0;
                    BBitMask = 0x001F;
                    RGBAlphaBitMask = 0x00008000;
                    break;
                case BitmapFormat.A4R4G4B4:
                    RBitMask = 0x0F00;
                    GBitMask = 0x00F0;
                    BBitMask = 0x000F;
                    RGBAlphaBitMask = 0x0000F000;
                    break;
                case BitmapFormat.X8R8G8B8:
                    RBitMask = 0x00FF0000;
                    GBitMask = 0x0000FF00;
                    BBitMask = 0x000000FF;
                    RGBAlphaBitMask = 0x00000000;
                    break;
                case BitmapFormat.A8R8G8B8:
                case BitmapFormat.P8:
                    RBitMask = 0x00FF0000;
                    GBitMask = 0x0000FF00;
                    BBitMask = 0x000000FF;
                    // Parsing the hex text gives the Int32 whose bits are FF000000, that is
                    // -16777216; the literal 0xFF000000 is a uint and would need a cast.
                    RGBAlphaBitMask = Int32.Parse("FF000000", System.Globalization.NumberStyles.HexNumber);
                    break;
                default:
                    RBitMask = 0;
                    GBitMask = 0;
                    BBitMask = 0;
                    RGBAlphaBitMask = 0;
                    break;
            }
        }
    }
    /// <summary>
    /// The 16-byte caps block: two caps words and two reserved words.
    /// </summary>
    public struct DDS_Caps
    {
        public Int32 caps1;
        public Int32 caps2;
        public Int32[] Reserved;
        public void ReadStruct(ref BinaryReader br)
        {
            caps1 = br.ReadInt32();
            caps2 = br.ReadInt32();
            Reserved = new Int32[2];
            Reserved[0] = br.ReadInt32();
            Reserved[1] = br.ReadInt32();
        }
        /// <summary>
        /// Zeros are written in place of Reserved, so this also works after Generate, which never
        /// allocates Reserved.
        /// </summary>
        public void WriteStruct(ref BinaryWriter bw)
        {
            bw.Write(caps1);
            bw.Write(caps2);
            bw.Write((Int32)0);
            bw.Write((Int32)0);
        }

        /// <summary>
        /// caps1 bits are added with +=, so a zeroed caps1 is assumed. The texture and complex bits
        /// are always set, and the mipmap bit only when the chunk has mipmaps.
        /// </summary>
        public void Generate(ref BitmapChunk b2)
        {
            caps1 += 0x00001000;
            if (b2.MipMapCount > 0) caps1 += 0x00400000;
            caps1 += 0x00000008;
            caps2 = 0;
        }
    }
    /// <summary>
    /// Static helpers that move bitmap data between DDS files and the open map through map.br and
    /// map.bw.
    /// </summary>
    public class DDS
    {
        public DDS()
        { }
        /// <summary>
        /// Writes the generated header followed by the decoded bitmap bytes. The writer is closed
        /// also when decoding or writing throws.
        /// </summary>
        public static void Extract(Map map, BitmapChunk Chunk, string Path)
        {
            BinaryWriter bw = new BinaryWriter(new FileStream(Path + ".dds", FileMode.Create, FileAccess.Write, FileShare.Write));
            try
            {
            // Decoding runs before anything is written, so a decode failure leaves an empty .dds
            // file rather than a header without pixels.
            byte[] Buff = Bitmap.Decode(map, Chunk);
            DDS_Header dds = new DDS_Header();
            dds.Generate(ref Chunk);
            dds.WriteStruct(ref bw);
            bw.Write(Buff);
            }
            finally { bw.Close(); }
        }
        /// <summary>
        /// Replaces a chunk's pixels with those of a DDS file and writes them into the map.
        /// Internal data that fits overwrites the old data in place. Internal data that grows
        /// shifts everything after it and patches the later bitm pointers. External data is
        /// appended just before the index, whatever its size. In every case, the selected tag's
        /// first bitmap entry is updated afterwards.
        /// </summary>
        public static void Inject(Map map, BitmapChunk Chunk, string Path)
        {
            // Captured before SourceData is replaced, because it decides whether the new data
            // fits.
            int OldLength = Chunk.SourceData.Length;
            BinaryReader br = new BinaryReader(new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read));
            try
            {
            DDS_Header dds = new DDS_Header();
            dds.ReadStruct(ref br);
            // Header values are truncated to 16 bits, so values above 65535 wrap; the flags are
            // copied unchanged apart from that truncation.
            Chunk.Height = (UInt16)dds.dds_SurfaceDesc.height;
            Chunk.Width = (UInt16)dds.dds_SurfaceDesc.width;
            Chunk.MipMapCount = (UInt16)dds.dds_SurfaceDesc.MipMapCount;
            Chunk.Flags = (UInt16)dds.dds_SurfaceDesc.flags;
            Chunk.Depth = (UInt16)dds.dds_SurfaceDesc.depth;
            Chunk.BitmapFormat = dds.dds_SurfaceDesc.dds_PixelFormat.Format;
            // Pixel data starts after the 4-byte signature and the 124-byte description; seeking
            // here makes that hold however far ReadStruct left the stream.
            br.BaseStream.Position = 128;
            Chunk.SourceData = br.ReadBytes((int)(br.BaseStream.Length - 128));
            // Encode sees the new dimensions and format set above, and its output replaces the raw
            // file bytes.
            Chunk.SourceData = Bitmap.Encode(map, Chunk);
            }
            finally { br.Close(); }
            // An equal length counts as fitting.
            if (OldLength >= Chunk.SourceData.Length)
            {
                if (Chunk.RawLocation == RawLocation.Internal)
                {
                    map.bw.BaseStream.Position = Chunk.LOD1;//Move to the LOD1 of said bitmap
                    map.bw.Write(Chunk.SourceData);//Write the new data
                    // Zero fill up to the old length keeps every later offset valid, so nothing
                    // else is rewritten. Example: 4096 old bytes and 2048 new bytes give 2048 zero
                    // bytes of padding.
                    byte[] Pad = new byte[(OldLength) - Chunk.SourceData.Length];
                    map.bw.Write(Pad);
                }
                else
                {
                    // The index and everything after it are buffered. The bitmap is written at the
                    // old IndexOffset, then padding, then the buffered bytes, so the index moves
                    // forward by Added.
                    map.br.BaseStream.Position = map.Header.IndexOffset;
                    byte[] Data = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                    map.bw.BaseStream.Position = map.Header.IndexOffset;
                    // The chunk's new pointer is the old start of the index.
                    Chunk.LOD1 = (Int32)(map.bw.BaseStream.Position);
                    map.bw.Write(Chunk.SourceData);//new bitmap
                    int Pad = map.Padding();//add padding
                    map.bw.Write(new byte[Pad]);
                    map.bw.Write(Data);
                    int Added = Chunk.SourceData.Length + Pad;
                    map.Header.IndexOffset += Added;
                    // The file length is written at offset 8; after skipping four bytes, the new
                    // IndexOffset goes at offset 16.
                    map.bw.BaseStream.Position = 8;
                    map.bw.Write((Int32)map.bw.BaseStream.Length);
                    map.bw.BaseStream.Position += 4;
                    map.bw.Write(map.Header.IndexOffset);
                    // Index and tags are re-read because their offsets moved. SelectedTag is
                    // looked up by identifier so that it refers to the refreshed list.
                    map.Index.Read(map);
                    map.TagHandler.Read(map);
                    map.SelectedTag = map.FindTag(map.SelectedTag.Identifier);

                }
            }
            else
            {
                if (Chunk.RawLocation == RawLocation.Internal)
                {
                    // Everything after the old data (LOD1 + Size1) is buffered and written back
                    // after the new data and padding, so it all shifts by Added.
                    map.br.BaseStream.Position = Chunk.LOD1 + Chunk.Size1 ;
                    byte[] Data = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));               
                    map.bw.BaseStream.Position = Chunk.LOD1;
                    map.bw.Write(Chunk.SourceData);
                    int Pad = map.Padding();
                    map.bw.Write(new byte[Pad]);
                    map.bw.Write(Data);
                    // Added is the size of that shift. Example: 4096 old bytes, 8192 new bytes and
                    // padding 0 give 4096.
                    int Added = Chunk.SourceData.Length - OldLength + Pad;    
                    int IndexChunks = map.FindIndex(map.SelectedTag.Identifier);
                    for (int x = 0; x < map.Tags.Count; x++)
                    {
                        // For each bitm tag, the code reads the reflexive at MetaOffset + 68 +
                        // Added and each 116-byte entry at Translation + Added, with the LOD1 to
                        // LOD3 pointers at +28, +32 and +36.
                        if (map.Tags[x].Class == "bitm")
                        {
                            Tag bitmap = map.Tags[x];
                            Reflexive r = new Reflexive();
                            r.Read(map, bitmap.MetaOffset + 68 + Added, true);
                            for (int i = 0; i < r.ChunkCount; i++)
                            {
                                map.br.BaseStream.Position = r.Translation + i * 116 + 28 + Added;
                                int LOD1 = map.br.ReadInt32();
                                int LOD2 = map.br.ReadInt32();
                                int LOD3 = map.br.ReadInt32();
                                // Only internal pointers past the old data are moved. Pointers
                                // before it, negative ones and external ones are left untouched.
                                if (LOD1 > Chunk.LOD1 && RawData.RawLocator(LOD1) == RawLocation.Internal)
                                {
                                    LOD1 += Added;
                                    map.bw.BaseStream.Position = r.Translation + i * 116 + 28 + Added;
                                    map.bw.Write(LOD1);
                                }
                                if (LOD2 > Chunk.LOD1 && RawData.RawLocator(LOD2) == RawLocation.Internal)
                                {
                                    LOD2 += Added;
                                    map.bw.BaseStream.Position = r.Translation + i * 116 + 28 + Added + 4;
                                    map.bw.Write(LOD2);
                                }
                                if (LOD3 > Chunk.LOD1 && RawData.RawLocator(LOD3) == RawLocation.Internal)
                                {
                                    LOD3 += Added;
                                    map.bw.BaseStream.Position = r.Translation + i * 116 + 28 + Added + 8;
                                    map.bw.Write(LOD3);
                                }
                            }
                        }
                    }
                    map.Header.IndexOffset += Added;
                    map.bw.BaseStream.Position = 8;
                    map.bw.Write((Int32)map.bw.BaseStream.Length);
                    map.bw.BaseStream.Position += 4;
                    map.bw.Write(map.Header.IndexOffset);
                    map.Index.Read(map);
                    map.TagHandler.Read(map);
                    map.SelectedTag = map.FindTag(map.SelectedTag.Identifier);
                }
                else
                {
                    // Same append-before-index path as for external data that fits.
                    map.br.BaseStream.Position = map.Header.IndexOffset;
                    byte[] Data = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                    map.bw.BaseStream.Position = map.Header.IndexOffset;
                    Chunk.LOD1 = (Int32)(map.bw.BaseStream.Position);
                    map.bw.Write(Chunk.SourceData);//new bitmap
                    int Pad = map.Padding();//add padding
                    map.bw.Write(new byte[Pad]);
                    map.bw.Write(Data);
                    int Added = Chunk.SourceData.Length + Pad;
                    map.Header.IndexOffset += Added;
                    map.bw.BaseStream.Position = 8;
                    map.bw.Write((Int32)map.bw.BaseStream.Length);
                    map.bw.BaseStream.Position += 4;
                    map.bw.Write(map.Header.IndexOffset);
                    map.Index.Read(map);
                    map.TagHandler.Read(map);
                    map.SelectedTag = map.FindTag(map.SelectedTag.Identifier);
                }
            }
            //updating the bitmap info is outside the if else ladder cuz it should work for both conditions
            map.br.BaseStream.Position = map.SelectedTag.MetaOffset + 68;
            // This reads the reflexive at MetaOffset + 68 of the refreshed tag from the reader
            // position. Only its first entry is updated, whichever chunk was injected.
            Reflexive r2 = new Reflexive();
            r2.Read(map, true);
            map.bw.BaseStream.Position = r2.Translation + 4;
            // Width, height and depth start at entry +4. The type is skipped, then the format
            // is written at +12; the flags at +14 are kept.
            map.bw.Write(Chunk.Width);
            map.bw.Write(Chunk.Height);
            map.bw.Write(Chunk.Depth);
            map.bw.BaseStream.Position += 2;
            map.bw.Write((UInt16)Chunk.BitmapFormat);
            // The pointer to the data goes at +28 and its length at +52; for data that fit in
            // place, LOD1 is unchanged.
            map.bw.BaseStream.Position = r2.Translation + 28;
            map.bw.Write(Chunk.LOD1);
            map.bw.BaseStream.Position = r2.Translation + 52;
            map.bw.Write(Chunk.SourceData.Length);

        }
        /// <summary>
        /// Places a chunk's data just before the index, in the same way Inject places external
        /// data, then points the selected tag's first bitmap entry at it.
        /// </summary>
        public static void Internalize(Map map, BitmapChunk Chunk)
        {
            map.br.BaseStream.Position = map.Header.IndexOffset;
            byte[] Data = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
            map.bw.BaseStream.Position = map.Header.IndexOffset;
            // Location is the old start of the index, where the data lands.
            int Location = (int)map.bw.BaseStream.Position;
            map.bw.Write(Chunk.SourceData);//new bitmap
            int Pad = map.Padding();//add padding
            map.bw.Write(new byte[Pad]);
            map.bw.Write(Data);
            map.Header.IndexOffset += Chunk.SourceData.Length + Pad;
            map.bw.BaseStream.Position = 8;
            map.bw.Write((Int32)map.bw.BaseStream.Length);
            map.bw.BaseStream.Position += 4;
            map.bw.Write(map.Header.IndexOffset);
            map.Index.Read(map);
            map.TagHandler.Read(map);
            map.SelectedTag = map.FindTag(map.SelectedTag.Identifier);
            map.br.BaseStream.Position = map.SelectedTag.MetaOffset + 68;
            Reflexive r2 = new Reflexive();
            r2.Read(map, true);
            // The first pointer gets Location and the next two get -1; at +52 the size is written
            // and the two words after it are zeroed.
            map.bw.BaseStream.Position = r2.Translation + 28;
            map.bw.Write(Location);      
            map.bw.Write(-1);
            map.bw.Write(-1);
            map.bw.BaseStream.Position = r2.Translation + 52;
            map.bw.Write(Chunk.SourceData.Length);
            map.bw.Write(0);
            map.bw.Write(0);
        }
            
        }
    }
