using System;
using System.Collections.Generic;
using System.IO;

namespace HaloMap
{
    public class UnicodeEntry
    {
        private string unicode;
        /// <summary>
        /// Actual Unicode String
        /// </summary>
        public string Unicode
        {
            get { return unicode; }
            set { unicode = value; }
        }

        private int length;
        /// <summary>
        /// Length of string in file
        /// </summary>
        public int Length
        {
            get { return length; }
            set { length = value; }
        }

        private int indexoffset;
        /// <summary>
        /// Offset in the Unicode Index
        /// </summary>
        public int IndexOffset
        {
            get { return indexoffset; }
            set { indexoffset = value; }
        }
        private int tableoffset;
        /// <summary>
        /// Offset in the Unicode String Table
        /// </summary>
        public int TableOffset
        {
            get { return tableoffset; }
            set { tableoffset = value; }
        }

        private short id;
        /// <summary>
        /// ID the string takes up in the table
        /// </summary>
        public short ID
        {
            get { return id; }
            set { id = value; }
        }
        private short unknown;
        /// <summary>
        /// Unknown
        /// </summary>
        public short Unknown
        {
            get { return unknown; }
            set { unknown = value; }
        }
    }
    public class UnicodeTable
    {
        private int stringcount;
        /// <summary>
        /// Total Count of Strings in Table 
        /// </summary>
        public int UnicodeStringCount
        {
            get { return stringcount; }
            set { stringcount = value; }
        }

        private List<UnicodeEntry> unicodestrings = new List<UnicodeEntry>();
        /// <summary>
        /// List of all Unicode Entries in the Table
        /// </summary>
        public List<UnicodeEntry> UnicodeStrings
        {
            get { return unicodestrings; }
            set { unicodestrings = value; }
        }

        private int tablesize;
        /// <summary>
        /// Size of the Table for Each Language
        /// </summary>
        public int TableSize
        {
            get { return tablesize; }
            set { tablesize = value; }
        }

        private int indexoffset;
        /// <summary>
        /// Offset in the file of the Unicode Index
        /// </summary>
        public int IndexOffset
        {
            get { return indexoffset; }
            set { indexoffset = value; }
        }
        private int tableoffset;
        /// <summary>
        /// Offset in the file of the Unicode String Table
        /// </summary>
        public int TableOffset
        {
            get { return tableoffset; }
            set { tableoffset = value; }
        }
    }

    /// <summary>
    /// Halo Unicode Class
    /// </summary>
    public class Unicode
    {
        private int pointers;
        public int UnicodePointers
        {
            get { return pointers; }
            set { pointers = value; }
        }

        /// <summary>
        /// Nine tables, read in a fixed order from a single pointer block.
        /// </summary>
        private UnicodeTable[] tables = new UnicodeTable[9];
        public UnicodeTable[] Tables
        {
            get { return tables; }
            set { tables = value; }
        }

        public Unicode()
        {
            // The lookup arrays in Globals must be ready before any string is decoded.
            Globals.Initialize();
            for (int i = 0; i < 9; i++)
            {
                Tables[i] = new UnicodeTable();
                Tables[i].UnicodeStrings = new List<UnicodeEntry>();                
            }
        }

        /// <summary>
        /// Read in the unicode
        /// </summary>
        /// <param name="map">Map File</param>
        public void Read(Map map)
        {
            // The pointer block sits 400 bytes into the first tag's meta. Each table entry is 16
            // bytes read plus 12 skipped, a 28-byte stride.
            map.br.BaseStream.Position = map.Tags[0].MetaOffset + 400;
            UnicodePointers = (int)map.br.BaseStream.Position;
            for (int i = 0; i < 9; i++)
            {
                Tables[i].UnicodeStringCount = map.br.ReadInt32();
                Tables[i].TableSize = map.br.ReadInt32();
                Tables[i].IndexOffset = map.br.ReadInt32();
                Tables[i].TableOffset = map.br.ReadInt32();
                map.br.BaseStream.Position += 12;
            }

            for (int i = 0; i < 9; i++)
            {
                map.br.BaseStream.Position = Tables[i].IndexOffset;
                // Each index entry is 8 bytes: a 16-bit ID, a 16-bit value kept as Unknown, and a
                // 32-bit offset relative to TableOffset.
                for (int j = 0; j < Tables[i].UnicodeStringCount; j++)
                {
                    UnicodeEntry ue = new UnicodeEntry();
                    ue.ID = map.br.ReadInt16();
                    ue.Unknown = map.br.ReadInt16();
                    ue.TableOffset = map.br.ReadInt32();
                    Tables[i].UnicodeStrings.Add(ue);
                }

                map.br.BaseStream.Position = Tables[i].TableOffset;
                for (int j = 0; j < Tables[i].UnicodeStringCount; j++)
                {
                    // Entry j's string runs from its own offset up to the next entry's offset (the
                    // table's end for the last entry). Everything read up to that point is appended
                    // to entry j.
                    int End = j + 1 < Tables[i].UnicodeStringCount ? Tables[i].UnicodeStrings[j + 1].TableOffset : Tables[i].TableSize;
                    while (map.br.BaseStream.Position < (Tables[i].TableOffset + End))
                    {
                        byte letter = map.br.ReadByte();
                        switch (letter)
                        {
                            // If the following two bytes do not match, the position is stepped
                            // back so they are read again as ordinary characters.
                            case 226: // For Unicode Apostrophe
                                short aed = map.br.ReadInt16();
                                if (aed == -26240)
                                {
                                    Tables[i].UnicodeStrings[j].Unicode += "'";
                                }
                                else
                                {
                                    Tables[i].UnicodeStrings[j].Unicode += (char)letter;
                                    map.br.BaseStream.Position -= 2;
                                }
                                Tables[i].UnicodeStrings[j].Length += 1;
                                break;
                            case 238: // Byte, probably a specifier for a DWORD containing a Unicode Character
                                // Three bytes are consumed here but Length grows by 4. A value
                                // missing from Globals.uniDwords is shown as "[?]".
                                short twobyte = map.br.ReadInt16();
                                int index = Array.IndexOf(Globals.uniDwords,(int)twobyte);
                                if (index == -1)
                                    Tables[i].UnicodeStrings[j].Unicode += "[?]";
                                else
                                    Tables[i].UnicodeStrings[j].Unicode += Globals.uniTranslations[index];
                                Tables[i].UnicodeStrings[j].Length += 4;
                                break;
                            case 13: // New Line
                                // The byte after 13 is skipped. A literal backslash-r-backslash-n
                                // with spaces is inserted instead of a real line break.
                                map.br.BaseStream.Position += 1;
                                Tables[i].UnicodeStrings[j].Unicode += " \\r\\n ";
                                Tables[i].UnicodeStrings[j].Length += 1;
                                break;
                            case 0: // End of string
                                break;
                            default:
                                // Each byte becomes one char with no decoding, so other multi-byte
                                // sequences appear as separate characters.
                                Tables[i].UnicodeStrings[j].Unicode += (char)letter;
                                Tables[i].UnicodeStrings[j].Length += 1;
                                break;
                        }
                    }
                }
            }
        }
    }
}
