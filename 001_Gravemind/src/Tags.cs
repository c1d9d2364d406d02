/*
 * Loads a map's tag index and path table into map.Tags, optionally shows the paths grouped by
 * four-character class in a TreeView, and filters tags by class. It also exports a tag's meta as
 * raw bytes plus an XML sidecar listing its tag references, reflexives and script references,
 * writes that meta back in place, exports a tag together with everything it references, and
 * splices exported tags back into the map with Build. All of this works through the map's shared
 * reader br and writer bw, map.SelectedTag, map.Header and map.Index, so the in-memory tables must
 * match the file: Build re-reads them after each tag it inserts. Inside one insertion, every
 * offset taken from the old tables must add ShiftAmount, the running count of bytes inserted ahead
 * of it.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using System.Collections.Generic;
using HaloMap.BSP;

namespace HaloMap
{
    /// <summary>
    /// Holds no fields of its own; every method works on the Map it is given, and the static
    /// filters can be used without an instance.
    /// </summary>
    public class Tags
    {
        #region Read Tags
        /// <summary>
        /// Rebuilds map.Tags from the file in two passes: TagCount 16-byte records from
        /// Index.TagStart, then the same number of zero-terminated paths from
        /// Header.FileTableOffset. The i-th path is given to the i-th record, so both tables must
        /// list tags in the same order.
        /// </summary>
        public void Read(Map map)
        {
            //tags have 16 byte headers
            //tag headers contain class, id, doffsets, and sizes from index table
            map.Tags.Clear();
            map.br.BaseStream.Position = map.Index.TagStart;
            for (int i = 0; i < map.Index.TagCount; i++)
            {
                Tag tag = new Tag();
                tag.IndexOffset = (int)map.br.BaseStream.Position;
                // The four class characters are stored in reverse order, so "abcd" in the file
                // becomes the class "dcba".
                tag.Class = Strings.StrReverse(new string(map.br.ReadChars(4)));
                tag.Identifier = map.br.ReadInt32();
                tag.RawMetaOffset = map.br.ReadInt32();
                // The index stores meta offsets with SecondaryMagic added, so subtracting it gives
                // a file position: a raw value of 0x1800 with a magic of 0x800 gives MetaOffset
                // 0x1000.
                tag.MetaOffset = tag.RawMetaOffset - map.Index.SecondaryMagic;
                tag.MetaSize = map.br.ReadInt32();
                map.Tags.Add(tag);
            }
            // Paths follow one another with no lengths, so they can only be read in sequence;
            // FileTableOffset keeps where each one starts, which Build relies on when it rewrites
            // the table.
            map.br.BaseStream.Position = (int)map.Header.FileTableOffset;
            for (int i = 0; i < map.Index.TagCount; i++)
            {
                map.Tags[i].FileTableOffset = (int)map.br.BaseStream.Position;
                char readChar;
                // Characters are appended until a zero character; a path with no terminator reads
                // on to the end of the stream, where BinaryReader throws EndOfStreamException.
                while ((readChar = map.br.ReadChar()) != 0)
                {
                    map.Tags[i].Path += readChar;
                }
            }
        }
        /// <summary>
        /// Parses the same two tables as Read(map) and then builds the tree; unlike Read(map) it
        /// adds to map.Tags without clearing it first, and the path loop fills entries 0 to
        /// TagCount-1.
        /// </summary>
        public void Read(Map map, TreeView TV)
        {
            //tags have 16 byte headers
            //tag headers contain class, id, doffsets, and sizes from index table
            map.br.BaseStream.Position = map.Index.TagStart;
            for (int i = 0; i < map.Index.TagCount; i++)
            {
                Tag tag = new Tag();
                tag.IndexOffset = (int)map.br.BaseStream.Position;
                tag.Class = Strings.StrReverse(new string(map.br.ReadChars(4)));
                tag.Identifier = map.br.ReadInt32();
                tag.RawMetaOffset = map.br.ReadInt32();
                tag.MetaOffset = tag.RawMetaOffset - map.Index.SecondaryMagic;
                tag.MetaSize = map.br.ReadInt32();
                map.Tags.Add(tag);
            }
            map.br.BaseStream.Position = (int)map.Header.FileTableOffset;
            for (int i = 0; i < map.Index.TagCount; i++)
            {
                map.Tags[i].FileTableOffset = (int)map.br.BaseStream.Position;
                char readChar;
                while ((readChar = map.br.ReadChar()) != 0)
                {
                    map.Tags[i].Path += readChar;
                }
            }
            // Class nodes are hung under TV.Nodes[0], the first root node, which is the map-name
            // node only when the view starts empty.
            TV.Nodes.Add(map.Header.MapName);
            // The ListBox is never shown; its Items collection serves as the set of classes
            // already given a node, so each class gets one node even though the outer loop visits
            // every tag.
            ListBox listbox = new ListBox();
            for (int i = 0; i < map.Index.TagCount; i++)
            {
                if (!(listbox.Items.Contains(map.Tags[i].Class)))
                {
                    listbox.Items.Add(map.Tags[i].Class);
                    TreeNode node = new TreeNode(map.Tags[i].Class);
                    // Every tag is scanned once per distinct class, so the work grows with tags
                    // times classes; DoEvents below lets the window repaint between classes on
                    // large maps.
                    foreach (Tag tag in map.Tags)
                    {
                        if (tag.Class == node.Text)
                        {
                            node.Nodes.Add(tag.Path);
                        }
                    }
                    TV.Nodes[0].Nodes.Add(node);
                    Application.DoEvents();
                }
            }
            // Sort orders every level by node text, so classes and the paths inside each class
            // come out alphabetical whatever the file order.
            TV.Sort();
            TV.Nodes[0].Expand();
        }
        /// <summary>
        /// Same as Read(map); no separate handling is kept for this map kind.
        /// </summary>
        public void ReadMP(Map map)
        {
            Read(map);
        }
        /// <summary>
        /// Same as Read(map, TV).
        /// </summary>
        public void ReadMP(Map map, TreeView TV)
        {
            Read(map, TV);
        }
        #endregion
        #region Filters
        /// <summary>
        /// Returns a new list of the tags whose Class equals "snd!", in map.Tags order; the match
        /// is exact and case-sensitive, and no match gives an empty list. The other filters below
        /// use the same scan with a different class string.
        /// </summary>
        public static List<Tag> FilterSounds(Map map)
        {
            List<Tag> tagList = new List<Tag>();
            foreach (Tag tag in map.Tags)
            {
                if (tag.Class == "snd!")
                {
                    tagList.Add(tag);
                }
            }
            return tagList;
        }
        /// <summary>
        /// Build uses this list to move the raw pointers of every existing tag of class "mode" past
        /// inserted raw.
        /// </summary>
        public static List<Tag> FilterModels(Map map)
        {
            List<Tag> tagList = new List<Tag>();
            foreach (Tag tag in map.Tags)
            {
                if (tag.Class == "mode")
                {
                    tagList.Add(tag);
                }
            }
            return tagList;
        }
        /// <summary>
        /// Build uses only the count of this list, asking whether to add a new one when it is not
        /// 8.
        /// </summary>
        public static List<Tag> FilterBSP(Map map)
        {
            List<Tag> tagList = new List<Tag>();
            foreach (Tag tag in map.Tags)
            {
                if (tag.Class == "SBSP")
                {
                    tagList.Add(tag);
                }
            }
            return tagList;
        }
        /// <summary>
        /// Tags of class "ltmp", in map.Tags order.
        /// </summary>
        public static List<Tag> FilterLightmaps(Map map)
        {
            List<Tag> tagList = new List<Tag>();
            foreach (Tag tag in map.Tags)
            {
                if (tag.Class == "ltmp")
                {
                    tagList.Add(tag);
                }
            }
            return tagList;
        }
        /// <summary>
        /// Build reads each of these tags at +56 to find the highest raw offset before inserting
        /// decorator raw, and later moves that pointer.
        /// </summary>
        public static List<Tag> FilterDecorators(Map map)
        {
            List<Tag> tagList = new List<Tag>();
            foreach (Tag tag in map.Tags)
            {
                if (tag.Class == "DECR")
                {
                    tagList.Add(tag);
                }
            }
            return tagList;
        }
        /// <summary>
        /// Build walks the reflexive at +0 of each of these tags to place new weather raw and to
        /// move existing pointers.
        /// </summary>
        public static List<Tag> FilterWeather(Map map)
        {
            List<Tag> tagList = new List<Tag>();
            foreach (Tag tag in map.Tags)
            {
                if (tag.Class == "weat")
                {
                    tagList.Add(tag);
                }
            }
            return tagList;
        }

        /// <summary>
        /// Build moves the pointer at +160 of each of these tags when raw is inserted ahead of it.
        /// </summary>
        public static List<Tag> FilterParticles(Map map)
        {
            List<Tag> tagList = new List<Tag>();
            foreach (Tag tag in map.Tags)
            {
                if (tag.Class == "PRTM")
                {
                    tagList.Add(tag);
                }
            }
            return tagList;
        }
        /// <summary>
        /// Tags of class "coll", in map.Tags order.
        /// </summary>
        public static List<Tag> FilterCollision(Map map)
        {
            List<Tag> tagList = new List<Tag>();
            foreach (Tag tag in map.Tags)
            {
                if (tag.Class == "coll")
                {
                    tagList.Add(tag);
                }
            }
            return tagList;
        }
        /// <summary>
        /// Tags of class "jmad", in map.Tags order.
        /// </summary>
        public static List<Tag> FilterAnimations(Map map)
        {
            List<Tag> tagList = new List<Tag>();
            foreach (Tag tag in map.Tags)
            {
                if (tag.Class == "jmad")
                {
                    tagList.Add(tag);
                }
            }
            return tagList;
        }
        /// <summary>
        /// Build moves the three values at +28, +32 and +36 of each 116-byte entry under +68 in
        /// these tags.
        /// </summary>
        public static List<Tag> FilterBitmaps(Map map)
        {
            List<Tag> tagList = new List<Tag>();
            foreach (Tag tag in map.Tags)
            {
                if (tag.Class == "bitm")
                {
                    tagList.Add(tag);
                }
            }
            return tagList;
        }
        #endregion
        #region Extraction
        /// <summary>
        /// The class as extracted files name it: '*' becomes '!', and '/', '\', '<' and '>' become '_'.
        /// </summary>
        public static string FileClass(string Class)
        {
            // For example "ab*<c>" becomes "ab!_c_"; the result is used both for the sidecar's
            // extension and for the list lines Build matches against.
            return Class.Replace('*', '!').Replace('/', '_').Replace('\\', '_').Replace('<', '_').Replace('>', '_');
        }
        /// <summary>
        /// Writes the XML sidecar at Location plus "." and the class, then MetaSize bytes of meta
        /// at Location itself. PluginReader.ReadReferences is run while Tag is the selected tag,
        /// and the XML is written from map.SelectedTag's lists, which at that point are Tag's; the
        /// earlier selection is put back at the end.
        /// </summary>
        public void ExtractMeta(Map map, Tag Tag, string Location)
        {
            Tag selectedTag = map.SelectedTag;
            map.SelectedTag = Tag;
            // Fills Tag's Idents, Reflexives and ScriptReferences; SaveRecrusive depends on this
            // call having run before it walks Tag.Idents.
            PluginReader.ReadReferences(map);
            string altClass = FileClass(map.SelectedTag.Class);
            // XmlWriter.Create overwrites an existing file of the same name.
            XmlWriter xw = XmlWriter.Create(Location + "." + altClass);
            xw.WriteStartDocument();
            xw.WriteStartElement("Tag");
            xw.WriteElementString("Class", Tag.Class);
            xw.WriteElementString("Path", Tag.Path);
            xw.WriteElementString("Ident", Tag.Identifier.ToString());
            xw.WriteElementString("Size", Tag.MetaSize.ToString());
            // The three counts come first because InjectMeta and Build read exactly that many
            // child elements, in the order written here, with fixed-name ReadElementString calls;
            // adding or reordering elements here breaks both readers.
            xw.WriteElementString("IdentCount", Tag.Idents.Count.ToString());
            xw.WriteElementString("ReflexiveCount", Tag.Reflexives.Count.ToString());
            xw.WriteElementString("ScriptCount", Tag.ScriptReferences.Count.ToString());
            foreach (TagReference tagref in map.SelectedTag.Idents)
            {
                xw.WriteStartElement("TagReference");
                xw.WriteElementString("Class", tagref.Class);
                xw.WriteElementString("Path", tagref.Tag.Path);
                xw.WriteElementString("Ident", tagref.Tag.Identifier.ToString());
                xw.WriteElementString("Offset", tagref.Offset.ToString());
                xw.WriteEndElement();
            }
            foreach (Reflexive reflexive in map.SelectedTag.Reflexives)
            {
                xw.WriteStartElement("Reflexive");
                xw.WriteElementString("ChunkCount", reflexive.ChunkCount.ToString());
                xw.WriteElementString("ChunkSize", reflexive.ChunkSize.ToString());
                // Translation is stored relative to the tag's own meta so the meta can be put back
                // at another address: an absolute 0x5230 in a tag at 0x5000 is written as 0x230.
                xw.WriteElementString("Translation", (reflexive.Translation - map.SelectedTag.MetaOffset).ToString());
                xw.WriteElementString("Offset", reflexive.Offset.ToString());
                xw.WriteEndElement();
            }
            foreach (ScriptReference script in map.SelectedTag.ScriptReferences)
            {
                xw.WriteStartElement("ScriptReference");
                xw.WriteElementString("Offset", script.Offset.ToString());
                xw.WriteElementString("Index", script.Index.ToString());
                xw.WriteElementString("Reference", script.Reference);
                xw.WriteEndElement();
            }
            xw.WriteEndElement();
            xw.Close();
            // FileMode.Create truncates an existing file; the meta is copied from MetaOffset in
            // one read of MetaSize bytes.
            BinaryWriter bw = new BinaryWriter(new FileStream(Location, FileMode.Create, FileAccess.Write, FileShare.Write));
            map.br.BaseStream.Position = Tag.MetaOffset;
            bw.Write(map.br.ReadBytes(Tag.MetaSize));
            bw.Close();
            map.SelectedTag = selectedTag;
        }
        /// <summary>
        /// Gives the same output as ExtractMeta for the same arguments.
        /// </summary>
        public void MorphMeta(Map map, Tag Tag, string Location)
        {
            ExtractMeta(map, Tag, Location);
        }
        /// <summary>
        /// Loads the sidecar at Location and writes the raw meta from the file of the same name
        /// without its last extension over Tag's meta, then rewrites each tag reference, reflexive
        /// and script reference from the XML. The three lists are cleared before parsing, so a file
        /// rejected below leaves them empty.
        /// </summary>
        public void InjectMeta(Map map, Tag Tag, string Location)
        {
            XmlTextReader xr = new XmlTextReader(new FileStream(Location, FileMode.Open, FileAccess.Read, FileShare.Read));
            // With no resolver the reader does not fetch external DTDs or entities named in the
            // file.
            xr.XmlResolver = null;
            int MetaSize = 0;
            Tag.Idents.Clear();
            Tag.Reflexives.Clear();
            Tag.ScriptReferences.Clear();
            while (xr.Read())
            {
                switch (xr.NodeType)
                {
                    case XmlNodeType.Element:
                        // The body of this case consumes the whole Tag element, so in a file
                        // written by ExtractMeta the outer loop meets no later Element nodes; any
                        // other first element aborts the injection.
                        if (xr.Name != "Tag")
                        {
                            MessageBox.Show("Invalid Meta!");
                            xr.Close();
                            return;
                        }
                        xr.ReadStartElement();
                        // Class, Path and Ident from the file are read only to step past them; the
                        // target tag keeps its own.
                        xr.ReadElementString("Class");
                        xr.ReadElementString("Path");
                        xr.ReadElementString("Ident");
                        MetaSize = Convert.ToInt32(xr.ReadElementString("Size"));
                        // The meta is written in place, so it may shrink but not grow; a file
                        // whose Size exceeds the current MetaSize is refused before anything is
                        // written.
                        if (MetaSize > Tag.MetaSize)
                        {
                            MessageBox.Show("New Meta is to big!");
                            xr.Close();
                            return;
                        }
                        int IdentCount = Convert.ToInt32(xr.ReadElementString("IdentCount"));
                        int ReflexiveCount = Convert.ToInt32(xr.ReadElementString("ReflexiveCount"));
                        int ScriptCount = Convert.ToInt32(xr.ReadElementString("ScriptCount"));
                        // ReadStartElement is called without a name, so the children must come in
                        // ExtractMeta's order: all TagReference elements, then Reflexive, then
                        // ScriptReference.
                        for (int i = 0; i < IdentCount; i++)
                        {
                            TagReference TR = new TagReference();
                            TR.Tag = new Tag();
                            xr.ReadStartElement();
                            TR.Class = TR.Tag.Class = xr.ReadElementString("Class");
                            TR.Tag.Path = xr.ReadElementString("Path");
                            TR.Ident = TR.Tag.Identifier = Convert.ToInt32(xr.ReadElementString("Ident"));
                            TR.Offset = Convert.ToInt32(xr.ReadElementString("Offset"));
                            xr.ReadEndElement();
                            Tag.Idents.Add(TR);
                        }
                        for (int i = 0; i < ReflexiveCount; i++)
                        {
                            Reflexive reflexive = new Reflexive();
                            xr.ReadStartElement();
                            reflexive.ChunkCount = Convert.ToInt32(xr.ReadElementString("ChunkCount"));
                            reflexive.ChunkSize = Convert.ToInt32(xr.ReadElementString("ChunkSize"));
                            reflexive.Translation = Convert.ToInt32(xr.ReadElementString("Translation"));
                            reflexive.Offset = Convert.ToInt32(xr.ReadElementString("Offset"));
                            xr.ReadEndElement();
                            Tag.Reflexives.Add(reflexive);
                        }
                        for (int i = 0; i < ScriptCount; i++)
                        {
                            ScriptReference script = new ScriptReference();
                            xr.ReadStartElement();
                            script.Offset = Convert.ToInt32(xr.ReadElementString("Offset"));
                            script.Index = Convert.ToInt32(xr.ReadElementString("Index"));
                            script.Reference = xr.ReadElementString("Reference");
                            xr.ReadEndElement();
                            Tag.ScriptReferences.Add(script);
                        }
                        break;
                }
            }
            xr.Close();
            // Strips the sidecar's extension to reach the raw meta; a Location with no '.' makes
            // LastIndexOf return -1 and Remove throw ArgumentOutOfRangeException.
            BinaryReader br = new BinaryReader(new FileStream(Location.Remove(Location.LastIndexOf(".")), FileMode.Open, FileAccess.Read, FileShare.Read));
            map.bw.BaseStream.Position = Tag.MetaOffset;
            // The whole raw file is written, whatever its length; the zero fill below then counts
            // from the XML's Size to the old MetaSize, so an old size of 0x100 and a Size of 0xC0
            // add 0x40 zero bytes.
            map.bw.Write(br.ReadBytes((int)br.BaseStream.Length));
            br.Close();
            for (int i = MetaSize; i < Tag.MetaSize; i++)
            {
                map.bw.Write((byte)0);
            }

            // Each reference is resolved afresh by identifier in this map through FindTag before
            // being written, with the writer placed on the field inside the meta first.
            foreach (TagReference tagref in Tag.Idents)
            {
                TagReference tempRef = tagref;
                map.bw.BaseStream.Position = Tag.MetaOffset + tempRef.Offset;
                tempRef.Tag = map.FindTag(tempRef.Ident);
                tempRef.Write(map, tempRef.Offset);
            }
            foreach (Reflexive reflexive in Tag.Reflexives)
            {
                Reflexive tempRef = reflexive;
                map.bw.BaseStream.Position = Tag.MetaOffset + tempRef.Offset;
                // Turns the relative Translation from the XML back into an absolute one, the
                // reverse of ExtractMeta: 0x230 in a tag now at 0x7000 becomes 0x7230.
                tempRef.Translation += (int)Tag.MetaOffset;
                tempRef.Write(map, tempRef.Offset);
            }
            foreach (ScriptReference script in Tag.ScriptReferences)
            {
                ScriptReference tempRef = script;
                map.bw.BaseStream.Position = Tag.MetaOffset + tempRef.Offset;
                // Script references are matched by their string, not by the stored index, and the
                // index, string and length are taken from the map's own table before writing.
                tempRef.Index = map.FindScript(tempRef.Reference);
                tempRef.Reference = map.ScriptReferences[tempRef.Index].Reference;
                tempRef.Length = (byte)tempRef.Reference.Length;
                tempRef.Write(map, tempRef.Offset);
            }
        }
        /// <summary>
        /// Exports the selected tag and, depth first, every tag it references into folders under
        /// Location, and writes a list file named after the last path segment plus ".Tag": a path
        /// "a\b\c" gives "Location\c.Tag". Build takes that list file as its input. Nothing is
        /// written when VerifySettings returns false.
        /// </summary>
        public void RecrusiveExtract(Map map, string Location)
        {
            if (!(map.VerifySettings()))
            {
                MessageBox.Show("Error finding external map!", "Operation Aborted");
                return;
            }
            // LastIndexOf returns -1 for a path with no backslash, so start becomes 0 and the
            // whole path is used as the name.
            int start = map.SelectedTag.Path.LastIndexOf("\\") + 1;
            StreamWriter sw = new StreamWriter(new FileStream(Location + "\\" + map.SelectedTag.Path.Substring(start, map.SelectedTag.Path.Length - start) + ".Tag", FileMode.Create));
            SaveRecrusive(map, sw, map.SelectedTag, Location);
            sw.Close();
        }
        /// <summary>
        /// Exports one tag's meta, sidecar and class raw, then recurses into each reference, and
        /// appends the tag's list line only after all its references. The list is therefore in
        /// post-order, with referenced tags before the tags that use them. No set of visited tags
        /// is kept, so a tag reached along two paths is exported and listed once for each.
        /// </summary>
        private void SaveRecrusive(Map map, StreamWriter sw, Tag Tag, string Location)
        {
            // Strip Directory from Tag path
            int Offset = Tag.Path.LastIndexOf("\\") + 1;
            // A path "objects\x\y" gives Directory "\objects\x\" and Name "y"; the leading
            // backslash lets the result be appended straight to Location.
            string Directory = "\\" + Tag.Path.Substring(0, Offset);
            System.IO.Directory.CreateDirectory(Location + Directory);
            string Name = Tag.Path.Substring(Offset, Tag.Path.Length - Offset);
            string FinalPath = Directory + Name;
            // Only '*', '<' and '>' are replaced here, unlike FileClass, because the backslashes
            // are folder separators; Build rebuilds the same string from reference paths with the
            // same three replacements to find lines in the list.
            FinalPath = FinalPath.Replace('*', '!');
            FinalPath = FinalPath.Replace("<", "_");
            FinalPath = FinalPath.Replace(">", "_");

            // Must run before the loop below, because it is what fills Tag.Idents.
            ExtractMeta(map, Tag, Location + FinalPath);
            SaveRaw(map, Tag, Location);
            foreach (TagReference tag in Tag.Idents)
            {
                // References with identifier -1 are skipped.
                if (!(tag.Tag.Identifier == -1))
                {
                    SaveRecrusive(map, sw, tag.Tag, Location);
                    SaveRaw(map, tag.Tag, Location);
                }
            }
            // The list line is the folder-relative path plus "." and the class, for example
            // "\objects\x\y.bitm"; Build opens this path as the sidecar and strips the extension
            // to reach the raw meta.
            sw.WriteLine(FinalPath + "." + FileClass(Tag.Class));
        }
        /// <summary>
        /// Writes a tag's class-specific raw under Location, choosing the writer by class; tags
        /// whose Path or Class is "Null" are skipped, and other classes write nothing except the
        /// last tag in map.Tags, which goes to CoconutRaw.
        /// </summary>
        public void SaveRaw(Map map, Tag tag, string Location)
        {
            if (tag.Path != "Null" && tag.Class != "Null")
            {
                // The folder is created from the part of the path up to and including its last
                // backslash, so the writers called below can create files straight away.
                Directory.CreateDirectory(Location + "\\" + tag.Path.Substring(0, tag.Path.LastIndexOf("\\") + 1));
                switch (tag.Class)
                {
                    case "bitm":
                        BitmapRaw.Decompile(map, tag, Location + "\\" + tag.Path);
                        break;
                    case "mode":
                        ModelRaw.Decompile(map, tag, Location + "\\" + tag.Path);
                        break;
                    case "DECR":
                        DecoratorRaw.Decompile(map, tag, Location + "\\" + tag.Path);
                        break;
                    case "PRTM":
                        ParticleRaw.Decompile(map, tag, Location + "\\" + tag.Path);
                        break;
                    case "weat":
                        WeatherRaw.Decompile(map, tag, Location + "\\" + tag.Path);
                        break;
                    case "jmad":
                        AnimationRaw.Decompile(map, tag, Location + "\\" + tag.Path);
                        break;
                    case "snd!":
                        SoundRaw.Decompile(map, tag, Location + "\\" + tag.Path);
                        break;
                    default:
                        if (tag == map.Tags[map.Index.TagCount - 1])
                            CoconutRaw.Decompile(map, tag, Location + "\\" + tag.Path);
                        break;
                }
            }
        }
        #endregion
        #region Build Tags
        /// <summary>
        /// Inserts Size zero bytes at Offset, moving what lies after them, and leaves the writer
        /// at Offset.
        /// </summary>
        private void MakeRoom(Map map, int Offset, int Size)
        {
            map.br.BaseStream.Position = Offset;
            // The whole tail from Offset to the end is held in memory and written back Size bytes
            // later, so with Offset 0x100 and Size 4 the byte that was at 0x100 ends up at 0x104
            // and the file grows by 4.
            byte[] ExtraData = map.br.ReadBytes((int)(map.br.BaseStream.Length - Offset));
            map.bw.BaseStream.Position = Offset;
            map.bw.Write(new byte[Size]);
            map.bw.Write(ExtraData);
            map.bw.BaseStream.Position = Offset;
        }
        /// <summary>
        /// Points the raw offset at OffsetAt of each Size-byte entry of the reflexive at
        /// ReflexiveAt (in meta moved by Shift) at RawOffset, which then moves on by the entry's
        /// raw size, stored at SizeAt.
        /// </summary>
        private void PointRaw(Map map, int ReflexiveAt, int Shift, int Size, int OffsetAt, int SizeAt, ref int RawOffset)
        {
            Reflexive entries = new Reflexive();
            // Shift is added here and in the loop to the addresses stored in the map, as
            // everywhere else in Build, to reach bytes moved by the insertions made earlier.
            entries.Read(map, ReflexiveAt + Shift, true);
            for (int j = 0; j < entries.ChunkCount; j++)
            {
                // With Size 116, OffsetAt 28 and SizeAt 52 and RawOffset starting at 0x9000, entry
                // 0 is pointed at 0x9000; if its size field holds 0x400, entry 1 is pointed at
                // 0x9400.
                map.bw.BaseStream.Position = entries.Translation + (j * Size) + OffsetAt + Shift;
                map.bw.Write(RawOffset);
                map.br.BaseStream.Position = entries.Translation + (j * Size) + SizeAt + Shift;
                RawOffset += map.br.ReadInt32();
            }
        }
        /// <summary>
        /// Inserts each tag named in a list file written by RecrusiveExtract into the map, one line
        /// at a time in list order. For each line it inserts the class's raw, moves the raw
        /// pointers of existing tags past it, adds missing string ids, extends the path table and
        /// its index, adds a 16-byte index record and the meta just before the last tag, patches
        /// the new meta, then re-reads the tables. The header fields held in memory are written to
        /// the file only after every line is done.
        /// </summary>
        public void Build(Map map, string Location)
        {
            // Maps whose type is neither Multiplayer nor Singleplayer are only built after the
            // user agrees to go on.
            if (map.Header.MapType != MapType.Multiplayer && map.Header.MapType != MapType.Singleplayer)
            {
                if (MessageBox.Show("Warning! This map is an extrenal reference for all other maps,\nBuilding tags to this map could cause other maps not to load.\nContinue?", "Warning External Reference", MessageBoxButtons.YesNo) == DialogResult.No)
                {
                    return;
                }
            }

            List<string> XMLlist = new List<string>();
            List<int> Idents = new List<int>();
            // Each list line begins with a backslash, so it is appended directly to this folder to
            // find the sidecar and raw files.
            string Directory = Path.GetDirectoryName(Location);
            StreamReader sr = new StreamReader(new FileStream(Location, FileMode.Open, FileAccess.Read, FileShare.Read));
            while (!sr.EndOfStream)
            {
                XMLlist.Add(sr.ReadLine());
                Idents.Add(map.Tags[map.Index.TagCount - 1].Identifier + (65537 * (XMLlist.Count - 1)));
            }
            sr.Close();
            // Declared outside the loop so a choice made on a ".sbsp" line still holds for a
            // ".ltmp" line that follows it.
            bool isBSP = false;
            for (int i = 0; i < XMLlist.Count; i++)
            {
                // The filters are rerun for every line because the tags were re-read at the end of
                // the previous line; their offsets describe the file before this line's
                // insertions.
                List<Tag> bspList = Tags.FilterBSP(map);
                List<Tag> lightmapList = Tags.FilterLightmaps(map);
                List<Tag> modelList = Tags.FilterModels(map);
                List<Tag> decoratorList = Tags.FilterDecorators(map);
                List<Tag> particleList = Tags.FilterParticles(map);
                List<Tag> weatherList = Tags.FilterWeather(map);
                List<Tag> collisionList = Tags.FilterCollision(map);
                List<Tag> animationList = Tags.FilterAnimations(map);
                List<Tag> bitmapList = Tags.FilterBitmaps(map);
                map.UpdateProccess("Building (" + i + "/" + XMLlist.Count + ")...");
                // Bytes inserted so far during this line; any offset read from the tables or from
                // meta before those insertions must add it. It restarts at zero for each line
                // because the tables are re-read at the end of the line.
                int ShiftAmount = 0;
                int RawCount = -1;
                // The new tag goes in front of this tag both in the index and in the meta, so its
                // index slot, identifier and meta offset are taken over and the last tag moves
                // back.
                Tag lastTag = map.Tags[map.Index.TagCount - 1];
                RawChunk rc = new RawChunk();

                #region Build Raw

                #region Build Sound

                // For a sound, the raw is inserted at ModelRawTableStart, and the reflexives at
                // +16 to +80 of the last tag's meta are updated to take one new 4-, 12-, 16- and
                // 16-byte entry; the last tag's meta grows by 48 bytes in all.
                if (XMLlist[i].EndsWith(".snd!"))
                {
                    #region Insert Raw
                    RawType RawType = RawType.Sound;
                    // The reader is placed first so that both rc.Offset and the saved tail start
                    // at the insertion point.
                    map.br.BaseStream.Position = map.Header.ModelRawTableStart;
                    rc = new RawChunk();
                    rc.Raw = File.ReadAllBytes(Directory + XMLlist[i].Replace(".snd!", ".Raw"));
                    rc.Offset = (int)map.br.BaseStream.Position;
                    rc.Size = rc.Raw.Length;
                    rc.RawLocation = RawLocation.Internal;
                    // The tail from the insertion point is held in memory and written back after
                    // the raw and its padding, which is the insertion pattern used for every class
                    // below.
                    byte[] ExtraData = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                    map.bw.BaseStream.Position = rc.Offset;
                    map.bw.Write(rc.Raw);
                    // The number of zero bytes from map.Padding() is written after the raw and
                    // counted in ShiftAmount along with the raw length.
                    int Padding = map.Padding();
                    map.bw.Write(new byte[Padding]);
                    map.bw.Write(ExtraData);
                    ShiftAmount += rc.Size;
                    ShiftAmount += Padding;

                    Reflexive sndr = new Reflexive();
                    // The last tag's meta lies after the inserted raw, so its address adds
                    // ShiftAmount; the Read and Write calls use the reader position set here.
                    map.br.BaseStream.Position = lastTag.MetaOffset + ShiftAmount + 16;
                    Reflexive platReflexive = new Reflexive();
                    platReflexive.Read(map, true);
                    platReflexive.ChunkCount += 1;
                    platReflexive.Write(map, true);

                    // Translation moves by the bytes that will be inserted ahead of each block: 4
                    // after the first new entry, 16 after the 4+12, 32 after the next 16 and 48
                    // after the last 16, which is why the amounts below step 4, 4, 16, 32, 32, 32,
                    // 48, 48.
                    map.br.BaseStream.Position = lastTag.MetaOffset + ShiftAmount + 24;
                    sndr.Read(map, true);
                    sndr.Translation += 4;
                    sndr.Write(map, true);

                    //Permutations
                    map.br.BaseStream.Position = lastTag.MetaOffset + 32 + ShiftAmount;
                    Reflexive permReflexive = new Reflexive();
                    permReflexive.Read(map, true);
                    permReflexive.Translation += 4;
                    permReflexive.ChunkCount += 1;
                    permReflexive.Write(map, true);

                    //langauge
                    map.br.BaseStream.Position = lastTag.MetaOffset + 40 + ShiftAmount;
                    Reflexive LangReflexive = new Reflexive();
                    LangReflexive.Read(map, true);
                    LangReflexive.Translation += 16;
                    LangReflexive.ChunkCount += 1;
                    LangReflexive.Write(map, true);

                    //Early pitch range
                    map.br.BaseStream.Position = lastTag.MetaOffset + 48 + ShiftAmount;
                    // Each 52-byte entry of this block holds a reflexive at +20 whose data moves
                    // by 32, and the block itself then moves by 32.
                    sndr.Read(map, true);
                    for (int j = 0; j < sndr.ChunkCount; j++)
                    {
                        map.br.BaseStream.Position = sndr.Translation + ShiftAmount + (52 * j) + 20;
                        Reflexive PitchRange = new Reflexive();
                        PitchRange.Read(map, true);
                        PitchRange.Translation += 32;
                        PitchRange.Write(map, true);
                    }

                    sndr.Translation += 32;
                    sndr.Write(map, true);

                    map.br.BaseStream.Position = lastTag.MetaOffset + 56 + ShiftAmount;
                    sndr.Read(map, true);
                    sndr.Translation += 32;
                    sndr.Write(map, true);

                    map.br.BaseStream.Position = lastTag.MetaOffset + 64 + ShiftAmount;
                    Reflexive indReflexive = new Reflexive();
                    indReflexive.Read(map, true);
                    indReflexive.Translation += 32;
                    indReflexive.ChunkCount += 1;
                    indReflexive.Write(map, true);

                    // Each 28-byte entry holds reflexives at +0 and +8 whose data move by 48.
                    map.br.BaseStream.Position = lastTag.MetaOffset + 72 + ShiftAmount;
                    sndr.Read(map, true);
                    for (int j = 0; j < sndr.ChunkCount; j++)
                    {
                        map.br.BaseStream.Position = sndr.Translation + ShiftAmount + (28 * j);
                        Reflexive playback = new Reflexive();
                        playback.Read(map, true);
                        playback.Translation += 48;
                        playback.Write(map, true);
                        map.br.BaseStream.Position = sndr.Translation + ShiftAmount + (28 * j) + 8;
                        playback.Read(map, true);
                        playback.Translation += 48;
                        playback.Write(map, true);
                    }
                    sndr.Translation += 48;
                    sndr.Write(map, true);

                    // Each 44-byte entry holds a reflexive at +24 whose data move by 48.
                    map.br.BaseStream.Position = lastTag.MetaOffset + 80 + ShiftAmount;
                    sndr.Read(map, true);
                    for (int j = 0; j < sndr.ChunkCount; j++)
                    {
                        map.br.BaseStream.Position = sndr.Translation + ShiftAmount + (44 * j) + 24;
                        Reflexive ER = new Reflexive();
                        ER.Read(map, true);
                        ER.Translation += 48;
                        ER.Write(map, true);
                    }
                    sndr.Translation += 48;
                    sndr.Write(map, true);

                    // The new entries go at the end of their blocks, each block taken where the
                    // entries before it have moved it; the cache tag grows by them.
                    MakeRoom(map, platReflexive.Translation + ShiftAmount + ((platReflexive.ChunkCount - 1) * 4), 4);
                    map.bw.Write((int)0x0);

                    // ChunkCount was raised above, so ChunkCount-1 is the new entry's slot: a
                    // count that went from 5 to 6 puts the 12-byte entry at
                    // Translation+ShiftAmount+60.
                    MakeRoom(map, permReflexive.Translation + ShiftAmount + ((permReflexive.ChunkCount - 1) * 12), 12);
                    map.bw.Write((Int16)0);
                    map.bw.Write((Int16)0);
                    map.bw.Write((Byte)0);
                    // One byte of the new permutation entry holds its own index.
                    map.bw.Write((Byte)(permReflexive.ChunkCount - 1));
                    map.bw.Write((Int16)0);

                    map.bw.Write((Int16)(LangReflexive.ChunkCount - 1));
                    map.bw.Write((Int16)1);

                    MakeRoom(map, LangReflexive.Translation + ShiftAmount + ((LangReflexive.ChunkCount - 1) * 16), 16);
                    // The new 16-byte entry of this block starts with the index of the new entry
                    // added to the first block.
                    map.bw.Write(platReflexive.ChunkCount - 1);
                    map.bw.Write((int)0);
                    map.bw.Write((int)0);

                    map.bw.Write((Int16)(indReflexive.ChunkCount - 1));
                    map.bw.Write((Int16)1);

                    MakeRoom(map, indReflexive.Translation + ShiftAmount + ((indReflexive.ChunkCount - 1) * 16), 16);
                    // The new 16-byte entry gets the raw's offset and size; its other eight bytes
                    // stay as the zeros MakeRoom inserted.
                    map.bw.Write(rc.Offset);
                    map.bw.Write(rc.Size);
                    // The in-memory header totals grow by the 48 bytes added to the meta; they are
                    // written to the file at the end of Build.
                    lastTag.MetaSize += 48;
                    map.Header.MetaTableSize += 48;
                    map.Header.NonRawSize += 48;

                    // The new permutation's index, written as an Int16 at +8 of the new tag's meta
                    // once that meta is in place.
                    RawCount = permReflexive.ChunkCount - 1;
                    // The sound raw was put where the model raw table started, so the table now
                    // starts ShiftAmount bytes later.
                    map.Header.ModelRawTableStart += ShiftAmount;
                    #endregion
                }

                #endregion

                #region Build Model

                // For a model, the concatenated raw files are inserted at ModelRawTableStart; the
                // new tag's raw pointers are filled in later by PointRaw, starting from rc.Offset
                // and stepping by each entry's size.
                if (XMLlist[i].EndsWith(".mode"))
                {
                    #region Insert Raw
                    RawType RawType = RawType.Model;
                    map.br.BaseStream.Position = map.Header.ModelRawTableStart;
                    rc = new RawChunk();
                    // The raw of the +36 sections, then of the +116 blocks, as ModelRaw.Decompile
                    // wrote them; a model without +116 blocks has no .Model2.
                    List<byte> ModelData = new List<byte>(File.ReadAllBytes(Directory + XMLlist[i].Replace(".mode", ".Model1")));
                    if (File.Exists(Directory + XMLlist[i].Replace(".mode", ".Model2")))
                        ModelData.AddRange(File.ReadAllBytes(Directory + XMLlist[i].Replace(".mode", ".Model2")));
                    rc.Raw = ModelData.ToArray();
                    rc.Offset = (int)map.br.BaseStream.Position;
                    rc.Size = rc.Raw.Length;
                    rc.RawLocation = RawLocation.Internal;
                    byte[] ExtraData = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                    map.bw.BaseStream.Position = rc.Offset;
                    map.bw.Write(rc.Raw);
                    int Padding = map.Padding();
                    map.bw.Write(new byte[Padding]);
                    map.bw.Write(ExtraData);
                    ShiftAmount += rc.Size;
                    ShiftAmount += Padding;
                    // ShiftAmount is still only this raw plus its padding here, so the table size
                    // grows by exactly the inserted bytes.
                    map.Header.ModelRawTableSize += ShiftAmount;
                    #endregion
                }

                #endregion

                #region Insert Bsp

                // Raw for a new BSP is only added when FilterBSP does not find 8 tags and the user
                // answers No; with Yes nothing is inserted and isBSP stays false.
                if (XMLlist[i].EndsWith(".sbsp"))
                {
                    #region Insert Raw
                    RawType RawType = RawType.BSP;
                    isBSP = false;
                    if (bspList.Count != 8)
                    {
                        if (MessageBox.Show("Would you like to overwrite an existing Bsp(Yes)?\nOr create a new one(No)?", "Bsp Tag Detected", MessageBoxButtons.YesNo) == DialogResult.No)
                        {
                            isBSP = true;
                            // The insertion point is the raw offset of the first cluster of the
                            // first group of the first lightmap.
                            map.br.BaseStream.Position = map.Lightmaps[0].Groups[0].Clustors[0].RawOffset;
                            rc = new RawChunk();
                            rc.Raw = File.ReadAllBytes(Directory + XMLlist[i].Replace(".rawxml", ".raw"));
                            rc.Offset = (int)map.br.BaseStream.Position;
                            rc.Size = rc.Raw.Length;
                            rc.RawLocation = RawLocation.Internal;
                            byte[] ExtraData = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                            map.bw.BaseStream.Position = rc.Offset;
                            map.bw.Write(rc.Raw);
                            int Padding = map.Padding();
                            map.bw.Write(new byte[Padding]);
                            map.bw.Write(ExtraData);

                            ShiftAmount += rc.Size;
                            ShiftAmount += Padding;
                            map.Header.ModelRawTableSize += ShiftAmount;
                        }
                    }
                    #endregion
                }

                #endregion

                #region Compress Lightmaps

                // Lightmap raw is only inserted when the BSP step on an earlier line chose to add
                // a new one.
                if (XMLlist[i].EndsWith(".ltmp"))
                {
                    if (isBSP)
                    {
                        // The loop leaves the reader at the end (offset plus size) of the last
                        // cluster, in the last group of the last lightmap, whose offset and size
                        // are both positive; if there is none, the reader stays wherever it was
                        // left.
                        for (int j = 0; j < map.Lightmaps[map.Lightmaps.Count - 1].Groups[map.Lightmaps[map.Lightmaps.Count - 1].Groups.Count - 1].Clustors.Count; j++)
                        {
                            Clustor Clus = map.Lightmaps[map.Lightmaps.Count - 1].Groups[map.Lightmaps[map.Lightmaps.Count - 1].Groups.Count - 1].Clustors[j];
                            if (Clus.RawOffset > 0 && Clus.RawSize > 0)
                            {
                                map.br.BaseStream.Position = Clus.RawOffset + Clus.RawSize;
                            }
                        }
                        rc = new RawChunk();
                        rc.Raw = File.ReadAllBytes(Directory + XMLlist[i].Replace(".rawxml", ".raw"));
                        rc.Offset = (int)map.br.BaseStream.Position;
                        rc.Size = rc.Raw.Length;
                        rc.RawLocation = RawLocation.Internal;
                        byte[] ExtraData = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                        map.bw.BaseStream.Position = rc.Offset;
                        map.bw.Write(rc.Raw);
                        int Padding = map.Padding();
                        map.bw.Write(new byte[Padding]);
                        map.bw.Write(ExtraData);

                        ShiftAmount += rc.Size;
                        ShiftAmount += Padding;
                        map.Header.ModelRawTableSize += ShiftAmount;
                    }
                }

                #endregion

                #region Insert Decorators

                // For a decorator, the raw is inserted straight after the existing internal
                // decorator raw that starts highest in the file.
                if (XMLlist[i].EndsWith(".DECR"))
                {
                    #region Insert Raw
                    RawType RawType = RawType.Decorator;

                    int BestOffset = 0;
                    int BestSize = 0;
                    for (int j = 0; j < decoratorList.Count; j++)
                    {
                        map.br.BaseStream.Position = decoratorList[j].MetaOffset + 56;
                        int Offset = map.br.ReadInt32();
                        int Size = map.br.ReadInt32();
                        // Only pointers with positive offset and size that RawData.RawLocator
                        // classes as Internal count; if no decorator qualifies, BestOffset and
                        // BestSize stay 0 and the raw is inserted at byte 0.
                        if (Offset > 0 && Size > 0 && RawData.RawLocator(Offset) == RawLocation.Internal)
                        {
                            if (Offset > BestOffset)
                            {
                                BestOffset = Offset;
                                BestSize = Size;
                            }
                        }
                    }

                    map.br.BaseStream.Position = BestOffset + BestSize;
                    rc = new RawChunk();
                    rc.Raw = File.ReadAllBytes(Directory + XMLlist[i].Replace(".DECR", ".Raw"));
                    rc.Offset = (int)map.br.BaseStream.Position;
                    rc.Size = rc.Raw.Length;
                    rc.RawLocation = RawLocation.Internal;
                    byte[] ExtraData = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                    map.bw.BaseStream.Position = rc.Offset;
                    // Here the padding comes before the raw and rc.Offset is taken after it: an
                    // insertion point of 0x8000 and padding p put the raw at 0x8000+p.
                    int Padding = map.Padding();
                    map.bw.Write(new byte[Padding]);
                    rc.Offset = (int)map.bw.BaseStream.Position;
                    map.bw.Write(rc.Raw);
                    map.bw.Write(ExtraData);
                    ShiftAmount += rc.Size;
                    ShiftAmount += Padding;
                    map.Header.ModelRawTableSize += ShiftAmount;
                    #endregion
                }

                #endregion

                #region Insert Weather

                // Same choice of insertion point as for decorators, but over every 140-byte entry
                // of each weather tag, with the offset at +64 and the size at +68.
                if (XMLlist[i].EndsWith(".weat"))
                {
                    #region Insert Raw
                    RawType RawType = RawType.Weather;

                    int BestOffset = 0;
                    int BestSize = 0;
                    for (int j = 0; j < weatherList.Count; j++)
                    {
                        // The raw of each 140-byte entry of the reflexive at +0, as WeatherRaw reads it.
                        map.br.BaseStream.Position = weatherList[j].MetaOffset;
                        Reflexive Root = new Reflexive();
                        Root.Read(map, true);
                        for (int k = 0; k < Root.ChunkCount; k++)
                        {
                            map.br.BaseStream.Position = Root.Translation + (k * 140) + 64;
                            int Offset = map.br.ReadInt32();
                            int Size = map.br.ReadInt32();
                            if (Offset > 0 && Size > 0 && RawData.RawLocator(Offset) == RawLocation.Internal)
                            {
                                if (Offset > BestOffset)
                                {
                                    BestOffset = Offset;
                                    BestSize = Size;
                                }
                            }
                        }
                    }

                    // If no entry qualifies, BestOffset and BestSize stay 0 and the insertion
                    // point is byte 0.
                    map.br.BaseStream.Position = BestOffset + BestSize;
                    rc = new RawChunk();
                    rc.Raw = File.ReadAllBytes(Directory + XMLlist[i].Replace(".weat", ".Raw"));
                    rc.Offset = (int)map.br.BaseStream.Position;
                    rc.Size = rc.Raw.Length;
                    rc.RawLocation = RawLocation.Internal;
                    byte[] ExtraData = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                    map.bw.BaseStream.Position = rc.Offset;
                    int Padding = map.Padding();
                    map.bw.Write(new byte[Padding]);
                    rc.Offset = (int)map.bw.BaseStream.Position;
                    map.bw.Write(rc.Raw);
                    map.bw.Write(ExtraData);
                    ShiftAmount += rc.Size;
                    ShiftAmount += Padding;
                    map.Header.ModelRawTableSize += ShiftAmount;
                    #endregion
                }

                #endregion

                #region Insert Particles

                // The raw goes after the padding, and rc.Offset records where it starts for the
                // pointer written at +160 of the new tag's meta.
                if (XMLlist[i].EndsWith(".PRTM"))
                {
                    #region Insert Raw
                    RawType RawType = RawType.Particle;

                    // The writer position set here is replaced below by rc.Offset, which comes
                    // from the reader's current position.
                    map.bw.BaseStream.Position = map.Header.ModelRawTableStart + map.Header.ModelRawTableSize;
                    rc = new RawChunk();
                    rc.Raw = File.ReadAllBytes(Directory + XMLlist[i].Replace(".PRTM", ".Raw"));
                    rc.Offset = (int)map.br.BaseStream.Position;
                    rc.Size = rc.Raw.Length;
                    rc.RawLocation = RawLocation.Internal;
                    byte[] ExtraData = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                    map.bw.BaseStream.Position = rc.Offset;
                    int Padding = map.Padding();
                    map.bw.Write(new byte[Padding]);
                    rc.Offset = (int)map.bw.BaseStream.Position;
                    map.bw.Write(rc.Raw);
                    map.bw.Write(ExtraData);
                    ShiftAmount += rc.Size;
                    ShiftAmount += Padding;
                    map.Header.ModelRawTableSize += ShiftAmount;
                    #endregion
                }

                #endregion

                #endregion

                #region Insert Tag
                // Parses the line's sidecar into newTag; unlike InjectMeta, elements with other
                // names are skipped instead of aborting, and the name is compared in lower case.
                Tag newTag = new Tag();
                #region Read Tag ToInsert
                XmlTextReader xr = new XmlTextReader(new FileStream(Directory + XMLlist[i], FileMode.Open, FileAccess.Read, FileShare.Read));
                xr.XmlResolver = null;
                while (xr.Read())
                {
                    switch (xr.NodeType)
                    {
                        case XmlNodeType.Element:
                            switch (xr.Name.ToLower())
                            {
                                case "tag":
                                    xr.ReadStartElement();
                                    newTag.Class = xr.ReadElementString("Class");
                                    newTag.Path = xr.ReadElementString("Path");
                                    // The stored identifier is ignored because the new tag takes
                                    // the one worked out from the list.
                                    xr.ReadElementString("Ident");
                                    // MetaSize here sets the size written into the new index
                                    // record and how far the last tag's own reflexives are moved.
                                    newTag.MetaSize = Convert.ToInt32(xr.ReadElementString("Size"));
                                    int IdentCount = Convert.ToInt32(xr.ReadElementString("IdentCount"));
                                    int ReflexiveCount = Convert.ToInt32(xr.ReadElementString("ReflexiveCount"));
                                    int ScriptCount = Convert.ToInt32(xr.ReadElementString("ScriptCount"));
                                    for (int j = 0; j < IdentCount; j++)
                                    {
                                        TagReference TR = new TagReference();
                                        TR.Tag = new Tag();
                                        xr.ReadStartElement();
                                        TR.Tag.Class = xr.ReadElementString("Class");
                                        TR.Tag.Path = xr.ReadElementString("Path");
                                        // Only the referenced tag's identifier is kept here; the
                                        // patch step finds the target by its path and class, not
                                        // by this number.
                                        TR.Tag.Identifier = Convert.ToInt32(xr.ReadElementString("Ident"));
                                        TR.Offset = Convert.ToInt32(xr.ReadElementString("Offset"));
                                        xr.ReadEndElement();
                                        newTag.Idents.Add(TR);
                                    }
                                    for (int j = 0; j < ReflexiveCount; j++)
                                    {
                                        Reflexive reflexive = new Reflexive();
                                        xr.ReadStartElement();
                                        reflexive.ChunkCount = Convert.ToInt32(xr.ReadElementString("ChunkCount"));
                                        reflexive.ChunkSize = Convert.ToInt32(xr.ReadElementString("ChunkSize"));
                                        reflexive.Translation = Convert.ToInt32(xr.ReadElementString("Translation"));
                                        reflexive.Offset = Convert.ToInt32(xr.ReadElementString("Offset"));
                                        xr.ReadEndElement();
                                        newTag.Reflexives.Add(reflexive);
                                    }
                                    for (int j = 0; j < ScriptCount; j++)
                                    {
                                        ScriptReference script = new ScriptReference();
                                        xr.ReadStartElement();
                                        script.Offset = Convert.ToInt32(xr.ReadElementString("Offset"));
                                        script.Index = Convert.ToInt32(xr.ReadElementString("Index"));
                                        script.Reference = xr.ReadElementString("Reference");
                                        xr.ReadEndElement();
                                        newTag.ScriptReferences.Add(script);
                                    }
                                    break;
                            }
                            break;
                    }
                }
                xr.Close();
                #endregion
                #region External Raw Manipulation

                // Ranks the line's class so that the pointer fixes below only run for the groups
                // after it in the order model, BSP, lightmap, decorator, weather, particle: a
                // ".DECR" line (3) skips the first four and fixes weather (below 4) and particles
                // (below 5). Sound, model, bitmap and other lines rank 0 and run all six.
                int FixStart = 0;
                if (XMLlist[i].EndsWith(".sbsp"))
                {
                    FixStart = 1;
                }
                else if (XMLlist[i].EndsWith(".ltmp"))
                {
                    FixStart = 2;
                }
                else if (XMLlist[i].EndsWith(".DECR"))
                {
                    FixStart = 3;
                }
                else if (XMLlist[i].EndsWith(".weat"))
                {
                    FixStart = 4;
                }
                else if (XMLlist[i].EndsWith(".PRTM"))
                {
                    FixStart = 5;
                }
                int Translation = 0;

                #region Fix Models

                // Every fix below reads a stored raw offset at its pre-insertion address plus
                // ShiftAmount, adds ShiftAmount when it is positive and RawData.RawLocator classes
                // it as Internal, and writes the value back unchanged otherwise.
                if (FixStart <= 0)
                {
                    foreach (Tag tag in modelList)
                    {
                        // The same two reflexives and entry layouts that PointRaw fills for a new
                        // model: 92-byte entries under +36 with the offset at +56, and 88-byte
                        // entries under +116 with the offset at +52.
                        map.br.BaseStream.Position = tag.MetaOffset + 36 + ShiftAmount;
                        Reflexive root = new Reflexive();
                        root.Read(map, true);
                        for (int j = 0; j < root.ChunkCount; j++)
                        {
                            map.br.BaseStream.Position = root.Translation + (j * 92) + 56 + ShiftAmount;
                            int Index = map.br.ReadInt32();
                            if (Index > 0 && RawData.RawLocator(Index) == RawLocation.Internal)
                            {
                                Index += ShiftAmount;
                            }
                            map.bw.BaseStream.Position = root.Translation + (j * 92) + 56 + ShiftAmount;
                            map.bw.Write(Index);
                        }
                        map.br.BaseStream.Position = tag.MetaOffset + 116 + ShiftAmount;
                        root.Read(map, true);
                        for (int j = 0; j < root.ChunkCount; j++)
                        {
                            map.br.BaseStream.Position = root.Translation + (j * 88) + 52 + ShiftAmount;
                            int Index = map.br.ReadInt32();
                            if (Index > 0 && RawData.RawLocator(Index) == RawLocation.Internal)
                            {
                                Index += ShiftAmount;
                            }
                            map.bw.BaseStream.Position = root.Translation + (j * 88) + 52 + ShiftAmount;
                            map.bw.Write(Index);
                        }
                    }
                }

                #endregion

                #region Fix Bsp

                if (FixStart < 1)
                {
                    Translation = 0;
                    // The BSP and lightmap lists were read at the end of the previous line, so
                    // their RawPointerOffset values also need ShiftAmount added.
                    foreach (Bsp bsp in map.Bsps)
                    {
                        foreach (DetailObject detailobj in bsp.DetailObjects)
                        {
                            map.br.BaseStream.Position = detailobj.RawPointerOffset + ShiftAmount;
                            Translation = map.br.ReadInt32();
                            if (Translation > 0 && RawData.RawLocator(Translation) == RawLocation.Internal)
                            {
                                Translation += ShiftAmount;
                            }
                            map.bw.BaseStream.Position = detailobj.RawPointerOffset + ShiftAmount;
                            map.bw.Write(Translation);
                        }
                        foreach (BSPPermutation perm in bsp.Permutations)
                        {
                            map.br.BaseStream.Position = perm.RawPointerOffset + ShiftAmount;
                            Translation = map.br.ReadInt32();
                            if (Translation > 0 && RawData.RawLocator(Translation) == RawLocation.Internal)
                            {
                                Translation += ShiftAmount;
                            }
                            map.bw.BaseStream.Position = perm.RawPointerOffset + ShiftAmount;
                            map.bw.Write(Translation);
                        }
                        foreach (WaterDefinition waterdef in bsp.WaterDefinitions)
                        {
                            map.br.BaseStream.Position = waterdef.RawPointerOffset + ShiftAmount;
                            Translation = map.br.ReadInt32();
                            if (Translation > 0 && RawData.RawLocator(Translation) == RawLocation.Internal)
                            {
                                Translation += ShiftAmount;
                            }
                            map.bw.BaseStream.Position = waterdef.RawPointerOffset + ShiftAmount;
                            map.bw.Write(Translation);
                        }
                        foreach (Decorator decorator in bsp.Decorators)
                        {
                            foreach (CacheBlock cache in decorator.CacheBlocks)
                            {
                                map.br.BaseStream.Position = cache.RawPointerOffset + ShiftAmount;
                                Translation = map.br.ReadInt32();
                                if (Translation > 0 && RawData.RawLocator(Translation) == RawLocation.Internal)
                                {
                                    Translation += ShiftAmount;
                                }
                                map.bw.BaseStream.Position = cache.RawPointerOffset + ShiftAmount;
                                map.bw.Write(Translation);
                            }
                        }
                    }
                }

                #endregion

                #region Fix Lightmaps

                if (FixStart < 2)
                {
                    Translation = 0;
                    foreach (Lightmap lightmap in map.Lightmaps)
                    {
                        foreach (LightmapGroup group in lightmap.Groups)
                        {
                            foreach (Clustor clustor in group.Clustors)
                            {
                                map.br.BaseStream.Position = clustor.RawPointerOffset + ShiftAmount;
                                Translation = map.br.ReadInt32();
                                if (Translation > 0 && RawData.RawLocator(Translation) == RawLocation.Internal)
                                {
                                    Translation += ShiftAmount;
                                }
                                map.bw.BaseStream.Position = clustor.RawPointerOffset + ShiftAmount;
                                map.bw.Write(Translation);
                            }
                            foreach (PoopDefinition poop in group.PoopDefintions)
                            {
                                map.br.BaseStream.Position = poop.RawPointerOffset + ShiftAmount;
                                Translation = map.br.ReadInt32();
                                if (Translation > 0 && RawData.RawLocator(Translation) == RawLocation.Internal)
                                {
                                    Translation += ShiftAmount;
                                }
                                map.bw.BaseStream.Position = poop.RawPointerOffset + ShiftAmount;
                                map.bw.Write(Translation);
                            }
                            foreach (GeometryBucket bucket in group.GeometryBuckets)
                            {
                                map.br.BaseStream.Position = bucket.RawPointerOffset + ShiftAmount;
                                Translation = map.br.ReadInt32();
                                if (Translation > 0 && RawData.RawLocator(Translation) == RawLocation.Internal)
                                {
                                    Translation += ShiftAmount;
                                }
                                map.bw.BaseStream.Position = bucket.RawPointerOffset + ShiftAmount;
                                map.bw.Write(Translation);
                            }
                        }
                    }
                }

                #endregion

                #region Fix Decorators

                // The single offset at +56 of each decorator tag.
                if (FixStart < 3)
                {
                    Translation = 0;
                    foreach (Tag tag in decoratorList)
                    {
                        map.br.BaseStream.Position = tag.MetaOffset + 56 + ShiftAmount;
                        Translation = map.br.ReadInt32();
                        if (Translation > 0 && RawData.RawLocator(Translation) == RawLocation.Internal)
                        {
                            Translation += ShiftAmount;
                        }
                        map.bw.BaseStream.Position = tag.MetaOffset + 56 + ShiftAmount;
                        map.bw.Write(Translation);
                    }
                }


                #endregion

                #region Fix Weather

                // Walks the same 140-byte entries used to choose the weather insertion point,
                // fixing the offset at +64.
                if (FixStart < 4)
                {
                    Translation = 0;
                    foreach (Tag tag in weatherList)
                    {
                        map.br.BaseStream.Position = tag.MetaOffset + ShiftAmount;
                        Reflexive Root = new Reflexive();
                        Root.Read(map, true);
                        for (int j = 0; j < Root.ChunkCount; j++)
                        {
                            map.br.BaseStream.Position = Root.Translation + (j * 140) + 64 + ShiftAmount;
                            Translation = map.br.ReadInt32();
                            if (Translation > 0 && RawData.RawLocator(Translation) == RawLocation.Internal)
                            {
                                Translation += ShiftAmount;
                            }
                            map.bw.BaseStream.Position = Root.Translation + (j * 140) + 64 + ShiftAmount;
                            map.bw.Write(Translation);
                        }
                    }
                }

                #endregion

                #region Fix Particles

                // The single offset at +160 of each particle tag.
                if (FixStart < 5)
                {
                    Translation = 0;
                    foreach (Tag tag in particleList)
                    {
                        map.br.BaseStream.Position = tag.MetaOffset + 160 + ShiftAmount;
                        Translation = map.br.ReadInt32();
                        if (Translation > 0 && RawData.RawLocator(Translation) == RawLocation.Internal)
                        {
                            Translation += ShiftAmount;
                        }
                        map.bw.BaseStream.Position = tag.MetaOffset + 160 + ShiftAmount;
                        map.bw.Write(Translation);
                    }
                }

                #endregion
                #endregion

                #region Fix Scripts
                // Adds each script string the new tag uses that the map lacks: a 128-byte entry, a
                // 4-byte index entry and the string itself, each inserted into its table with the
                // tail copied forward and the gap before the next table replaced by fresh padding.
                foreach (ScriptReference script in newTag.ScriptReferences)
                {
                    if (map.FindScript(script.Reference) == -1)
                    {
                        ScriptReference sidRef = new ScriptReference();
                        sidRef.Reference = script.Reference;
                        sidRef.Length = (byte)script.Reference.Length;
                        sidRef.Index = map.Header.SIDCount;
                        // Moving the table start by ShiftAmount first makes the size below equal
                        // the old gap: with ShiftAmount S, index offset I, table start M and count
                        // n it works out to I - (M+S) - 128n + S = I - M - 128n.
                        map.Header.SIDMetaTableOffset += ShiftAmount;
                        int size = map.Header.SIDIndexOffset - (map.Header.SIDMetaTableOffset + (128 * map.Header.SIDCount)) + ShiftAmount;
                        map.br.BaseStream.Position = map.Header.SIDIndexOffset + ShiftAmount;
                        byte[] Extra = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                        map.bw.BaseStream.Position = map.Header.SIDMetaTableOffset + (map.Header.SIDCount * 128);
                        // The string is written as characters and zero-filled up to 128 bytes.
                        map.bw.Write(sidRef.Reference.ToCharArray());
                        for (int j = sidRef.Reference.Length; j < 128; j++)
                        {
                            map.bw.Write((byte)0);
                        }
                        int Padding = map.Padding();
                        map.bw.Write(new byte[Padding]);
                        map.bw.Write(Extra);

                        // The next table moves by the new entry and padding less the gap dropped:
                        // with a 96-byte gap and padding 64 that is 128+64-96 = 96.
                        ShiftAmount += (128 + Padding);
                        ShiftAmount -= size;

                        map.Header.SIDIndexOffset += ShiftAmount;
                        size = map.Header.SIDTableOffset - (map.Header.SIDIndexOffset + (4 * map.Header.SIDCount)) + ShiftAmount;
                        map.br.BaseStream.Position = map.Header.SIDTableOffset + ShiftAmount;
                        Extra = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                        map.bw.BaseStream.Position = map.Header.SIDIndexOffset + (4 * map.Header.SIDCount);
                        // The index entry holds the string's position in the string table,
                        // SIDTableSize+1, because a zero byte is written before the new string.
                        map.bw.Write(map.Header.SIDTableSize + 1);
                        Padding = map.Padding();
                        map.bw.Write(new byte[Padding]);
                        map.bw.Write(Extra);

                        ShiftAmount += (4 + Padding);
                        ShiftAmount -= size;

                        map.Header.SIDTableOffset += ShiftAmount;
                        // Same gap measurement for the string table up to the path table.
                        size = map.Header.FileTableOffset - (map.Header.SIDTableOffset + map.Header.SIDTableSize) + ShiftAmount;
                        map.br.BaseStream.Position = map.Header.FileTableOffset + ShiftAmount;
                        Extra = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                        map.bw.BaseStream.Position = map.Header.SIDTableOffset + map.Header.SIDTableSize;
                        map.bw.Write((byte)0);
                        map.bw.Write(sidRef.Reference.ToCharArray());
                        Padding = map.Padding();
                        map.bw.Write(new byte[Padding]);
                        map.bw.Write(Extra);

                        // The string table grows by the zero byte plus the characters.
                        map.Header.SIDTableSize += sidRef.Reference.Length + 1;

                        ShiftAmount += (sidRef.Reference.Length + 1 + Padding);
                        ShiftAmount -= size;

                        map.Header.SIDCount += 1;
                        map.ScriptReferences.Add(sidRef);
                        //the next string id shifts from here again
                        map.Header.SIDMetaTableOffset -= ShiftAmount;
                        map.Header.SIDIndexOffset -= ShiftAmount;
                        map.Header.SIDTableOffset -= ShiftAmount;
                    }
                }
                // Each new string leaves these three offsets in pre-insertion form, so the final
                // shift is added once here for the tables that follow.
                map.Header.SIDMetaTableOffset += ShiftAmount;
                map.Header.SIDIndexOffset += ShiftAmount;
                map.Header.SIDTableOffset += ShiftAmount;
                #endregion

                #region Fix Tag
                //shift tags to make room for new tag
                //fix shifted index
                //1. Shift tag data
                map.Header.FileTableOffset += ShiftAmount;
                // The old gap between the end of the path table and its index, worked out as for
                // the string tables above.
                int tempSize = map.Header.FileTableIndexOffset - (map.Header.FileTableOffset + map.Header.FileTableSize) + ShiftAmount;
                map.br.BaseStream.Position = map.Header.FileTableIndexOffset + ShiftAmount;
                byte[] ExtraZ = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                // The new path is written where the last tag's path began, and the last tag's path
                // is written again after it, so the path order matches the index, where the new
                // tag takes the last tag's slot.
                map.bw.BaseStream.Position = lastTag.FileTableOffset + ShiftAmount;
                //unique file path
                int p = 1;
                // Makes the path unique within its class by appending "(n)": "x\y" becomes
                // "x\y(1)", or "x\y(2)" when FindIdent already finds "x\y(1)".
                newTag.Path += "(";
                string p2 = newTag.Path + "1)";
                while (!(map.FindIdent(newTag.Class, p2) == -1))
                {
                    p += 1;
                    p2 = p2.Remove(p2.Length - 2);
                    p2 = p2 + p.ToString() + ")";
                }

                newTag.Path = p2;

                newTag.FileTableOffset = (int)map.bw.BaseStream.Position;
                map.bw.Write(newTag.Path.ToCharArray());
                map.bw.Write((byte)0);
                // The last tag's path start is updated in memory because its relative offset is
                // written to the path index below.
                lastTag.FileTableOffset = (int)map.bw.BaseStream.Position;
                map.bw.Write(lastTag.Path.ToCharArray());
                map.bw.Write((byte)0);
                // The table grows by the new path and its zero terminator.
                map.Header.FileTableSize += newTag.Path.Length + 1;
                int pad = map.Padding();
                map.bw.Write(new byte[pad]);
                map.bw.Write(ExtraZ);

                ShiftAmount += newTag.Path.Length + 1 + pad;
                ShiftAmount -= tempSize;

                map.Header.FileTableIndexOffset += ShiftAmount;
                // The gap between the end of the path index (4 bytes per tag) and the index offset
                // of the first unicode table.
                int readLength = map.Unicode.Tables[0].IndexOffset - (map.Header.FileTableIndexOffset + (map.Index.TagCount * 4)) + ShiftAmount;
                map.br.BaseStream.Position = map.Unicode.Tables[0].IndexOffset + ShiftAmount;
                byte[] ExtraY = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                // Writing begins at the last tag's 4-byte entry: the new tag's relative offset
                // goes there and the last tag's follows, so the path index gains one entry.
                map.bw.BaseStream.Position = (map.Header.FileTableIndexOffset + (map.Index.TagCount * 4)) - 4;
                // Entries are relative to FileTableOffset: a path at 0x10400 in a table at 0x10000
                // is stored as 0x400.
                map.bw.Write(newTag.FileTableOffset - map.Header.FileTableOffset);
                map.bw.Write(lastTag.FileTableOffset - map.Header.FileTableOffset);
                pad = map.Padding();
                map.bw.Write(new byte[pad]);
                map.bw.Write(ExtraY);

                ShiftAmount += 4 + pad;
                ShiftAmount -= readLength;

                //fix map index
                map.br.BaseStream.Position = map.Tags[0].MetaOffset + 400 + ShiftAmount;
                // Adds ShiftAmount to nine pairs of Int32 values read from the first tag's meta
                // starting 400 bytes in, the reads advancing 28 bytes per pair.
                for (int j = 0; j < 9; j++)
                {
                    map.br.BaseStream.Position += 8;
                    int tIDX = map.br.ReadInt32();
                    int tSize = map.br.ReadInt32();
                    map.bw.BaseStream.Position -= 8;
                    map.bw.Write(tIDX + ShiftAmount);
                    map.bw.Write(tSize + ShiftAmount);
                    map.br.BaseStream.Position += 12;
                }
                #endregion

                #region External Raw Manipulation

                #region Fix Bitmaps

                // Moves the three values at +28, +32 and +36 of each 116-byte entry under +68 in
                // every existing bitmap tag, each only when positive and classed Internal.
                foreach (Tag temptag in bitmapList)
                {
                    Reflexive bitmaps = new Reflexive();
                    bitmaps.Read(map, temptag.MetaOffset + 68 + ShiftAmount, true);
                    for (int j = 0; j < bitmaps.ChunkCount; j++)
                    {
                        map.br.BaseStream.Position = bitmaps.Translation + (j * 116) + 28 + ShiftAmount;
                        int Offset = map.br.ReadInt32();
                        int Size = map.br.ReadInt32();
                        int LocationValue = map.br.ReadInt32();
                        if (Offset > 0 && RawData.RawLocator(Offset) == RawLocation.Internal)
                        {
                            Offset += ShiftAmount;
                            map.bw.BaseStream.Position = bitmaps.Translation + (j * 116) + 28 + ShiftAmount;
                            map.bw.Write(Offset);
                        }
                        if (Size > 0 && RawData.RawLocator(Size) == RawLocation.Internal)
                        {
                            Size += ShiftAmount;
                            map.bw.BaseStream.Position = bitmaps.Translation + (j * 116) + 28 + ShiftAmount + 4;
                            map.bw.Write(Size);
                        }
                        if (LocationValue > 0 && RawData.RawLocator(LocationValue) == RawLocation.Internal)
                        {
                            LocationValue += ShiftAmount;
                            map.bw.BaseStream.Position = bitmaps.Translation + (j * 116) + 28 + ShiftAmount + 8;
                            map.bw.Write(LocationValue);
                        }
                    }
                }

                // Bitmap raw is inserted straight before the index, after all the pointer fixes
                // above, so its size counts in the shift applied to the index.
                if (XMLlist[i].EndsWith(".bitm"))
                {
                    #region Insert Raw
                    RawType RawType = RawType.Bitmap;
                    map.br.BaseStream.Position = map.Header.IndexOffset + ShiftAmount;
                    rc = new RawChunk();
                    rc.Raw = File.ReadAllBytes(Directory + XMLlist[i].Replace(".bitm", ".Raw"));
                    rc.Offset = (int)map.br.BaseStream.Position;
                    rc.Size = rc.Raw.Length;
                    rc.RawLocation = RawLocation.Internal;
                    byte[] ExtraData = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                    map.bw.BaseStream.Position = rc.Offset;
                    map.bw.Write(rc.Raw);
                    int Padding = map.Padding();
                    map.bw.Write(new byte[Padding]);
                    map.bw.Write(ExtraData);
                    ShiftAmount += rc.Size;
                    ShiftAmount += Padding;
                    #endregion
                }
                #endregion

                #endregion

                #region Fix Index

                // The saved tail starts at the index, which is now ShiftAmount bytes later.
                map.br.BaseStream.Position = map.Header.IndexOffset + ShiftAmount;
                byte[] ExtraX = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                // Counts the zero bytes directly before the index into tempSizeY by reading one
                // byte and stepping back two, that is one byte further back each turn.
                map.br.BaseStream.Position = map.Header.IndexOffset + ShiftAmount - 1;
                int tempSizeY = 0;
                while (map.br.ReadByte() == 0)
                {
                    tempSizeY++;
                    map.br.BaseStream.Position -= 2;
                }
                pad = map.Padding();
                map.bw.Write(new byte[pad]);
                map.bw.Write(ExtraX);

                // The index moves by the new padding less the zeros counted: 20 zeros and a
                // padding of 12 make the shift 8 bytes smaller.
                ShiftAmount += pad;
                ShiftAmount -= tempSizeY;
                map.Header.IndexOffset += ShiftAmount;
                map.Index.TagStart += ShiftAmount;
                // The new record goes into the last tag's slot, the 16 bytes ending at TagStart +
                // TagCount*16; the old last record is carried forward in the saved tail.
                map.br.BaseStream.Position = map.Index.TagStart + (map.Header.TagCount * 16) - 16;
                ExtraY = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                map.bw.BaseStream.Position = map.Index.TagStart + (map.Header.TagCount * 16) - 16;
                // The index grows by one 16-byte record, which also moves all meta after it by 16.
                ShiftAmount += 16;
                map.Header.IndexSize += 16;
                //adding meta size
                int Diff = map.Index.SecondaryMgicConstant - (map.Header.IndexOffset + map.Header.IndexSize);

                // Diff, worked out just above from the grown index, becomes the new
                // SecondaryMagic, so meta offsets are stored as file position plus Diff: a meta at
                // 0x5000 with Diff 0x10000 is stored as 0x15000, which Read turns back into
                // 0x5000.
                map.bw.Write(Strings.StrReverse(newTag.Class).ToCharArray());
                // The new tag takes the last tag's identifier, and the last tag's record below
                // gets it plus 65537, matching the identifiers worked out from the list.
                map.bw.Write(lastTag.Identifier);
                map.bw.Write(lastTag.MetaOffset + ShiftAmount + Diff);
                map.bw.Write(newTag.MetaSize);
                // The end of the new record is the start of the moved last record; its class bytes
                // are kept and writing resumes 4 bytes in.
                int ASDF1 = (int)map.bw.BaseStream.Position;
                map.bw.Write(ExtraY);

                map.bw.BaseStream.Position = ASDF1 + 4;
                map.bw.Write(lastTag.Identifier + 65537);
                // The last tag's meta now begins after the new meta.
                map.bw.Write(lastTag.MetaOffset + newTag.MetaSize + ShiftAmount + Diff);
                map.bw.Write(lastTag.MetaSize);

                // The new meta goes at the last tag's old meta offset; inserting the raw meta file
                // there pushes the last tag's meta back by the file's length.
                newTag.MetaOffset = lastTag.MetaOffset;
                map.br.BaseStream.Position = newTag.MetaOffset + ShiftAmount;
                ExtraZ = map.br.ReadBytes((int)(map.br.BaseStream.Length - map.br.BaseStream.Position));
                map.bw.BaseStream.Position = newTag.MetaOffset + ShiftAmount;
                // The raw meta file is the list line without its class extension.
                map.bw.Write(File.ReadAllBytes(Directory + XMLlist[i].Remove(XMLlist[i].LastIndexOf('.'))));
                map.bw.Write(ExtraZ);
                // Both counts rise in memory; Header.TagCount is written at the end and
                // Index.TagCount at IndexOffset+24.
                map.Header.TagCount++;
                map.Index.TagCount++;

                // The non-raw size grows by the meta and the 16-byte index record.
                map.Header.MetaTableSize += newTag.MetaSize;
                map.Header.NonRawSize += newTag.MetaSize + 16;

                #region Fix Padding
                //fix reflexives
                foreach (Reflexive refl in newTag.Reflexives)
                {
                    // A positive relative Translation becomes an absolute one in the map's stored
                    // form (meta start plus Diff) and goes into the reflexive's second Int32;
                    // otherwise the count is set to 0 and the second value to -1 + Diff.
                    if (refl.Translation > 0)
                    {
                        map.bw.BaseStream.Position = lastTag.MetaOffset + refl.Offset + 4 + ShiftAmount;
                        map.bw.Write(lastTag.MetaOffset + refl.Translation + ShiftAmount + Diff);
                    }
                    else
                    {
                        map.bw.BaseStream.Position = lastTag.MetaOffset + refl.Offset + ShiftAmount;
                        map.bw.Write((int)0);
                        map.bw.Write(-1 + Diff);
                    }
                }
                //fix tagrefs
                foreach (TagReference tagref in newTag.Idents)
                {
                    // The referenced tag's identifier field lies 4 bytes into the reference.
                    map.bw.BaseStream.Position = newTag.MetaOffset + tagref.Offset + 4 + ShiftAmount;
                    // Rebuilds the list line that SaveRecrusive wrote for the referenced tag, for
                    // example "\a\b.bitm" for path "a\b" of class "bitm".
                    int tempInt = XMLlist.IndexOf(("\\" + tagref.Tag.Path).Replace('*', '!').Replace('<', '_').Replace('>', '_') + "." + FileClass(tagref.Tag.Class));
                    // References to tags not in the list keep the identifier the raw meta file
                    // already holds.
                    if (!(tempInt == -1))
                    {
                        map.bw.Write(Idents[tempInt]);
                    }
                }
                //fix bitmap, model and weather raw: each entry's raw follows the one before
                if (XMLlist[i].EndsWith(".bitm"))
                    PointRaw(map, newTag.MetaOffset + 68, ShiftAmount, 116, 28, 52, ref rc.Offset);
                // A model's raw holds the +36 entries' data followed by the +116 entries',
                // matching the order of these two calls, which carry rc.Offset on from one to the
                // next.
                if (XMLlist[i].EndsWith(".mode"))
                {
                    PointRaw(map, newTag.MetaOffset + 36, ShiftAmount, 92, 56, 60, ref rc.Offset);
                    PointRaw(map, newTag.MetaOffset + 116, ShiftAmount, 88, 52, 56, ref rc.Offset);
                }
                // Weather entries are 140 bytes, with the raw offset at +64 and its size at +68.
                if (XMLlist[i].EndsWith(".weat"))
                    PointRaw(map, newTag.MetaOffset, ShiftAmount, 140, 64, 68, ref rc.Offset);
                //fix sound, decorator and particle raw
                map.bw.BaseStream.Position = newTag.MetaOffset + ShiftAmount;
                // The sound's permutation index is written as an Int16 at +8.
                if (XMLlist[i].EndsWith(".snd!"))
                {
                    map.bw.BaseStream.Position += 8;
                    map.bw.Write((Int16)RawCount);
                }
                // Decorator and particle tags hold one raw pointer, written at +56 and +160.
                if (XMLlist[i].EndsWith(".DECR"))
                {
                    map.bw.BaseStream.Position += 56;
                    map.bw.Write(rc.Offset);
                }
                if (XMLlist[i].EndsWith(".PRTM"))
                {
                    map.bw.BaseStream.Position += 160;
                    map.bw.Write(rc.Offset);
                }
                //fix sids
                foreach (ScriptReference script in newTag.ScriptReferences)
                {
                    // Each script reference gets its index from FindScript, which now also finds
                    // strings added above, then a zero byte and the string's length.
                    map.bw.BaseStream.Position = newTag.MetaOffset + script.Offset + ShiftAmount;
                    map.bw.Write((short)map.FindScript(script.Reference));
                    map.bw.Write((byte)0);
                    map.bw.Write((byte)script.Reference.Length);
                }
                //fix internal reflexives
                Reflexive reflexive2 = new Reflexive();
                // The last tag's meta now starts MetaSize bytes further on, so its reflexives at
                // +0 to +80 and the nested ones below have their Translation moved by the new
                // tag's MetaSize.
                map.br.BaseStream.Position = newTag.MetaOffset + newTag.MetaSize + ShiftAmount;
                reflexive2.Read(map, true);
                reflexive2.Translation += newTag.MetaSize;
                reflexive2.Write(map, true);

                map.br.BaseStream.Position = newTag.MetaOffset + newTag.MetaSize + 8 + ShiftAmount;
                reflexive2.Read(map, true);
                reflexive2.Translation += newTag.MetaSize;
                reflexive2.Write(map, true);

                map.br.BaseStream.Position = newTag.MetaOffset + newTag.MetaSize + 16 + ShiftAmount;
                reflexive2.Read(map, true);
                reflexive2.Translation += newTag.MetaSize;
                reflexive2.Write(map, true);

                map.br.BaseStream.Position = newTag.MetaOffset + newTag.MetaSize + 24 + ShiftAmount;
                reflexive2.Read(map, true);
                reflexive2.Translation += newTag.MetaSize;
                reflexive2.Write(map, true);

                map.br.BaseStream.Position = newTag.MetaOffset + newTag.MetaSize + 32 + ShiftAmount;
                reflexive2.Read(map, true);
                reflexive2.Translation += newTag.MetaSize;
                reflexive2.Write(map, true);

                map.br.BaseStream.Position = newTag.MetaOffset + newTag.MetaSize + 40 + ShiftAmount;
                reflexive2.Read(map, true);
                reflexive2.Translation += newTag.MetaSize;
                reflexive2.Write(map, true);

                map.br.BaseStream.Position = newTag.MetaOffset + newTag.MetaSize + 48 + ShiftAmount;
                reflexive2.Read(map, true);
                reflexive2.Translation += newTag.MetaSize;
                reflexive2.Write(map, true);

                // Nested reflexives at +20 of each 52-byte entry, the same layout the sound step
                // adjusts.
                for (int j = 0; j < reflexive2.ChunkCount; j++)
                {
                    Reflexive tempReflexive = new Reflexive();
                    map.br.BaseStream.Position = reflexive2.Translation + (j * 52) + 20 + ShiftAmount;
                    tempReflexive.Read(map, true);
                    tempReflexive.Translation += newTag.MetaSize;
                    tempReflexive.Write(map, true);
                }

                map.br.BaseStream.Position = newTag.MetaOffset + newTag.MetaSize + 56 + ShiftAmount;
                reflexive2.Read(map, true);
                reflexive2.Translation += newTag.MetaSize;
                reflexive2.Write(map, true);

                map.br.BaseStream.Position = newTag.MetaOffset + newTag.MetaSize + 64 + ShiftAmount;
                reflexive2.Read(map, true);
                reflexive2.Translation += newTag.MetaSize;
                reflexive2.Write(map, true);

                map.br.BaseStream.Position = newTag.MetaOffset + newTag.MetaSize + 72 + ShiftAmount;
                reflexive2.Read(map, true);
                reflexive2.Translation += newTag.MetaSize;
                reflexive2.Write(map, true);

                // Nested reflexives at +0 and +8 of each 28-byte entry.
                for (int j = 0; j < reflexive2.ChunkCount; j++)
                {
                    Reflexive tempReferflexive = new Reflexive();
                    map.br.BaseStream.Position = reflexive2.Translation + (j * 28) + ShiftAmount;
                    tempReferflexive.Read(map, true);
                    tempReferflexive.Translation += newTag.MetaSize;
                    tempReferflexive.Write(map, true);
                    map.br.BaseStream.Position = reflexive2.Translation + (j * 28) + 8 + ShiftAmount;
                    tempReferflexive.Read(map, true);
                    tempReferflexive.Translation += newTag.MetaSize;
                    tempReferflexive.Write(map, true);
                }

                map.br.BaseStream.Position = newTag.MetaOffset + newTag.MetaSize + 80 + ShiftAmount;
                reflexive2.Read(map, true);
                reflexive2.Translation += newTag.MetaSize;
                reflexive2.Write(map, true);

                // Nested reflexives at +24 of each 44-byte entry.
                for (int j = 0; j < reflexive2.ChunkCount; j++)
                {
                    Reflexive tempReferflexive = new Reflexive();
                    map.br.BaseStream.Position = reflexive2.Translation + (j * 44) + 24 + ShiftAmount;
                    tempReferflexive.Read(map, true);
                    tempReferflexive.Translation += newTag.MetaSize;
                    tempReferflexive.Write(map, true);
                }

                // Walks the moved last-tag meta in 4-byte steps and replaces every Int32 equal to
                // its old identifier with the new one; any aligned value that happens to match is
                // rewritten too.
                for (int j = lastTag.MetaOffset + newTag.MetaSize + ShiftAmount; j < lastTag.MetaOffset + newTag.MetaSize + ShiftAmount + lastTag.MetaSize; j += 4)
                {
                    map.br.BaseStream.Position = j;
                    int tempx = map.br.ReadInt32();
                    if (tempx == lastTag.Identifier)
                    {
                        map.bw.BaseStream.Position = j;
                        map.bw.Write(lastTag.Identifier + 65537);
                    }
                }
                #endregion

                #endregion

                #endregion

                // The new magic is stored before re-reading so that the re-read meta offsets
                // subtract it and land on file positions.
                map.Index.SecondaryMagic = Diff;
                // Re-reading the tags, lightmaps and BSPs gives the next line current offsets,
                // which is why its ShiftAmount can start again at zero.
                map.TagHandler.Read(map);
                map.Lightmaps.Clear();
                map.ReadLightmaps();
                map.Bsps.Clear();
                map.ReadBsps();
            }

            #region Fix Map Header
            // The file length is written at 0x8, and the writer then skips 4 bytes before the four
            // index and size fields.
            map.bw.BaseStream.Position = 0x8;
            map.bw.Write((int)map.bw.BaseStream.Length);
            map.bw.BaseStream.Position += 0x4;
            //header
            map.bw.Write(map.Header.IndexOffset);
            // Header fields changed during the build exist only in memory until these writes, so
            // the file's header keeps its old values until every line has been built.
            map.bw.Write(map.Header.IndexSize);
            map.bw.Write(map.Header.MetaTableSize);
            map.bw.Write(map.Header.NonRawSize);
            //table
            map.bw.BaseStream.Position = 0x16C;
            // The string-id counts and offsets changed by the script step.
            map.bw.Write(map.Header.SIDMetaTableOffset);
            map.bw.Write(map.Header.SIDCount);
            map.bw.Write(map.Header.SIDTableSize);
            map.bw.Write(map.Header.SIDIndexOffset);
            map.bw.Write(map.Header.SIDTableOffset);

            // The tag count and the path table's offset, size and index offset.
            map.bw.BaseStream.Position = 0x2CC;
            map.bw.Write(map.Header.TagCount);
            map.bw.Write(map.Header.FileTableOffset);
            map.bw.Write(map.Header.FileTableSize);
            map.bw.Write(map.Header.FileTableIndexOffset);

            // The model raw table's start and size, changed by the sound, model and other raw
            // insertions.
            map.bw.BaseStream.Position = 0x2E8;
            map.bw.Write(map.Header.ModelRawTableStart);
            map.bw.Write(map.Header.ModelRawTableSize);
            // The index keeps its own copy of the tag count 24 bytes in.
            map.bw.BaseStream.Position = map.Header.IndexOffset + 24;
            map.bw.Write(map.Index.TagCount);
            #endregion
        }
        #endregion
    }
}
