using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace HaloMap
{
    public class RawData
    {
        /// <summary>
        /// Rewrites Offset in place to its low 30 bits. A stored -1 comes back as 0x3FFFFFFF and is
        /// reported as SingleplayerShared, so a -1 check after this call never matches; test for
        /// 0x3FFFFFFF instead.
        /// </summary>
        public static RawLocation RawLocator(ref Int32 Offset)
        {
            // Offset is an int and 0xC0000000 a uint, so both widen to long, and a negative Offset
            // sign-extends; the mask keeps only bits 30 and 31, so Temp always equals one of the
            // four case values. Example: 0x80001000 gives Temp 0x80000000 (Shared) and leaves
            // Offset as 0x1000; 0x40000200 gives Mainmenu and 0x200.
            Int64 Temp = Offset & 0xC0000000;
            // Going through UInt32 masks the raw 32-bit pattern, so the result lies in
            // 0..0x3FFFFFFF and is never negative.
            Offset = (Int32)((UInt32)Offset & 0x3FFFFFFF);

            switch (Temp)
            {
                case 0x00000000: return RawLocation.Internal;                                                  
                case 0x80000000: return RawLocation.Shared;                                        
                case 0xC0000000: return RawLocation.SingleplayerShared;                       
                case 0x40000000: return RawLocation.Mainmenu;                                      
                default: return RawLocation.Unknown;
            }
        }
        /// <summary>
        /// Same classification, but the caller's value is not changed, so its top bits stay:
        /// 0x80001000 is reported as Shared and is still 0x80001000 afterwards.
        /// </summary>
        public static RawLocation RawLocator(Int32 Offset)
        {
            Int64 Temp = Offset & 0xC0000000;

            switch (Temp)
            {
                case 0x00000000: return RawLocation.Internal;
                case 0x80000000: return RawLocation.Shared;
                case 0xC0000000: return RawLocation.SingleplayerShared;
                case 0x40000000: return RawLocation.Mainmenu;
                default: return RawLocation.Unknown;
            }
        }
    }

    /// <summary>
    /// Reads the 116-byte entries of the reflexive found 68 bytes into a tag's meta into RawChunks,
    /// and fetches each entry's LOD1 data block.
    /// </summary>
    public static class BitmapRaw
    {
        public static List<BitmapChunk> RawChunks = new List<BitmapChunk>();

        /// <summary>
        /// Cuts the requested length to the bytes left in the stream. With a 1000-byte stream at
        /// position 900, a size of 500 reads 100 bytes. If the position is past the end, remaining
        /// is negative, Math.Max turns it into 0, and the result is an empty array.
        /// </summary>
        private static byte[] ReadRaw(BinaryReader reader, Int32 size)
        {
            Int64 remaining = reader.BaseStream.Length - reader.BaseStream.Position;
            if (size > remaining)
                size = (Int32)Math.Max(0, remaining);
            return reader.ReadBytes(size);
        }
        /// <summary>
        /// Positions map.br at the reflexive in the selected tag's meta; Reflexive.Read then
        /// supplies ChunkCount and Translation, the entry count and the map.br position of the
        /// first entry.
        /// </summary>
        public static void Read(Map map)
        {
            // Because the list is cleared before any reading, an exception partway through leaves
            // only the entries added so far.
            BitmapRaw.RawChunks.Clear();
            map.br.BaseStream.Position = map.SelectedTag.MetaOffset + 68;
            Reflexive BitmapData = new Reflexive();
            BitmapData.Read(map, true);

            for (Int32 i = 0; i < BitmapData.ChunkCount; i++)
            {
                BitmapChunk Chunk = new BitmapChunk();
                // Each entry is reached by an absolute seek, so a read that runs short in one
                // entry does not shift the next; entry 2 starts at Translation + 232.
                map.br.BaseStream.Position = BitmapData.Translation + (116 * i);

                // Entry layout as read: a 4-character class, ten 16-bit fields, 4 skipped bytes,
                // three LOD offsets, 12 skipped bytes and three sizes.
                Chunk.Class = map.br.ReadChars(4);
                Chunk.Width = map.br.ReadUInt16();
                Chunk.Height = map.br.ReadUInt16();
                Chunk.Depth = map.br.ReadUInt16();
                Chunk.BitmapType = map.br.ReadUInt16();

                Chunk.BitmapFormat = (HaloMap.BitmapFormat)map.br.ReadUInt16();
                Chunk.Flags = map.br.ReadUInt16();

                // Bit 0x8 of Flags sets Swizzle: Flags 0x000C sets it, 0x0004 does not.
                if ((Chunk.Flags & 0x8) == 0x8)
                    Chunk.Swizzle = true;

                Chunk.RegPointX = map.br.ReadUInt16();
                Chunk.RegPointY = map.br.ReadUInt16();
                Chunk.MipMapCount = map.br.ReadUInt16();
                Chunk.PixelOffset = map.br.ReadUInt16();

                map.br.BaseStream.Position += 4;
                Chunk.LOD1 = map.br.ReadInt32();
                Chunk.LOD2 = map.br.ReadInt32();
                Chunk.LOD3 = map.br.ReadInt32();
                map.br.BaseStream.Position += 12;
                Chunk.Size1 = map.br.ReadInt32();
                Chunk.Size2 = map.br.ReadInt32();
                Chunk.Size3 = map.br.ReadInt32();

                // Only LOD1 goes through RawLocator and is rewritten to its 30-bit offset; LOD2
                // and LOD3 keep their stored bits, and their data is not read.
                Chunk.RawLocation = RawData.RawLocator(ref Chunk.LOD1);

                if (Chunk.LOD1 != -1 && Chunk.RawLocation != RawLocation.Internal)
                {
                    // An external location gets its own reader from map.OpenMap, which is closed
                    // once up to Size1 bytes have been read.
                    BinaryReader mapfile = map.OpenMap(Chunk.RawLocation);
                    mapfile.BaseStream.Position = Chunk.LOD1;
                    Chunk.SourceData = ReadRaw(mapfile, Chunk.Size1);
                    mapfile.Close();
                }
                else if (Chunk.LOD1 != -1 && Chunk.RawLocation == RawLocation.Internal)
                {
                    // Internal data is read through map.br itself, which moves its position; the
                    // loop seeks again at the next entry, so this does not affect the loop.
                    map.br.BaseStream.Position = Chunk.LOD1;
                    Chunk.SourceData = ReadRaw(map.br, Chunk.Size1);
                }

                BitmapRaw.RawChunks.Add(Chunk);
            }
        }
        /// <summary>
        /// Reads the same 116-byte entries for the given tag and writes every field to
        /// Location.Rawxml as it goes. It then writes the LOD1 blocks back to back into
        /// Location.Raw, and RawChunks is left holding the decoded entries.
        /// </summary>
        public static void Decompile(Map map, Tag tag, string Location)
        {
            // XmlWriter.Create creates Location.Rawxml, or overwrites it if it already exists.
            System.Xml.XmlWriter Reader = System.Xml.XmlWriter.Create(Location + ".Rawxml");
            Reader.WriteStartDocument();

            BitmapRaw.RawChunks.Clear();
            map.br.BaseStream.Position = tag.MetaOffset + 68;
            Reflexive BitmapData = new Reflexive();
            BitmapData.Read(map, true);

            Reader.WriteStartElement("Raw");

            Reader.WriteElementString("RawChunks", BitmapData.ChunkCount.ToString());

            for (Int32 i = 0; i < BitmapData.ChunkCount; i++)
            {
                BitmapChunk Chunk = new BitmapChunk();
                Reader.WriteStartElement("Chunk");
                map.br.BaseStream.Position = BitmapData.Translation + (116 * i);

                // Records where the entry sits relative to the tag's meta: with Translation
                // 0x5000, MetaOffset 0x4F00 and i = 1, the value is 0x100 + 116 = 372.
                Reader.WriteElementString("Offset", ((BitmapData.Translation + (116 * i)) - tag.MetaOffset).ToString());

                Chunk.Class = map.br.ReadChars(4);
                Reader.WriteElementString("Class", new string(Chunk.Class));

                Chunk.Width = map.br.ReadUInt16();
                Reader.WriteElementString("Width", Chunk.Width.ToString());

                Chunk.Height = map.br.ReadUInt16();
                Reader.WriteElementString("Height", Chunk.Height.ToString());

                Chunk.Depth = map.br.ReadUInt16();
                Reader.WriteElementString("Depth", Chunk.Depth.ToString());

                Chunk.BitmapType = map.br.ReadUInt16();
                Reader.WriteElementString("Type", Chunk.BitmapType.ToString());

                Chunk.BitmapFormat = (BitmapFormat)map.br.ReadUInt16();
                Reader.WriteElementString("Format", Chunk.BitmapFormat.ToString());

                Chunk.Flags = map.br.ReadUInt16();
                Reader.WriteElementString("Flags", Chunk.Flags.ToString());

                if ((Chunk.Flags & 0x8) == 0x8)
                    Chunk.Swizzle = true;
                Reader.WriteElementString("Swizzel", Chunk.Swizzle.ToString());

                Chunk.RegPointX = map.br.ReadUInt16();
                Reader.WriteElementString("RegPointX", Chunk.RegPointX.ToString());

                Chunk.RegPointY = map.br.ReadUInt16();
                Reader.WriteElementString("RegPointY", Chunk.RegPointY.ToString());

                Chunk.MipMapCount = map.br.ReadUInt16();
                Reader.WriteElementString("MipMapCount", Chunk.MipMapCount.ToString());

                Chunk.PixelOffset = map.br.ReadUInt16();
                Reader.WriteElementString("PixelOffset", Chunk.PixelOffset.ToString());

                map.br.BaseStream.Position += 4;

                Chunk.LOD1 = map.br.ReadInt32();
                // LOD1 is written before RawLocator masks it, so the XML keeps the stored value
                // with its location bits; the decoded location is written separately under
                // Location.
                Reader.WriteElementString("LOD1", Chunk.LOD1.ToString());

                Chunk.LOD2 = map.br.ReadInt32();
                Reader.WriteElementString("LOD2", Chunk.LOD2.ToString());

                Chunk.LOD3 = map.br.ReadInt32();
                Reader.WriteElementString("LOD3", Chunk.LOD3.ToString());

                map.br.BaseStream.Position += 12;

                Chunk.Size1 = map.br.ReadInt32();
                Reader.WriteElementString("Size1", Chunk.Size1.ToString());

                Chunk.Size2 = map.br.ReadInt32();
                Reader.WriteElementString("Size2", Chunk.Size2.ToString());

                Chunk.Size3 = map.br.ReadInt32();
                Reader.WriteElementString("Size3", Chunk.Size3.ToString());

                Chunk.RawLocation = RawData.RawLocator(ref Chunk.LOD1);

                Reader.WriteElementString("Location", Chunk.RawLocation.ToString());

                if (Chunk.LOD1 != 0x3FFFFFFF && Chunk.RawLocation != RawLocation.Internal)
                {
                    BinaryReader mapfile = map.OpenMap(Chunk.RawLocation);
                    mapfile.BaseStream.Position = Chunk.LOD1;
                    Chunk.SourceData = ReadRaw(mapfile, Chunk.Size1);
                    mapfile.Close();
                }
                else if (Chunk.LOD1 != -1 && Chunk.RawLocation == RawLocation.Internal)
                {
                    map.br.BaseStream.Position = Chunk.LOD1;
                    Chunk.SourceData = ReadRaw(map.br, Chunk.Size1);
                }

                Reader.WriteEndElement();
                BitmapRaw.RawChunks.Add(Chunk);
            }

            // Closes Raw and then the XML file, before any binary output is written.
            Reader.WriteEndElement();
            Reader.Close();

            // Deleting first makes the append loop below start from an empty file; File.Delete
            // does nothing when the file is absent. With ChunkCount 0, no .Raw file is created.
            File.Delete(Location + ".Raw");
            for (int i = 0; i < BitmapRaw.RawChunks.Count; i++)
            {
                // OpenOrCreate plus seeking to the end appends each chunk to the new .Raw file.
                BinaryWriter bw = new BinaryWriter(new FileStream(Location + ".Raw", FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write));
                bw.BaseStream.Position = bw.BaseStream.Length;
                
                // An entry without data adds no bytes, so the file holds the LOD1 blocks joined in
                // entry order, with no length markers; when ReadRaw cut a block short, fewer than
                // Size1 bytes are appended for it.
                if (BitmapRaw.RawChunks[i].SourceData != null)
                {
                    bw.Write(BitmapRaw.RawChunks[i].SourceData);
                }

                bw.Close();
            }
        }
    }

    /// <summary>
    /// Collects raw blocks from two reflexives in a tag's meta. Model1 comes from 92-byte entries
    /// of the reflexive at meta offset 36, and Model2 from 88-byte entries of the reflexive at meta
    /// offset 116.
    /// </summary>
    public static class ModelRaw
    {
        public static List<RawChunk> Model1 = new List<RawChunk>();
        public static List<RawChunk> Model2 = new List<RawChunk>();

        /// <summary>
        /// Same cutting as BitmapRaw.ReadRaw: a size larger than the remaining bytes is reduced to
        /// what is left.
        /// </summary>
        private static byte[] ReadRaw(BinaryReader reader, Int32 size)
        {
            Int64 remaining = reader.BaseStream.Length - reader.BaseStream.Position;
            if (size > remaining)
                size = (Int32)Math.Max(0, remaining);
            return reader.ReadBytes(size);
        }

        /// <summary>
        /// Both lists are cleared together, so after a call they describe the same tag.
        /// </summary>
        public static void Read(Map map)
        {
            ModelRaw.Model1.Clear();
            ModelRaw.Model2.Clear();

            // Model Raw 1
            map.br.BaseStream.Position = map.SelectedTag.MetaOffset + 36;
            Reflexive ModelData = new Reflexive();
            ModelData.Read(map, true);

            for (Int32 i = 0; i < ModelData.ChunkCount; i++)
            {
                RawChunk Chunk = new RawChunk();
                // The offset/size pair is 56 bytes into each entry: entry 3 is read at Translation
                // + 276 + 56 = Translation + 332.
                map.br.BaseStream.Position = (ModelData.Translation) + (i * 92) + 56;
                Chunk.Offset = map.br.ReadInt32();
                Chunk.Size = map.br.ReadInt32();

                Chunk.RawLocation = RawData.RawLocator(ref Chunk.Offset);

                // Offset has already been masked, so a stored -1 (no data) shows here as 0x3FFFFFFF.
                if (Chunk.RawLocation == RawLocation.Internal && Chunk.Offset != -1)
                {
                    map.br.BaseStream.Position = Chunk.Offset;
                    Chunk.Raw = ReadRaw(map.br, Chunk.Size);
                }
                else if (Chunk.RawLocation != RawLocation.Internal && Chunk.Offset != 0x3FFFFFFF)
                {
                    BinaryReader mapfile = map.OpenMap(Chunk.RawLocation);
                    mapfile.BaseStream.Position = Chunk.Offset;
                    Chunk.Raw = ReadRaw(mapfile, Chunk.Size);
                    mapfile.Close();
                }

                ModelRaw.Model1.Add(Chunk);
            }
            // Model Raw 2
            map.br.BaseStream.Position = map.SelectedTag.MetaOffset + 116;
            // The same Reflexive object is read again at the second position, so the loop below
            // uses the Model2 reflexive's count and translation.
            ModelData.Read(map, true);

            for (Int32 i = 0; i < ModelData.ChunkCount; i++)
            {
                RawChunk Chunk = new RawChunk();
                // Here the pair is 52 bytes into each 88-byte entry: entry 2 is read at
                // Translation + 176 + 52 = Translation + 228.
                map.br.BaseStream.Position = ModelData.Translation + (i * 88) + 52;
                Chunk.Offset = map.br.ReadInt32();
                Chunk.Size = map.br.ReadInt32();

                Chunk.RawLocation = RawData.RawLocator(ref Chunk.Offset);

                if (Chunk.RawLocation == RawLocation.Internal && Chunk.Offset != -1)
                {
                    map.br.BaseStream.Position = Chunk.Offset;
                    Chunk.Raw = ReadRaw(map.br, Chunk.Size);
                }
                else if (Chunk.RawLocation != RawLocation.Internal && Chunk.Offset != 0x3FFFFFFF)
                {
                    BinaryReader mapfile = map.OpenMap(Chunk.RawLocation);
                    mapfile.BaseStream.Position = Chunk.Offset;
                    Chunk.Raw = ReadRaw(mapfile, Chunk.Size);
                    mapfile.Close();
                }

                ModelRaw.Model2.Add(Chunk);
            }
        }

        /// <summary>
        /// Writes one .Rawxml file with a Model1 and a Model2 section under Raw. It also writes
        /// Location.Model1 and Location.Model2, each holding that list's blocks joined in order.
        /// The Model1 binary file is written before the Model2 reflexive is read.
        /// </summary>
        public static void Decompile(Map map, Tag tag, string Location)
        {
            // Clear List
            ModelRaw.Model1.Clear();
            ModelRaw.Model2.Clear();

            // Start Writer
            XmlWriter Reader = XmlWriter.Create(Location + ".Rawxml");
            Reader.WriteStartDocument();
            Reader.WriteStartElement("Raw");

            // Model Raw 1
            map.br.BaseStream.Position = tag.MetaOffset + 36;
            Reflexive ModelData = new Reflexive();
            ModelData.Read(map, true);

            Reader.WriteStartElement("Model1");

            Reader.WriteElementString("RawChunks", ModelData.ChunkCount.ToString());

            for (Int32 i = 0; i < ModelData.ChunkCount; i++)
            {
                RawChunk Chunk = new RawChunk();
                Reader.WriteStartElement("Chunk");
                map.br.BaseStream.Position = (ModelData.Translation) + (i * 92) + 56;

                Chunk.Offset = map.br.ReadInt32();
                // The XML gets the stored offset, read before RawLocator masks it.
                Reader.WriteElementString("Offset", Chunk.Offset.ToString());

                Chunk.Size = map.br.ReadInt32();
                Reader.WriteElementString("Size", Chunk.Size.ToString());

                Chunk.RawLocation = RawData.RawLocator(ref Chunk.Offset);
                Reader.WriteElementString("Location", Chunk.RawLocation.ToString());

                if (Chunk.RawLocation == RawLocation.Internal && Chunk.Offset != -1)
                {
                    map.br.BaseStream.Position = Chunk.Offset;
                    Chunk.Raw = ReadRaw(map.br, Chunk.Size);
                }
                else if (Chunk.RawLocation != RawLocation.Internal && Chunk.Offset != 0x3FFFFFFF)
                {
                    BinaryReader mapfile = map.OpenMap(Chunk.RawLocation);
                    mapfile.BaseStream.Position = Chunk.Offset;
                    Chunk.Raw = ReadRaw(mapfile, Chunk.Size);
                    mapfile.Close();
                }

                ModelRaw.Model1.Add(Chunk);
                Reader.WriteEndElement();
            }

            // Ends Model1 but leaves Raw open, so Model2 is written as its sibling.
            Reader.WriteEndElement();

            // Deleting and then appending chunk by chunk builds Location.Model1 from scratch;
            // entries without data add nothing, and an empty reflexive leaves no file.
            File.Delete(Location + ".Model1");
            for (int i = 0; i < ModelRaw.Model1.Count; i++)
            {
                BinaryWriter bw = new BinaryWriter(new FileStream(Location + ".Model1", FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write));
                bw.BaseStream.Position = bw.BaseStream.Length;

                if (ModelRaw.Model1[i].Raw != null)
                {
                    bw.Write(ModelRaw.Model1[i].Raw);
                }

                bw.Close();
            }

            // Model Raw 2
            map.br.BaseStream.Position = tag.MetaOffset + 116;
            // Seeks back into the tag's meta, because the Model1 reads moved map.br.
            ModelData.Read(map, true);

            Reader.WriteStartElement("Model2");

            Reader.WriteElementString("RawChunks", ModelData.ChunkCount.ToString());

            for (Int32 i = 0; i < ModelData.ChunkCount; i++)
            {
                RawChunk Chunk = new RawChunk();
                Reader.WriteStartElement("Chunk");
                map.br.BaseStream.Position = ModelData.Translation + (i * 88) + 52;

                Chunk.Offset = map.br.ReadInt32();
                Reader.WriteElementString("Offset", Chunk.Offset.ToString());

                Chunk.Size = map.br.ReadInt32();
                Reader.WriteElementString("Size", Chunk.Size.ToString());

                Chunk.RawLocation = RawData.RawLocator(ref Chunk.Offset);
                Reader.WriteElementString("Location", Chunk.RawLocation.ToString());

                if (Chunk.RawLocation == RawLocation.Internal && Chunk.Offset != -1)
                {
                    map.br.BaseStream.Position = Chunk.Offset;
                    Chunk.Raw = ReadRaw(map.br, Chunk.Size);
                }
                else if (Chunk.RawLocation != RawLocation.Internal && Chunk.Offset != 0x3FFFFFFF)
                {
                    BinaryReader mapfile = map.OpenMap(Chunk.RawLocation);
                    mapfile.BaseStream.Position = Chunk.Offset;
                    Chunk.Raw = ReadRaw(mapfile, Chunk.Size);
                    mapfile.Close();
                }

                ModelRaw.Model2.Add(Chunk);
                Reader.WriteEndElement();
            }

            // Closes Model2; the next call closes Raw.
            Reader.WriteEndElement();
            Reader.WriteEndElement();
            Reader.Close();

            File.Delete(Location + ".Model2");
            for (int i = 0; i < ModelRaw.Model2.Count; i++)
            {
                BinaryWriter bw = new BinaryWriter(new FileStream(Location + ".Model2", FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write));
                bw.BaseStream.Position = bw.BaseStream.Length;

                if (ModelRaw.Model2[i].Raw != null)
                {
                    bw.Write(ModelRaw.Model2[i].Raw);
                }

                bw.Close();
            }
        }
    }

    /// <summary>
    /// Handles one offset/size pair stored directly at meta offset 56, with no reflexive, so every
    /// call ends with exactly one entry in the list.
    /// </summary>
    public static class DecoratorRaw
    {
        public static List<RawChunk> Decorator = new List<RawChunk>();

        private static byte[] ReadRaw(BinaryReader reader, Int32 size)
        {
            Int64 remaining = reader.BaseStream.Length - reader.BaseStream.Position;
            if (size > remaining)
                size = (Int32)Math.Max(0, remaining);
            return reader.ReadBytes(size);
        }

        public static void Read(Map map)
        {
            DecoratorRaw.Decorator.Clear();

            map.br.BaseStream.Position = map.SelectedTag.MetaOffset + 56;
            RawChunk Chunk = new RawChunk();

            // At this position the offset comes first and the size second.
            Chunk.Offset = map.br.ReadInt32();
            Chunk.Size = map.br.ReadInt32();

            Chunk.RawLocation = RawData.RawLocator(ref Chunk.Offset);

            if (Chunk.RawLocation == RawLocation.Internal && Chunk.Offset != -1)
            {
                map.br.BaseStream.Position = Chunk.Offset;
                Chunk.Raw = ReadRaw(map.br, Chunk.Size);
            }
            else if (Chunk.RawLocation != RawLocation.Internal && Chunk.Offset != 0x3FFFFFFF)
            {
                BinaryReader mapfile = map.OpenMap(Chunk.RawLocation);
                mapfile.BaseStream.Position = Chunk.Offset;
                Chunk.Raw = ReadRaw(mapfile, Chunk.Size);
                mapfile.Close();
            }

            DecoratorRaw.Decorator.Add(Chunk);
        }
        public static void Decompile(Map map, Tag tag, string Location)
        {
            // Clear List
            DecoratorRaw.Decorator.Clear();

            // Start Writer
            XmlWriter Reader = XmlWriter.Create(Location + ".Rawxml");
            Reader.WriteStartDocument();

            map.br.BaseStream.Position = tag.MetaOffset + 56;
            Reader.WriteStartElement("Raw");
            RawChunk Chunk = new RawChunk();

            Chunk.Offset = map.br.ReadInt32();
            Reader.WriteElementString("Offset", Chunk.Offset.ToString());

            Chunk.Size = map.br.ReadInt32();
            Reader.WriteElementString("Size", Chunk.Size.ToString());

            Chunk.RawLocation = RawData.RawLocator(ref Chunk.Offset);
            Reader.WriteElementString("Location", Chunk.RawLocation.ToString());

            if (Chunk.RawLocation == RawLocation.Internal && Chunk.Offset != -1)
            {
                map.br.BaseStream.Position = Chunk.Offset;
                Chunk.Raw = ReadRaw(map.br, Chunk.Size);
            }
            else if (Chunk.RawLocation != RawLocation.Internal && Chunk.Offset != -1)
            {
                BinaryReader mapfile = map.OpenMap(Chunk.RawLocation);
                mapfile.BaseStream.Position = Chunk.Offset;
                Chunk.Raw = ReadRaw(mapfile, Chunk.Size);
                mapfile.Close();
            }

            DecoratorRaw.Decorator.Add(Chunk);
            Reader.WriteEndElement();
            Reader.Close();

            // File.WriteAllBytes replaces any existing file. When no data was read, nothing is
            // written, and a .Raw file from an earlier run stays as it was.
            if (Chunk.Raw != null)
            {
                File.WriteAllBytes(Location + ".Raw", Chunk.Raw);
            }
        }
    }

    /// <summary>
    /// Same single-pair layout as DecoratorRaw, with the pair at meta offset 160.
    /// </summary>
    public static class ParticleRaw
    {
        public static List<RawChunk> Particles = new List<RawChunk>();

        private static byte[] ReadRaw(BinaryReader reader, Int32 size)
        {
            Int64 remaining = reader.BaseStream.Length - reader.BaseStream.Position;
            if (size > remaining)
                size = (Int32)Math.Max(0, remaining);
            return reader.ReadBytes(size);
        }

        public static void Read(Map map)
        {
            ParticleRaw.Particles.Clear();

            RawChunk Chunk = new RawChunk();

            map.br.BaseStream.Position = map.SelectedTag.MetaOffset + 160;
            Chunk.Offset = map.br.ReadInt32();
            Chunk.Size = map.br.ReadInt32();

            Chunk.RawLocation = RawData.RawLocator(ref Chunk.Offset);

            if (Chunk.RawLocation == RawLocation.Internal && Chunk.Offset != -1)
            {
                map.br.BaseStream.Position = Chunk.Offset;
                Chunk.Raw = ReadRaw(map.br, Chunk.Size);
            }
            else if (Chunk.RawLocation != RawLocation.Internal && Chunk.Offset != 0x3FFFFFFF)
            {
                BinaryReader mapfile = map.OpenMap(Chunk.RawLocation);
                mapfile.BaseStream.Position = Chunk.Offset;
                Chunk.Raw = ReadRaw(mapfile, Chunk.Size);
                mapfile.Close();
            }

            ParticleRaw.Particles.Add(Chunk);
        }
        public static void Decompile(Map map, Tag tag, string Location)
        {
            // Clear List
            ParticleRaw.Particles.Clear();

            // Start Writer
            XmlWriter Reader = XmlWriter.Create(Location + ".Rawxml");
            Reader.WriteStartDocument();

            Reader.WriteStartElement("Raw");

            RawChunk Chunk = new RawChunk();

            map.br.BaseStream.Position = tag.MetaOffset + 160;
            Chunk.Offset = map.br.ReadInt32();
            Reader.WriteElementString("Offset", Chunk.Offset.ToString());
            Chunk.Size = map.br.ReadInt32();
            Reader.WriteElementString("Size", Chunk.Size.ToString());

            Chunk.RawLocation = RawData.RawLocator(ref Chunk.Offset);
            Reader.WriteElementString("Location", Chunk.RawLocation.ToString());

            if (Chunk.RawLocation == RawLocation.Internal && Chunk.Offset != -1)
            {
                map.br.BaseStream.Position = Chunk.Offset;
                Chunk.Raw = ReadRaw(map.br, Chunk.Size);
            }
            else if (Chunk.RawLocation != RawLocation.Internal && Chunk.Offset != -1)
            {
                BinaryReader mapfile = map.OpenMap(Chunk.RawLocation);
                mapfile.BaseStream.Position = Chunk.Offset;
                Chunk.Raw = ReadRaw(mapfile, Chunk.Size);
                mapfile.Close();
            }

            ParticleRaw.Particles.Add(Chunk);
            Reader.WriteEndElement();
            Reader.Close();

            if (Chunk.Raw != null)
            {
                File.WriteAllBytes(Location + ".Raw", Chunk.Raw);
            }
        }
    }

    /// <summary>
    /// Reads 140-byte entries from the reflexive at the very start of the tag's meta; each entry
    /// holds its offset/size pair 64 bytes in.
    /// </summary>
    public static class WeatherRaw
    {
        public static List<RawChunk> Weather = new List<RawChunk>();

        private static byte[] ReadRaw(BinaryReader reader, Int32 size)
        {
            Int64 remaining = reader.BaseStream.Length - reader.BaseStream.Position;
            if (size > remaining)
                size = (Int32)Math.Max(0, remaining);
            return reader.ReadBytes(size);
        }

        public static void Read(Map map)
        {
            WeatherRaw.Weather.Clear();
            // The reflexive header is read from offset 0 of the meta itself.
            map.br.BaseStream.Position = map.SelectedTag.MetaOffset;
            Reflexive Data = new Reflexive();
            Data.Read(map, true);

            for (Int32 i = 0; i < Data.ChunkCount; i++)
            {
                RawChunk Chunk = new RawChunk();

                // Entry 1 is read at Translation + 140 + 64 = Translation + 204.
                map.br.BaseStream.Position = Data.Translation + (i * 140) + 64;
                Chunk.Offset = map.br.ReadInt32();
                Chunk.Size = map.br.ReadInt32();

                Chunk.RawLocation = RawData.RawLocator(ref Chunk.Offset);

                if (Chunk.RawLocation == RawLocation.Internal && Chunk.Offset != -1)
                {
                    map.br.BaseStream.Position = Chunk.Offset;
                    Chunk.Raw = ReadRaw(map.br, Chunk.Size);
                }
                else if (Chunk.RawLocation != RawLocation.Internal && Chunk.Offset != 0x3FFFFFFF)
                {
                    BinaryReader mapfile = map.OpenMap(Chunk.RawLocation);
                    mapfile.BaseStream.Position = Chunk.Offset;
                    Chunk.Raw = ReadRaw(mapfile, Chunk.Size);
                    mapfile.Close();
                }

                WeatherRaw.Weather.Add(Chunk);
            }
        }
        /// <summary>
        /// Writes a RawChunks count and one Chunk element per entry into Location.Rawxml, then the
        /// blocks back to back into Location.Raw.
        /// </summary>
        public static void Decompile(Map map, Tag tag, string Location)
        {
            // Clear List
            WeatherRaw.Weather.Clear();

            // Start Writer
            XmlWriter Reader = XmlWriter.Create(Location + ".Rawxml");
            Reader.WriteStartDocument();
            Reader.WriteStartElement("Raw");

            map.br.BaseStream.Position = tag.MetaOffset;
            Reflexive Data = new Reflexive();
            Data.Read(map, true);

            Reader.WriteElementString("RawChunks", Data.ChunkCount.ToString());

            for (Int32 i = 0; i < Data.ChunkCount; i++)
            {
                RawChunk Chunk = new RawChunk();
                Reader.WriteStartElement("Chunk");

                map.br.BaseStream.Position = Data.Translation + (i * 140) + 64;
                Chunk.Offset = map.br.ReadInt32();
                Reader.WriteElementString("Offset", Chunk.Offset.ToString());

                Chunk.Size = map.br.ReadInt32();
                Reader.WriteElementString("Size", Chunk.Size.ToString());

                Chunk.RawLocation = RawData.RawLocator(ref Chunk.Offset);
                Reader.WriteElementString("Location", Chunk.RawLocation.ToString());

                if (Chunk.RawLocation == RawLocation.Internal && Chunk.Offset != -1)
                {
                    map.br.BaseStream.Position = Chunk.Offset;
                    Chunk.Raw = ReadRaw(map.br, Chunk.Size);
                }
                else if (Chunk.RawLocation != RawLocation.Internal && Chunk.Offset != 0x3FFFFFFF)
                {
                    BinaryReader mapfile = map.OpenMap(Chunk.RawLocation);
                    mapfile.BaseStream.Position = Chunk.Offset;
                    Chunk.Raw = ReadRaw(mapfile, Chunk.Size);
                    mapfile.Close();
                }

                WeatherRaw.Weather.Add(Chunk);
                Reader.WriteEndElement();
            }

            Reader.WriteEndElement();
            Reader.Close();

            // Same delete-then-append output as the other classes that handle several chunks; no
            // file appears when the reflexive has no entries.
            File.Delete(Location + ".Raw");
            for (int i = 0; i < Weather.Count; i++)
            {
                BinaryWriter bw = new BinaryWriter(new FileStream(Location + ".Raw", FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write));
                bw.BaseStream.Position = bw.BaseStream.Length;

                if (Weather[i].Raw != null)
                {
                    bw.Write(Weather[i].Raw);
                }

                bw.Close();
            }
        }
    }

    public static class AnimationRaw
    {
        public static List<RawChunk> Animation = new List<RawChunk>();

        private static byte[] ReadRaw(BinaryReader reader, Int32 size)
        {
            Int64 remaining = reader.BaseStream.Length - reader.BaseStream.Position;
            if (size > remaining)
                size = (Int32)Math.Max(0, remaining);
            return reader.ReadBytes(size);
        }

        public static void Read(Map map)
        {
            AnimationRaw.Animation.Clear();

            RawChunk Chunk = new RawChunk();

            map.br.BaseStream.Position = map.SelectedTag.MetaOffset + 372;
            // At this position the size field comes before the offset field.
            Chunk.Size = map.br.ReadInt32();
            Chunk.Offset = map.br.ReadInt32();

            Chunk.RawLocation = RawData.RawLocator(ref Chunk.Offset);

            if (Chunk.RawLocation == RawLocation.Internal && Chunk.Offset != -1)
            {
                map.br.BaseStream.Position = Chunk.Offset;
                Chunk.Raw = ReadRaw(map.br, Chunk.Size);
            }
            else if (Chunk.RawLocation != RawLocation.Internal && Chunk.Offset != 0x3FFFFFFF)
            {
                BinaryReader mapfile = map.OpenMap(Chunk.RawLocation);
                mapfile.BaseStream.Position = Chunk.Offset;
                Chunk.Raw = ReadRaw(mapfile, Chunk.Size);
                mapfile.Close();
            }

            AnimationRaw.Animation.Add(Chunk);
        }
        public static void Decompile(Map map, Tag tag, string Location)
        {
            // Clear List
            AnimationRaw.Animation.Clear();

            // Start Writer
            XmlWriter Reader = XmlWriter.Create(Location + ".Rawxml");
            Reader.WriteStartDocument();

            Reader.WriteStartElement("Raw");

            // Each entry of this reflexive is 20 bytes, with its offset at +4 and its size at +8,
            // the reverse of the order that Read uses.
            map.br.BaseStream.Position = tag.MetaOffset + 172;
            Reflexive Data = new Reflexive();
            Data.Read(map, true);

            Reader.WriteElementString("RawChunks", Data.ChunkCount.ToString());

            for (Int32 i = 0; i < Data.ChunkCount; i++)
            {
                RawChunk Chunk = new RawChunk();
                Reader.WriteStartElement("Chunk");

                // Entry 5 is read at Translation + 100 + 4 = Translation + 104.
                map.br.BaseStream.Position = Data.Translation + (i * 20) + 4;
                Chunk.Offset = map.br.ReadInt32();
                Reader.WriteElementString("Offset", Chunk.Offset.ToString());

                Chunk.Size = map.br.ReadInt32();
                Reader.WriteElementString("Size", Chunk.Size.ToString());

                Chunk.RawLocation = RawData.RawLocator(ref Chunk.Offset);
                Reader.WriteElementString("Location", Chunk.RawLocation.ToString());

                if (Chunk.RawLocation == RawLocation.Internal && Chunk.Offset != -1)
                {
                    map.br.BaseStream.Position = Chunk.Offset;
                    Chunk.Raw = ReadRaw(map.br, Chunk.Size);
                }
                else if (Chunk.RawLocation != RawLocation.Internal && Chunk.Offset != 0x3FFFFFFF)
                {
                    BinaryReader mapfile = map.OpenMap(Chunk.RawLocation);
                    mapfile.BaseStream.Position = Chunk.Offset;
                    Chunk.Raw = ReadRaw(mapfile, Chunk.Size);
                    mapfile.Close();
                }

                AnimationRaw.Animation.Add(Chunk);
                Reader.WriteEndElement();
            }

            Reader.WriteEndElement();
            Reader.Close();

            File.Delete(Location + ".Raw");
            // Joins the blocks into Location.Raw in entry order; an entry with no data adds
            // nothing.
            for (int i = 0; i < AnimationRaw.Animation.Count; i++)
            {
                BinaryWriter bw = new BinaryWriter(new FileStream(Location + ".Raw", FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write));
                bw.BaseStream.Position = bw.BaseStream.Length;

                if (AnimationRaw.Animation[i].Raw != null)
                {
                    bw.Write(AnimationRaw.Animation[i].Raw);
                }

                bw.Close();
            }
        }
    }
}
