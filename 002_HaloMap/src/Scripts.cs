using System.Text;

namespace HaloMap
{
    /// <summary>
    /// The map's string ids: SIDCount ints at SIDIndexOffset, each the offset of a NUL-ended
    /// string in the table at SIDTableOffset.
    /// </summary>
    public class Scripts
    {
        public void ReadReferences(Map map)
        {
            map.ScriptReferences.Clear();
            for (int i = 0; i < map.Header.SIDCount; i++)
            {
                map.br.BaseStream.Position = map.Header.SIDIndexOffset + i * 4;
                map.br.BaseStream.Position = map.Header.SIDTableOffset + map.br.ReadInt32();
                StringBuilder sb = new StringBuilder();
                char readChar;
                while ((readChar = map.br.ReadChar()) != 0)
                {
                    sb.Append(readChar);
                }
                ScriptReference sr = new ScriptReference();
                sr.Index = i;
                sr.Reference = sb.ToString();
                sr.Length = (byte)sr.Reference.Length;
                map.ScriptReferences.Add(sr);
            }
        }
    }
}
