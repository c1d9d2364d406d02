namespace HaloMap
{
    /// <summary>
    /// A string id is 4 bytes: the string's index as a short, a zero byte, then the string's
    /// length. Reference is the string itself, taken from map.ScriptReferences.
    /// </summary>
    public class ScriptReference
    {
        #region Values
        public int Offset;
        public int Index;
        public string Reference;
        public byte Length;
        public string Description;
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
            Index = map.br.ReadInt16();
            map.br.ReadByte();
            Length = map.br.ReadByte();
            Reference = map.ScriptReferences[Index].Reference;
        }
        #endregion

        #region Write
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
            map.bw.BaseStream.Position = Position;
            map.bw.Write((short)Index);
            map.bw.Write((byte)0);
            map.bw.Write(Length);
        }
        #endregion
    }
}
