using Microsoft.DirectX;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace HaloMap
{
    public static class CoconutRaw
    {
        public static List<RawChunk> Coconuts = new List<RawChunk>();

        /// <summary>
        /// The source is the last tag in the index (TagCount - 1). A chunk whose location and
        /// offset fail both checks below leaves Raw unset but is still added, so list positions
        /// keep matching reflexive entries.
        /// </summary>
        public static void Read(Map map)
        {
            Coconuts.Clear();
            // Reflexive.Read reads its header from this position, 80 bytes into the tag's meta.
            map.br.BaseStream.Position = map.Tags[map.Index.TagCount - 1].MetaOffset + 80;
            Reflexive reflexive = new Reflexive();
            reflexive.Read(map, true);
            for (int i = 0; i < reflexive.ChunkCount; i++)
            {
                RawChunk raw = new RawChunk();
                // Entry i starts at Translation + i * 44, with offset at byte 8 and size at byte
                // 12; for example, Translation 1000 and i = 2 read from 1096.
                map.br.BaseStream.Position = reflexive.Translation + (i * 44) + 8;
                raw.Offset = map.br.ReadInt32();
                raw.Size = map.br.ReadInt32();
                // RawLocator takes the offset by ref, and the checks and the seek below use the
                // value it leaves behind.
                raw.RawLocation = RawData.RawLocator(ref raw.Offset);
                if (raw.RawLocation == RawLocation.Internal && raw.Offset != -1)
                {
                    map.br.BaseStream.Position = raw.Offset;
                    raw.Raw = map.br.ReadBytes(raw.Size);
                }
                else if (raw.RawLocation != RawLocation.Internal && raw.Offset != 0x3FFFFFFF)
                {
                    // Each external chunk opens its own reader and closes it right after reading,
                    // so no external stream stays open between entries.
                    BinaryReader reader = map.OpenMap(raw.RawLocation);
                    reader.BaseStream.Position = raw.Offset;
                    raw.Raw = reader.ReadBytes(raw.Size);
                    reader.Close();
                }

                Coconuts.Add(raw);
            }
        }

        /// <summary>
        /// Walks the same chunks as Read, but on the given tag, and records RawChunks plus one
        /// Chunk element per entry before rebuilding the .Raw file from the collected bytes.
        /// </summary>
        public static void Decompile(Map map, Tag tag, string Location)
        {
            Coconuts.Clear();
            // XmlWriter.Create replaces any existing file at this path.
            XmlWriter writer = XmlWriter.Create(Location + ".Rawxml");
            writer.WriteStartDocument();
            writer.WriteStartElement("Raw");
            map.br.BaseStream.Position = tag.MetaOffset + 80;
            Reflexive reflexive = new Reflexive();
            reflexive.Read(map, true);
            // The XML records the packed offset, before RawLocator masks it, together with the
            // location.
            writer.WriteElementString("RawChunks", reflexive.ChunkCount.ToString());
            for (int i = 0; i < reflexive.ChunkCount; i++)
            {
                RawChunk raw = new RawChunk();
                writer.WriteStartElement("Chunk");
                map.br.BaseStream.Position = reflexive.Translation + (i * 44) + 8;
                raw.Offset = map.br.ReadInt32();
                writer.WriteElementString("Offset", raw.Offset.ToString());
                raw.Size = map.br.ReadInt32();
                writer.WriteElementString("Size", raw.Size.ToString());
                raw.RawLocation = RawData.RawLocator(ref raw.Offset);
                writer.WriteElementString("Location", raw.RawLocation.ToString());
                if (raw.RawLocation == RawLocation.Internal && raw.Offset != -1)
                {
                    map.br.BaseStream.Position = raw.Offset;
                    raw.Raw = map.br.ReadBytes(raw.Size);
                }
                else if (raw.RawLocation != RawLocation.Internal && raw.Offset != 0x3FFFFFFF)
                {
                    BinaryReader reader = map.OpenMap(raw.RawLocation);
                    reader.BaseStream.Position = raw.Offset;
                    raw.Raw = reader.ReadBytes(raw.Size);
                    reader.Close();
                }

                Coconuts.Add(raw);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.Close();
            // Needed because each write below opens with OpenOrCreate and appends at the end, so
            // without the delete the bytes of an earlier export would stay in front.
            File.Delete(Location + ".Raw");
            for (int i = 0; i < Coconuts.Count; i++)
            {
                // The data file is reopened per chunk and written at its end, so chunks are
                // concatenated in list order.
                BinaryWriter bw = new BinaryWriter(new FileStream(Location + ".Raw", FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write));
                bw.BaseStream.Position = bw.BaseStream.Length;
                // An unread chunk adds no bytes, so whenever one is skipped the .Raw file is
                // shorter than the sum of the Size values in the XML.
                if (Coconuts[i].Raw != null)
                {
                    bw.Write(Coconuts[i].Raw);
                }
                bw.Close();
            }
        }
    }

    public static class SoundRaw
    {
        /// <summary>
        /// Copies of the sound chunks of the current permutation in choice order, then chunk order;
        /// this is also the byte order of the exported .Raw file.
        /// </summary>
        public static List<RawChunk> Sounds = new List<RawChunk>();
        public static SoundPermutation Permutation = new SoundPermutation();

        /// <summary>
        /// If VerifySettings fails, it shows a message and returns with the lists already cleared.
        /// Otherwise it reloads Coconuts and walks ChunkCount choices from ChoiceIndex, and within
        /// each choice ChunkCount sound chunks from SoundIndex; for example, ChoiceIndex 5 with
        /// ChunkCount 2 visits choices 5 and 6.
        /// </summary>
        public static void Read(Map map)
        {
            Clear();
            Sounds.Clear();
            if (!map.VerifySettings())
            {
                MessageBox.Show("Error loading external map!", "Sound Raw Error");
                return;
            }
            Coconuts.Read(map);
            Permutation = new SoundPermutation();
            map.br.BaseStream.Position = map.SelectedTag.MetaOffset + 8;
            // Read as signed 16-bit, so a stored value of 0x8000 or above becomes negative.
            int PermutationIndex = (int)map.br.ReadInt16();
            Permutation = Coconuts.Permutations[PermutationIndex];
            for (int i = 0; i < Permutation.ChunkCount; i++)
            {
                int ChoiceOffset = Permutation.ChoiceIndex + i;
                Permutation.Choices.Add(Coconuts.Choices[ChoiceOffset]);
                for (int x = 0; x < Coconuts.Choices[ChoiceOffset].ChunkCount; x++)
                {
                    int SoundOffset = Coconuts.Choices[ChoiceOffset].SoundIndex + x;
                    Permutation.Choices[i].SoundChunks.Add(Coconuts.SoundChunks[SoundOffset]);
                    // Sounds gets a new RawChunk with offset, size, location and raw data copied
                    // field by field.
                    RawChunk raw = new RawChunk();
                    raw.Offset = Coconuts.SoundChunks[SoundOffset].Offset;
                    raw.Size = Coconuts.SoundChunks[SoundOffset].Size;
                    raw.RawLocation = Coconuts.SoundChunks[SoundOffset].RawLocation;
                    raw.Raw = Coconuts.SoundChunks[SoundOffset].Raw;
                    Sounds.Add(raw);
                }
            }
        }

        public static void Clear()
        {
            for (int s = 0; s < Permutation.Choices.Count; s++) { Permutation.Choices[s].SoundChunks.Clear(); }
            Permutation.Choices.Clear();
        }

        /// <summary>
        /// For each internal sound chunk whose offset is past Offset, writes offset + Shift as a
        /// 32-bit value through map.bw at ChunkOffset + Shift. Chunks at or before Offset and
        /// external chunks are skipped. Only the file changes; the in-memory Offset values stay as
        /// they were. Example: Offset 500, Shift 16 and a chunk at 800 with ChunkOffset 300 get 816
        /// written at 316.
        /// </summary>
        public static void Shift(Map map, int Shift, int Offset)
        {
            for (int i = 0; i < Coconuts.SoundChunks.Count; i++)
            {
                // Strictly greater, so a chunk that starts exactly at Offset is not shifted.
                if (Coconuts.SoundChunks[i].Offset > Offset)
                {
                    if (Coconuts.SoundChunks[i].RawLocation == RawLocation.Internal)
                    {
                        map.bw.BaseStream.Position = Coconuts.SoundChunks[i].ChunkOffset + Shift;
                        map.bw.Write(Coconuts.SoundChunks[i].Offset + Shift);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike Read, it does not reload Coconuts and uses whatever Coconuts holds. It writes the
        /// permutation fields, one Choice element per choice and one Sound element per chunk, then
        /// rebuilds the .Raw file from Sounds in that same order.
        /// </summary>
        public static void Decompile(Map map, Tag tag, string Location)
        {
            // Like Read, this clears the previous choice lists, so the sound chunk lists of shared
            // choices do not grow on repeated export.
            Clear();
            Sounds.Clear();
            if (!map.VerifySettings())
            {
                MessageBox.Show("Error loading external map!", "Sound Raw Error");
                return;
            }
            System.Xml.XmlWriter writer = XmlWriter.Create(Location + ".Rawxml");
            writer.WriteStartDocument();
            writer.WriteStartElement("Raw");
            Permutation = new SoundPermutation();
            writer.WriteStartElement("Permutation");
            // The permutation index comes from the given tag here, not from map.SelectedTag as in
            // Read.
            map.br.BaseStream.Position = tag.MetaOffset + 8;
            int PermutationIndex = (int)map.br.ReadInt16();
            Permutation = Coconuts.Permutations[PermutationIndex];
            writer.WriteElementString("Index", Permutation.ChoiceIndex.ToString());
            writer.WriteElementString("Unknown1", Permutation.Unknown1.ToString());
            writer.WriteElementString("Unknown2", Permutation.Unknown2.ToString());
            writer.WriteElementString("Unknown3", Permutation.Unknown3.ToString());
            writer.WriteElementString("Unknown4", Permutation.Unknown4.ToString());
            writer.WriteElementString("ChunkNumber", Permutation.ChunkNumber.ToString());
            writer.WriteElementString("ChunkCount", Permutation.ChunkCount.ToString());
            for (int i = 0; i < Permutation.ChunkCount; i++)
            {
                writer.WriteStartElement("Choice");
                int ChoiceOffset = Permutation.ChoiceIndex + i;
                Permutation.Choices.Add(Coconuts.Choices[ChoiceOffset]);
                writer.WriteElementString("Index1", Coconuts.Choices[ChoiceOffset].NameIndex.ToString());
                writer.WriteElementString("SoundIndex", Coconuts.Choices[ChoiceOffset].SoundIndex.ToString());
                writer.WriteElementString("ChunkCount", Coconuts.Choices[ChoiceOffset].ChunkCount.ToString());
                writer.WriteElementString("Unknown1", Coconuts.Choices[ChoiceOffset].Unknown1.ToString());
                writer.WriteElementString("Unknown2", Coconuts.Choices[ChoiceOffset].Unknown2.ToString());
                for (int x = 0; x < Coconuts.Choices[ChoiceOffset].ChunkCount; x++)
                {
                    writer.WriteStartElement("Sound");
                    int SoundOffset = Coconuts.Choices[ChoiceOffset].SoundIndex + x;
                    Permutation.Choices[i].SoundChunks.Add(Coconuts.SoundChunks[SoundOffset]);
                    // Offset and Location are written as Coconuts stores them, with no RawLocator
                    // call.
                    writer.WriteElementString("Offset", Coconuts.SoundChunks[SoundOffset].Offset.ToString());
                    writer.WriteElementString("Size", Coconuts.SoundChunks[SoundOffset].Size.ToString());
                    writer.WriteElementString("Location", Coconuts.SoundChunks[SoundOffset].RawLocation.ToString());
                    RawChunk raw = new RawChunk();
                    raw.Offset = Coconuts.SoundChunks[SoundOffset].Offset;
                    raw.Size = Coconuts.SoundChunks[SoundOffset].Size;
                    raw.RawLocation = Coconuts.SoundChunks[SoundOffset].RawLocation;
                    raw.Raw = Coconuts.SoundChunks[SoundOffset].Raw;
                    Sounds.Add(raw);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.Close();
            File.Delete(Location + ".Raw");
            for (int i = 0; i < Sounds.Count; i++)
            {
                BinaryWriter bw = new BinaryWriter(new FileStream(Location + ".Raw", FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write));
                bw.BaseStream.Position = bw.BaseStream.Length;
                // A sound whose data was never loaded adds nothing to the file, though its Size
                // still appears in the XML.
                if (Sounds[i].Raw != null)
                {
                    bw.Write(Sounds[i].Raw);
                }
                bw.Close();
            }
        }
    }

    /// <summary>
    /// Holds collision data: vertex positions, face values as unsigned 16-bit numbers, a BSP
    /// reflexive, and piece and permutation references, each starting empty.
    /// </summary>
    public class CollisionMesh
    {
        public List<Vector3> Vertices = new List<Vector3>();
        public List<ushort> Faces = new List<ushort>();
        public Reflexive BSP = new Reflexive();
        public ScriptReference Piece = new ScriptReference();
        public ScriptReference Permutation = new ScriptReference();
    }
}
