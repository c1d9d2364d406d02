/*
 * Holds one tag's class, path, identifier and file positions, along with lists of its tag
 * references, script references and reflexives.
 */
using System;
using System.Collections.Generic;

namespace Gravemind
{
    public class Tag : ICloneable
    {
        /// <summary>
        /// The clone copies the two strings and the numeric fields only. Its Idents,
        /// ScriptReferences and Reflexives start as the new empty lists from the field
        /// initializers.
        /// </summary>
        public object Clone()
        {
            Tag clone = new Tag();
            clone.Class = (String)Class.Clone();
            clone.Path = (String)Path.Clone();
            clone.FileTableOffset = FileTableOffset;
            clone.IndexOffset = IndexOffset;
            clone.Identifier = Identifier;
            clone.MetaOffset = MetaOffset;
            clone.RawMetaOffset = RawMetaOffset;
            clone.MetaSize = MetaSize;
            return clone;
        }
        public string Class = "";
        public string Path;
        public List<TagReference> Idents = new List<TagReference>();
        public List<ScriptReference> ScriptReferences = new List<ScriptReference>();
        public List<Reflexive> Reflexives = new List<Reflexive>();
        public int FileTableOffset;
        public int IndexOffset;
        public int Identifier;
        public int MetaOffset;
        public int RawMetaOffset;
        public int MetaSize;
    }
}
