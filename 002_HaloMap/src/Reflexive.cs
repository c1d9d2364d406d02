using System.Collections.Generic;

namespace HaloMap
{
    /// <summary>
    /// A reflexive is 8 bytes: the entry count, then a pointer to the first entry. The pointer is
    /// kept as stored (RawTranslation) and as a file position (Translation).
    /// </summary>
    public class Reflexive
    {
        #region Values
        public int Offset;
        public int ChunkCount;
        public int ChunkSize;
        public int Translation;
        public int RawTranslation;
        public string Description;
        public List<Reflexive> Chunks = new List<Reflexive>();
        #endregion

        #region Read
        public void Read(Map map)
        {
            // Offset is relative to the selected tag's meta, unlike the overloads taking a bool.
            map.br.BaseStream.Position = map.SelectedTag.MetaOffset + Offset;
            ReadValues(map);
        }

        public void Read(Map map, int Offset)
        {
            this.Offset = Offset;
            Read(map);
        }

        public void Read(Map map, int Offset, bool b)
        {
            map.br.BaseStream.Position = Offset;
            Read(map, b);
        }

        /// <summary>
        /// Reads at the current stream position and keeps that position as an absolute Offset.
        /// </summary>
        public void Read(Map map, bool b)
        {
            Offset = (int)map.br.BaseStream.Position;
            ReadValues(map);
        }

        private void ReadValues(Map map)
        {
            ChunkCount = map.br.ReadInt32();
            RawTranslation = map.br.ReadInt32();
            Translation = RawTranslation - map.Index.SecondaryMagic;
        }
        #endregion

        #region Write
        /// <summary>
        /// Every overload writes ChunkCount and the pointer made from Translation, so callers
        /// move a reflexive by changing Translation.
        /// </summary>
        public void Write(Map map)
        {
            WriteAt(map, map.SelectedTag.MetaOffset + Offset);
        }

        public void Write(Map map, int Offset)
        {
            this.Offset = Offset;
            Write(map);
        }

        public void Write(Map map, bool b)
        {
            WriteAt(map, Offset);
        }

        private void WriteAt(Map map, int Position)
        {
            RawTranslation = Translation + map.Index.SecondaryMagic;
            map.bw.BaseStream.Position = Position;
            map.bw.Write(ChunkCount);
            map.bw.Write(RawTranslation);
        }
        #endregion
    }
}
