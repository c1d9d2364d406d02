namespace HaloMap
{
    /// <summary>
    /// The tag index. Its place comes from the header in memory; the tag table is its last
    /// 16 * TagCount bytes, and the meta follows the index.
    /// </summary>
    public class Index
    {
        #region Values
        public int TagCount;
        public int TagStart;
        /// <summary>
        /// Tag 0's stored meta pointer; the meta of tag 0 starts right after the index.
        /// </summary>
        public int SecondaryMgicConstant;
        /// <summary>
        /// Stored meta pointer less file position.
        /// </summary>
        public int SecondaryMagic;
        #endregion

        public void Read(Map map)
        {
            map.br.BaseStream.Position = map.Header.IndexOffset + 24;
            TagCount = map.br.ReadInt32();
            TagStart = map.Header.IndexOffset + map.Header.IndexSize - 16 * TagCount;
            map.br.BaseStream.Position = TagStart + 8;
            SecondaryMgicConstant = map.br.ReadInt32();
            SecondaryMagic = SecondaryMgicConstant - (map.Header.IndexOffset + map.Header.IndexSize);
        }
    }
}
