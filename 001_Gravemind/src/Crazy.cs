/*
 * Loads the sound and model raw tables from a map into static lists. It first reads reflexive
 * tables in the meta of the map's last tag. Each table is found at a fixed offset (0x10, 0x20,
 * 0x28, 0x40, 0x50), and its entries are read at a fixed stride. It then reads section raw
 * pointers from every model tag. The table at 0x40 is the only one whose raw bytes are loaded,
 * possibly from another map file. The other tables keep just the offset, size and location. The
 * lists are shared static state that each Read refills.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace HaloMap
{
    public class Coconuts
    {
        /// <summary>
        /// Static, so every caller sees the lists from the last Read; their contents last until the
        /// next Read or Dispose.
        /// </summary>
        public static List<SoundName> Names = new List<SoundName>();
        public static List<SoundChoice> Choices = new List<SoundChoice>();
        public static List<SoundPermutation> Permutations = new List<SoundPermutation>();
        public static List<SoundChunk> SoundChunks = new List<SoundChunk>();
        public static List<SoundChunk> SoundChunks2 = new List<SoundChunk>();
        public static List<ModelBlock> ModelRawBlocks = new List<ModelBlock>();
        /// <summary>
        /// Needs map.Tags and map.Index already filled. One Reflexive is reused for every table:
        /// the stream is placed on a header, r.Read fills it, then each entry is sought at
        /// Translation + i * stride.
        /// </summary>
        public static void Read(Map map)
        {
            // Clearing first keeps a second Read from appending onto the results of the first.
            Dispose();
            // With a TagCount of 0 the index would be -1 and the list access throws.
            Tag t = map.Tags[map.Index.TagCount - 1];
            map.br.BaseStream.Position = t.MetaOffset + 0x10;
            Reflexive r = new Reflexive();
            r.Read(map, true);
            for (int i = 0; i < r.ChunkCount; i++)
            {
                // Entries are 4 bytes, so entry 3 sits at Translation + 12.
                map.br.BaseStream.Position = r.Translation + i * 4;
                SoundName sn = new SoundName();
                sn.Name.Read(map, true);
                Names.Add(sn);
            }
            map.br.BaseStream.Position = t.MetaOffset + 0x20;
            r.Read(map, true);
            for (int i = 0; i < r.ChunkCount; i++)
            {
                // Entries are 12 bytes, matching the reads below: 2 + 2 + 1 + 1 + 2 + 2 + 2.
                map.br.BaseStream.Position = r.Translation + i * 12;
                SoundPermutation sp = new SoundPermutation();
                sp.Unknown1 = map.br.ReadInt16();
                sp.Unknown2 = map.br.ReadInt16();
                sp.Unknown3 = map.br.ReadByte();
                sp.ChunkNumber = map.br.ReadByte();
                sp.Unknown4 = map.br.ReadInt16();
                sp.ChoiceIndex = map.br.ReadInt16();
                sp.ChunkCount = map.br.ReadInt16();
                Permutations.Add(sp);
            }
            map.br.BaseStream.Position = t.MetaOffset + 0x28;
            r.Read(map, true);
            for (int i = 0; i < r.ChunkCount; i++)
            {
                // Entries are 16 bytes, matching the reads below: 4 + 4 + 4 + 2 + 2.
                map.br.BaseStream.Position = r.Translation + i * 16;
                SoundChoice sc = new SoundChoice();
                sc.NameIndex = map.br.ReadInt32();
                sc.Unknown1 = map.br.ReadInt32();
                sc.Unknown2 = map.br.ReadInt32();
                sc.SoundIndex = map.br.ReadInt16();
                sc.ChunkCount = map.br.ReadInt16();
                Choices.Add(sc);
            }
            map.br.BaseStream.Position = t.MetaOffset + 0x40;
            r.Read(map, true);
            for (int i = 0; i < r.ChunkCount; i++)
            {
                map.br.BaseStream.Position = r.Translation + i * 16;
                SoundChunk sm = new SoundChunk();
                // The position is captured before any read advances the stream, so ChunkOffset is
                // where the entry itself lies in the meta.
                sm.ChunkOffset = (int)map.br.BaseStream.Position;
                sm.Offset = map.br.ReadInt32();
                sm.Size = map.br.ReadInt32();
                // Offset is passed by ref, so the value used to seek below is whatever RawLocator
                // leaves in it.
                sm.RawLocation = RawData.RawLocator(ref sm.Offset);
                // For raw in this map OpenMap hands back map.br itself, which moves the shared
                // position; the next entry reseeks, so this is harmless.
                BinaryReader reader = map.OpenMap(sm.RawLocation);
                reader.BaseStream.Position = sm.Offset;
                sm.Raw = reader.ReadBytes(sm.Size);
                // Only a separately opened reader is closed; closing map.br would close the map's
                // own stream.
                if (reader != map.br) reader.Close();
                SoundChunks.Add(sm);
            }
            map.br.BaseStream.Position = t.MetaOffset + 0x50;
            r.Read(map, true);
            for (int i = 0; i < r.ChunkCount; i++)
            {
                // Entries are 44 bytes with offset and size at +8, so entry 2 starts reading at
                // Translation + 96; no raw bytes are loaded for these.
                map.br.BaseStream.Position = r.Translation + i * 44 + 8;
                SoundChunk sm = new SoundChunk();
                sm.Offset = map.br.ReadInt32();
                sm.Size = map.br.ReadInt32();
                sm.RawLocation = RawData.RawLocator(ref sm.Offset);
                SoundChunks2.Add(sm);
            }
            // Section raw of every model: 92-byte entries at +36, offset and size at +56.
            foreach (Tag m in Tags.FilterModels(map))
            {
                map.br.BaseStream.Position = m.MetaOffset + 36;
                r.Read(map, true);
                for (int i = 0; i < r.ChunkCount; i++)
                {
                    ModelBlock mb = new ModelBlock();
                    // Pointer keeps where the offset field lives, so entry 1 gives Translation +
                    // 92 + 56 = Translation + 148.
                    mb.Pointer = r.Translation + i * 92 + 56;
                    map.br.BaseStream.Position = mb.Pointer;
                    mb.Offset = map.br.ReadInt32();
                    mb.Size = map.br.ReadInt32();
                    mb.RawLocation = RawData.RawLocator(ref mb.Offset);
                    ModelRawBlocks.Add(mb);
                }
            }
        }

        /// <summary>
        /// Only empties the six lists; no stream or reader is closed here.
        /// </summary>
        public static void Dispose()
        {
            Names.Clear();
            Choices.Clear();
            Permutations.Clear();
            SoundChunks.Clear();
            SoundChunks2.Clear();
            ModelRawBlocks.Clear();
        }
    }
}
