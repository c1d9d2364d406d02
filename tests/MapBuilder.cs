/*
 * Writes a synthetic map into a memory stream. Tests queue tags, strings and Front raw, then call
 * Layout once to write the header area, string-id tables, file table, unicode table, index and
 * zeroed meta. After that they patch meta with Int, Reflexive, TagRef and the other helpers, and
 * append raw with Raw. Each patch helper seeks to an absolute offset, writes, then seeks back to
 * the end, so later appends land after everything already written. Save stores the final length in
 * the header and writes the bytes to disk. MetaOffset stays null until Layout runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Gravemind.Tests
{
    /// <summary>
    /// Builds small map files laid out as the editor reads them: header, sound raw and the model
    /// raw table, string ids, file table, English unicode table, index, meta, then raw data.
    /// Pointers in meta are file offsets plus Magic.
    /// </summary>
    public class MapBuilder
    {
        /// <summary>
        /// MapType is written at header offset 332. Magic is added to every meta pointer, both in
        /// index entries and in Reflexive targets.
        /// </summary>
        public int MapType, Magic;
        public string Name = "test";
        /// <summary>
        /// Classes and Paths are parallel lists indexed by tag number. Each class must be four
        /// ASCII characters so that every index entry stays 16 bytes.
        /// </summary>
        public List<string> Classes = new List<string>(), Paths = new List<string>();
        public List<int> MetaSizes = new List<int>();
        /// <summary>
        /// Each string id must be at most 128 ASCII characters, because its padded block is 128 -
        /// length zero bytes and a negative size throws. Unicode holds the English table, measured
        /// in UTF-8 bytes.
        /// </summary>
        public List<string> Strings = new List<string>(), Unicode = new List<string>();
        /// <summary>
        /// Filled by Layout: the file offset of each tag's meta, indexed like Classes.
        /// </summary>
        public int[] MetaOffset;
        public int IndexOffset, IndexSize;
        /// <summary>Zero bytes left before the index, for raw data placed there (at IndexOffset - Gap).</summary>
        public int Gap;
        /// <summary>Raw after the header: sound raw, then from TableStart the model raw table.</summary>
        List<byte> front = new List<byte>();
        /// <summary>
        /// Header offset 748 receives 2048 + front.Count - TableStart. With no Front data and the
        /// default 2048, the model raw table size is 0.
        /// </summary>
        public int TableStart = 2048;
        MemoryStream ms = new MemoryStream();
        BinaryWriter bw;

        public MapBuilder(int mapType = 0, int magic = 0)
        {
            MapType = mapType;
            Magic = magic;
            bw = new BinaryWriter(ms);
        }

        /// <summary>
        /// Both 16-bit halves grow with the index: Ident(0) is 0xE1740000, and Ident(2) adds 2 *
        /// 0x10001 = 0x20002 to give 0xE1760002.
        /// </summary>
        public static int Ident(int index) { return unchecked((int)0xE1740000) + index * 0x10001; }

        /// <summary>
        /// The returned tag number is what MetaOffset, TagRef and Ident expect.
        /// </summary>
        public int AddTag(string cls, string path, int metaSize)
        {
            Classes.Add(cls);
            Paths.Add(path);
            MetaSizes.Add(metaSize);
            return Classes.Count - 1;
        }

        public void Layout()
        {
            int n = Classes.Count;
            // Placeholder header of zeros, filled by the Int and Ascii calls at the end of Layout
            // once every offset is known.
            bw.Write(new byte[2048]);
            bw.Write(front.ToArray());
            int sidMeta = Here();
            foreach (string s in Strings) { bw.Write(Encoding.ASCII.GetBytes(s)); bw.Write(new byte[128 - s.Length]); }
            // The index holds one int offset per string into the null-terminated table. For
            // "default" and "a" the offsets are 0 and 8.
            int sidIndex = Here(), sidTable = sidIndex + 4 * Strings.Count, t = 0;
            foreach (string s in Strings) { bw.Write(t); t += s.Length + 1; }
            foreach (string s in Strings) { bw.Write(Encoding.ASCII.GetBytes(s)); bw.Write((byte)0); }
            int sidTableSize = Here() - sidTable, fileTable = Here();
            List<int> pathOffsets = new List<int>();
            // Path offsets are relative to the start of the file table, not to the file.
            foreach (string p in Paths) { pathOffsets.Add(Here() - fileTable); bw.Write(Encoding.ASCII.GetBytes(p)); bw.Write((byte)0); }
            int fileTableSize = Here() - fileTable, fileIndex = Here();
            foreach (int o in pathOffsets) bw.Write(o);
            int uniIndex = Here(), uniTable = uniIndex + 8 * Unicode.Count;
            t = 0;
            // Each unicode index entry is 8 bytes: a short entry number, a zero short, then the
            // UTF-8 offset, which advances by byte count plus one for the null.
            for (int i = 0; i < Unicode.Count; i++) { bw.Write((short)i); bw.Write((short)0); bw.Write(t); t += Encoding.UTF8.GetByteCount(Unicode[i]) + 1; }
            foreach (string s in Unicode) { bw.Write(Encoding.UTF8.GetBytes(s)); bw.Write((byte)0); }
            int uniSize = Here() - uniTable;

            // The Gap zeros sit directly before the index, so raw placed there ends exactly at
            // IndexOffset.
            bw.Write(new byte[Gap]);
            IndexOffset = Here();
            // A 32-byte index header plus 16 bytes per tag, so three tags give an IndexSize of 80.
            IndexSize = 32 + 16 * n;
            int metaStart = IndexOffset + IndexSize, metaSize = 0;
            MetaOffset = new int[n];
            for (int i = 0; i < n; i++) { MetaOffset[i] = metaStart + metaSize; metaSize += MetaSizes[i]; }
            // The index header is 24 zero bytes, the tag count, then 4 zero bytes, totalling the
            // 32 counted in IndexSize.
            bw.Write(new byte[24]); bw.Write(n); bw.Write(new byte[4]);
            for (int i = 0; i < n; i++)
            {
                char[] c = Classes[i].ToCharArray();
                // Classes are stored reversed, so "scnr" is written as "rncs".
                Array.Reverse(c);
                bw.Write(Encoding.ASCII.GetBytes(c));
                bw.Write(Ident(i));
                bw.Write(MetaOffset[i] + Magic);
                bw.Write(MetaSizes[i]);
            }
            bw.Write(new byte[metaSize]);
            // When the first tag's meta has room, nine 28-byte blocks are written from offset 400,
            // the last ending at 640. Only the first block carries the count and size; all nine
            // point at the same index and table.
            if (n > 0 && MetaSizes[0] >= 652)
                for (int i = 0; i < 9; i++)
                {
                    ms.Position = MetaOffset[0] + 400 + 28 * i;
                    bw.Write(i == 0 ? Unicode.Count : 0); bw.Write(i == 0 ? uniSize : 0); bw.Write(uniIndex); bw.Write(uniTable);
                }

            // Header fields at offsets 16, 20, 24 and 28 hold the index offset, index size, meta
            // size and the end of meta.
            Ascii(0, "head"); Int(4, 8); Int(16, IndexOffset); Int(20, IndexSize); Int(24, metaSize); Int(28, metaStart + metaSize);
            Ascii(300, "01.01.01.0001"); Int(332, MapType);
            Int(364, sidMeta); Int(368, Strings.Count); Int(372, sidTableSize); Int(376, sidIndex); Int(380, sidTable);
            Ascii(420, Name); Ascii(456, "scenarios\\" + Name);
            Int(716, n); Int(720, fileTable); Int(724, fileTableSize); Int(728, fileIndex);
            Int(744, TableStart); Int(748, 2048 + front.Count - TableStart); Ascii(2044, "foot");
            // The unicode loop above left the position inside meta; this returns it to the end for
            // Raw and later writes.
            ms.Position = ms.Length;
        }

        int Here() { return (int)ms.Position; }

        /// <summary>
        /// Each helper restores the position to the end so that a later Raw or Layout write cannot
        /// overwrite patched data.
        /// </summary>
        public void Int(int pos, int v) { ms.Position = pos; bw.Write(v); ms.Position = ms.Length; }
        public void Short(int pos, short v) { ms.Position = pos; bw.Write(v); ms.Position = ms.Length; }
        public void Float(int pos, float v) { ms.Position = pos; bw.Write(v); ms.Position = ms.Length; }
        public void Bytes(int pos, byte[] v) { ms.Position = pos; bw.Write(v); ms.Position = ms.Length; }
        public void Ascii(int pos, string v) { Bytes(pos, Encoding.ASCII.GetBytes(v)); }
        /// <summary>Count and pointer of a reflexive whose entries start at file offset target.</summary>
        public void Reflexive(int pos, int count, int target) { Int(pos, count); Int(pos + 4, target + Magic); }
        /// <summary>
        /// A tag reference is the reversed class followed by that tag's Ident.
        /// </summary>
        public void TagRef(int pos, int tag) { char[] c = Classes[tag].ToCharArray(); Array.Reverse(c); Ascii(pos, new string(c)); Int(pos + 4, Ident(tag)); }
        /// <summary>
        /// The string index is written as a short at pos and the string's length byte at pos + 3.
        /// Byte pos + 2 is left as it was.
        /// </summary>
        public void StringId(int pos, int index) { Short(pos, (short)index); Bytes(pos + 3, new byte[] { (byte)Strings[index].Length }); }

        /// <summary>Adds bytes to the raw after the header (before Layout) and returns their offset.</summary>
        public int Front(byte[] data)
        {
            front.AddRange(data);
            // Returns the start of this chunk: a first call of 10 bytes returns 2048 and a second
            // returns 2058. Data added after Layout never reaches the file.
            return 2048 + front.Count - data.Length;
        }

        /// <summary>Appends bytes after everything written so far and returns their offset.</summary>
        public int Raw(byte[] data)
        {
            // Returns a plain file offset without Magic, so tests store it directly as a raw
            // pointer.
            int at = (int)ms.Length;
            ms.Position = at;
            bw.Write(data);
            return at;
        }

        public string Save(string path)
        {
            // Offset 8 gets the final length, including any Raw data appended after Layout.
            Int(8, (int)ms.Length);
            File.WriteAllBytes(path, ms.ToArray());
            return path;
        }
    }
}
