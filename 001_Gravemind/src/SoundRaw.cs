using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;

namespace Gravemind
{
    public static class SoundRaw
    {
        public static List<RawChunk> Sounds = new List<RawChunk>();
        public static SoundPermutation Permutation = new SoundPermutation();

        public static void Read(Map map)
        {
            Sounds.Clear();

            // On a failed settings check a message box is shown and Sounds stays empty.
            if (!map.VerifySettings()) { System.Windows.Forms.MessageBox.Show("Error loading external map!", "Sound Raw Error"); return; }
            Crazy.Read(map);
            Permutation = new SoundPermutation();

            //Reading from the tags blam meta data
            map.br.BaseStream.Position = (map.SelectedTag.MetaOffset + 8);
            // A 16-bit index at byte 8 of the selected tag's meta picks the permutation.
            int i = map.br.ReadInt16();
            Permutation = Crazy.Permutations[i];

            // Choices ChoiceIndex to ChoiceIndex + ChunkCount - 1 are taken in order, and within
            // each, chunks SoundIndex to SoundIndex + ChunkCount - 1: ChoiceIndex 5 and ChunkCount
            // 2, with choice 5 at SoundIndex 10 and ChunkCount 3, yield chunks 10, 11, 12 and then
            // choice 6's chunks.
            for (int j = 0; j < Permutation.ChunkCount; j++)
            {
                int temp = Permutation.ChoiceIndex + j;
                Permutation.Choices.Add(Crazy.Choices[temp]);

                for (int k = 0; k < Crazy.Choices[temp].ChunkCount; k++)
                {
                    int temp1 = Crazy.Choices[temp].SoundIndex + k;
                    Permutation.Choices[j].SoundChunks.Add(Crazy.SoundChunks1[temp1]);
                    
                    RawChunk Add = new RawChunk();
                    Add.Offset = Crazy.SoundChunks1[temp1].Offset;
                    Add.Size = Crazy.SoundChunks1[temp1].Size;
                    Add.RawLocation = Crazy.SoundChunks1[temp1].RawLocation;
                    Add.Raw = Crazy.SoundChunks1[temp1].Raw;
                    Sounds.Add(Add);
                }
            }
        }

        /// <summary>
        /// Unlike Read it does not call Crazy.Read, so it indexes the tables as they stand, and it
        /// takes the meta offset from tag rather than the selected tag.
        /// </summary>
        public static void Decompile(Map map, Tag tag, string Location)
        {
            Sounds.Clear();
            //Verifies that they have selected external levels
            if (!map.VerifySettings()) { System.Windows.Forms.MessageBox.Show("Error loading external map!", "Sound Raw Error"); return; }

            //Prepairs the file system to save extracted tags
            XmlWriter xtw = XmlWriter.Create(Location + ".Rawxml");
            // The writer is closed in finally, so the .Rawxml file is closed even if indexing
            // throws.
            try
            {
            xtw.WriteStartDocument();

            xtw.WriteStartElement("Raw");

            Permutation = new SoundPermutation();
            xtw.WriteStartElement("Permutation");

            //Reading from the tags blam meta data
            map.br.BaseStream.Position = (tag.MetaOffset + 8);
            int i = map.br.ReadInt16();
            Permutation = Crazy.Permutations[i];

            xtw.WriteElementString("Index", Permutation.ChoiceIndex.ToString());
            xtw.WriteElementString("Unknown1", Permutation.Unknown1.ToString());
            xtw.WriteElementString("Unknown2", Permutation.Unknown2.ToString());
            xtw.WriteElementString("Unknown3", Permutation.Unknown3.ToString());
            xtw.WriteElementString("Unknown4", Permutation.Unknown4.ToString());
            xtw.WriteElementString("ChunkNumber", Permutation.ChunkNumber.ToString());
            xtw.WriteElementString("ChunkCount", Permutation.ChunkCount.ToString());

            // Element nesting is Raw, Permutation, then one Choice per choice with one Sound per
            // chunk, in the same order the chunks are added to Sounds.
            for (int j = 0; j < Permutation.ChunkCount; j++)
            {
                xtw.WriteStartElement("Choice");
                int temp = Permutation.ChoiceIndex + j;
                Permutation.Choices.Add(Crazy.Choices[temp]);

                xtw.WriteElementString("Index1", Crazy.Choices[temp].NameIndex.ToString());
                xtw.WriteElementString("SoundIndex", Crazy.Choices[temp].SoundIndex.ToString());
                xtw.WriteElementString("ChunkCount", Crazy.Choices[temp].ChunkCount.ToString());
                xtw.WriteElementString("Unknown1", Crazy.Choices[temp].Unknown1.ToString());
                xtw.WriteElementString("Unknown2", Crazy.Choices[temp].Unknown2.ToString());

                for (int k = 0; k < Crazy.Choices[temp].ChunkCount; k++)
                {
                    xtw.WriteStartElement("Sound");
                    int temp1 = Crazy.Choices[temp].SoundIndex + k;
                    Permutation.Choices[j].SoundChunks.Add(Crazy.SoundChunks1[temp1]);

                    xtw.WriteElementString("Offset", Crazy.SoundChunks1[temp1].Offset.ToString());
                    xtw.WriteElementString("Size", Crazy.SoundChunks1[temp1].Size.ToString());
                    xtw.WriteElementString("Location", Crazy.SoundChunks1[temp1].RawLocation + "");

                    RawChunk Add = new RawChunk();
                    Add.Offset = Crazy.SoundChunks1[temp1].Offset;
                    Add.Size = Crazy.SoundChunks1[temp1].Size;
                    Add.RawLocation = Crazy.SoundChunks1[temp1].RawLocation;
                    Add.Raw = Crazy.SoundChunks1[temp1].Raw;
                    Sounds.Add(Add);

                    xtw.WriteEndElement(); //Sound
                }
                xtw.WriteEndElement(); //Choice
            }
            xtw.WriteEndElement(); //Permutation

            xtw.WriteEndElement(); //Raw
            }
            finally { xtw.Close(); }

            //Spits out the sound raw
            File.Delete(Location + ".Raw");
            // The old .Raw file was deleted just above, so each pass reopens it, seeks to the end
            // and appends one chunk: the file is the chunks' Raw bytes joined in Sounds order,
            // with a null Raw adding nothing.
            for (int j = 0; j < Sounds.Count; j++)
            {
                BinaryWriter bw = new BinaryWriter(new FileStream(Location + ".Raw", FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write));
                bw.BaseStream.Position = bw.BaseStream.Length;
                if (Sounds[j].Raw != null) { bw.Write(Sounds[j].Raw); }
                bw.Close();
            }
        }
    }
}
