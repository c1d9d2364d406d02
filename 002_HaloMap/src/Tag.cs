/*
 * Tag holds a tag's class, path, offsets, identifier and lists of references, scripts and
 * reflexives. Clone copies the strings and the numeric fields into a new Tag. The new tag's lists
 * start empty from their initializers, so none of the three lists is carried over.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.IO;
using System.Xml.Serialization;
namespace HaloMap
{
    public class Tag : ICloneable
    {
        public string Class = "";
        public string Path;
        public int FileTableOffset;
        public int IndexOffset;
        /// <summary>
        /// -1 is the default when no identifier has been assigned.
        /// </summary>
        public int Identifier = -1;
        public int MetaOffset;
        public int RawMetaOffset;
        public int MetaSize;
        public List<TagReference> Idents = new List<TagReference>();
        public List<ScriptReference> ScriptReferences = new List<ScriptReference>();
        public List<Reflexive> Reflexives = new List<Reflexive>();
        public object Clone()
        {
            Tag tag = new Tag();
            tag.Class = (string)this.Class.Clone();
            // Path has no initializer, so Clone throws if Path was never set.
            tag.Path = (string)this.Path.Clone();
            tag.FileTableOffset = this.FileTableOffset;
            tag.IndexOffset = this.IndexOffset;
            tag.Identifier = this.Identifier;
            tag.MetaOffset = this.MetaOffset;
            tag.RawMetaOffset = this.RawMetaOffset;
            tag.MetaSize = this.MetaSize;
            return tag;
        }
    }
}
