/*
 * Reads and writes an 8-byte tag reference, four reversed class characters then a 32-bit
 * identifier, and resolves it against map.Tags. Overloads without a bool take Offset relative to
 * map.SelectedTag.MetaOffset; the bool overloads use an absolute stream position and ignore the
 * flag's value. Read decides LoneID, which Write then uses to leave the class bytes untouched.
 */
using System;
using System.IO;

using Microsoft.VisualBasic;

namespace HaloMap
{
    public class TagReference
    {
        #region Values
        public int Offset;
        public string Class;
        public int Ident;
        public string Description;
        public Tag Tag;
        /// <summary>
        /// Set when the reference was resolved by identifier alone or not at all; Write then skips
        /// the four class bytes.
        /// </summary>
        private bool LoneID = false;
        #endregion

        public void Read(Map map, int Offset)
        {
            this.Offset = Offset;
            Read(map);
        }

        public void Read(Map map)
        {
            map.br.BaseStream.Position = (map.SelectedTag.MetaOffset + Offset);
            try
            {
                // The four characters are stored reversed: bytes "d", "c", "b", "a" give the class
                // "abcd". If they cannot be decoded the class becomes "Null".
                Class = Strings.StrReverse(new string(map.br.ReadChars(4)));
            }
            catch (Exception)
            {
                Class = "Null";
            }
            this.Ident = map.br.ReadInt32();
            // Tags are scanned in order and the first hit wins: a class match with the same
            // identifier, or any tag of the class when the identifier is -1 (its path then set to
            // "Null"), else a tag with the same identifier whatever its class, whose class is then
            // taken.
            for (int i = 0; i < map.Tags.Count; i++)
            {
                if (map.Tags[i].Class == Class && (map.Tags[i].Identifier == this.Ident || this.Ident == -1))
                {
                    this.Tag = (Tag)map.Tags[i].Clone();
                    this.Tag.Path = (this.Ident == -1) ? "Null" : this.Tag.Path;
                    return;
                }
                if (map.Tags[i].Identifier == this.Ident)
                {
                    LoneID = true;
                    this.Tag = (Tag)map.Tags[i].Clone();
                    Class = this.Tag.Class;
                    return;
                }                
            }
            // Nothing matched: the reference gets a new Tag with identifier -1 and path "Null",
            // and LoneID is set.
            LoneID = true;
            this.Tag = new Tag();
            this.Tag.Identifier = -1;
            Class = "Null";
            this.Tag.Path = "Null";
        }

        public void Read(Map map, int Offset, bool b)
        {
            map.br.BaseStream.Position = Offset;
            Read(map, b);
        }

        public void Read(Map map, bool b)
        {
            // The reference's position is taken from wherever the stream already is, so Offset
            // here is absolute.
            Offset = (int)map.br.BaseStream.Position;
            try
            {
                Class = Strings.StrReverse(new string(map.br.ReadChars(4)));
            }
            catch (Exception)
            {
                Class = "Null";
            }
            this.Ident = map.br.ReadInt32();
            for (int i = 0; i < map.Tags.Count; i++)
            {
                if (map.Tags[i].Class == Class && (map.Tags[i].Identifier == this.Ident || this.Ident == -1))
                {
                    this.Tag = (Tag)map.Tags[i].Clone();
                    this.Tag.Path = (this.Ident == -1) ? "Null" : this.Tag.Path;
                    return;
                }
                if (map.Tags[i].Identifier == this.Ident)
                {
                    LoneID = true;
                    this.Tag = (Tag)map.Tags[i].Clone();
                    Class = this.Tag.Class;
                    return;
                }
            }
            LoneID = true;
            this.Tag = new Tag();
            this.Tag.Identifier = -1;
            Class = "Null";
            this.Tag.Path = "Null";
        }

        public void Null(Map map)
        {
            // Clears only the identifier at +4 by writing -1; the class bytes stay.
            map.bw.BaseStream.Position = (map.SelectedTag.MetaOffset + Offset + 4);
            map.bw.Write(-1);
        }

        public void Write(Map map, int Offset)
        {
            this.Offset = Offset;
            Write(map);
        }

        public void Write(Map map)
        {
            map.bw.BaseStream.Position = (map.SelectedTag.MetaOffset + Offset);
            if (LoneID) { map.bw.BaseStream.Position += 4; } else { map.bw.Write(Strings.StrReverse(Class).ToCharArray()); }
            // A "Null" path writes -1 rather than the tag's identifier.
            if (Tag.Path == "Null") { map.bw.Write(-1); } else { map.bw.Write(this.Tag.Identifier); }
        }

        public void Write(Map map, bool b)
        {
            map.bw.BaseStream.Position = (Offset);
            if (LoneID) { map.bw.BaseStream.Position += 4; } else { map.bw.Write(Strings.StrReverse(Class).ToCharArray()); }
            if (Tag.Path == "Null") { map.bw.Write(-1); } else { map.bw.Write(this.Tag.Identifier); }
        }

        public void Write(Map map, int Offset, bool b)
        {
            map.bw.BaseStream.Position = (Offset);
            if (LoneID) { map.bw.BaseStream.Position += 4; } else { map.bw.Write(Strings.StrReverse(Class).ToCharArray()); }
            if (Tag.Path == "Null") { map.bw.Write(-1); } else { map.bw.Write(this.Tag.Identifier); }
        }
    }
}
