/*
 * Builds editor controls for the selected tag's fields from an XML plugin file, chosen by the
 * tag's class, and writes the edited values back either to the map file or through
 * RealTimeHalo.ps. Read creates one control for each element it recognises. It reads each current
 * value from map.br at a plugin offset, adding the tag's meta offset where the field kind calls
 * for it, and stacks the controls in the panel. Save and Poke then walk the panel's controls by
 * exact type and hand each value back to map.bw or to RealTimeHalo.ps. The Load and Parse methods
 * reopen the same plugin to fill the selected tag's Idents, Reflexives and ScriptReferences lists,
 * descending into nested reflexive layouts once for each entry. Static fields hold the state
 * shared across calls, including the reader in use and the plugin header values.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;

namespace HaloMap
{
    /// <summary>
    /// Every member is static, so only one plugin view exists at a time. Calling Read again
    /// replaces the previous view's editors, header values and revisions.
    /// </summary>
    public class PluginReader
    {
        /// <summary>
        /// Editors built by the latest Read, kept in plugin order. Read copies them into the panel
        /// and Dispose releases them. Inside this class the name refers to this list, not to a
        /// panel's Controls collection.
        /// </summary>
        public static List<Control> Controls = new List<Control>();
        /// <summary>
        /// Reader over the plugin file currently being walked. Each loader assigns a new one and
        /// closes it at the end, so two loaders must not run interleaved. The recursive helpers
        /// take a parameter of the same name, which hides this field inside them.
        /// </summary>
        public static XmlTextReader xr;
        /// <summary>
        /// The text of each revision element in the last plugin that Read parsed, in file order.
        /// </summary>
        public static List<string> Revisions = new List<string>();
        /// <summary>
        /// Attributes of the plugin root element. Read sets all three, the Load and Parse methods
        /// set only Author and Version, and Dispose resets all three to null.
        /// </summary>
        public static string Class, Author, Version;

        /// <summary>
        /// Rebuilds Meta as the editor view of map.SelectedTag, so SelectedTag and map.br must be
        /// set first. Values are read straight from the map when the call runs, so the editors show
        /// what is in the file, not edits that were never saved.
        /// </summary>
        public static void Read(Map map, ref Panel Meta)
        {
            // Releases the previous editors before anything else, so even when the plugin is
            // missing no old editors remain in the list.
            Dispose();
            //Tries to find the plugin with our class
            //save having to trawl the entire list
            string Path = map.SelectedTag.Class.Replace('*', '!');
            // Turns the class into a file name by mapping '*' to '!' and each of / \ < > to '_'.
            // For a class written a/b* the plugin looked up is Plugins\a_b!.Xml under the program
            // folder.
            Path = Path.Replace('/', '_');
            Path = Path.Replace('\\', '_');
            Path = Path.Replace('<', '_');
            Path = Path.Replace('>', '_');
            // The plugin folder is fixed relative to the executable's folder, whatever the
            // process's current directory is.
            Path = Application.StartupPath + "\\Plugins\\" + Path + ".Xml";
            // Without a plugin the user is told, and Read stops before the panel is hidden or its
            // layout suspended.
            if (!File.Exists(Path)) { MessageBox.Show("Can not find plugin!"); return; }
            #region XMLReader
            // FileShare.Read lets other readers open the same plugin file while this stream holds
            // it.
            xr = new XmlTextReader(new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read));
            // With a null resolver the reader fetches no external DTD or entity that the plugin
            // refers to.
            xr.XmlResolver = null;
            //Making sure everything is ready for use
            Controls.Clear();
            // Dispose has already emptied Controls; Revisions is cleared only here.
            Revisions.Clear();
            // The panel is hidden and its layout suspended while the controls are added, so it is
            // laid out once, in the finally block.
            Meta.Hide();
            Meta.Refresh();
            Meta.SuspendLayout();
            // Reset to empty text. A plugin element that lacks one of these attributes still
            // leaves it null, because GetAttribute yields null for an absent attribute.
            Class = "";
            Author = "";
            Version = "";
            //Read in the file and add components
            try
            {
            // Walks the whole plugin document in order. Only element nodes are acted on, so text,
            // comments and end tags pass through without effect.
            while (xr.Read())
            {
                switch (xr.NodeType)
                {
                    case XmlNodeType.Element:
                        // Element names are matched without regard to case. An element with any
                        // other name creates no control.
                        switch (xr.Name.ToLower())
                        {
                            // The root's attributes fill the header fields. Several plugin
                            // elements would each overwrite them in turn.
                            case "plugin":
                                Class = xr.GetAttribute("class");
                                Author = xr.GetAttribute("author");
                                Version = xr.GetAttribute("version");
                                break;
                            case "revision":
                                // ReadElementString takes the element's text content and leaves
                                // the reader after its end tag.
                                Revisions.Add(xr.ReadElementString());
                                break;
                            #region Value
                            case "byte":
                                {
                                    string name = xr.GetAttribute("name");
                                    // For value fields the plugin offset plus the tag's meta
                                    // offset gives the file position. For example, offset 12 with
                                    // MetaOffset 0x4000 reads at 0x400C. The editor keeps this
                                    // absolute offset, and Save writes back to it.
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    // The stream is repositioned for every field, so plugin fields
                                    // may appear in any offset order and may even overlap.
                                    map.br.BaseStream.Position = offset;
                                    // One unsigned byte, 0 to 255.
                                    Value temp = new Value(name, map.br.ReadByte(),
                                                    typeof(Byte), offset);
                                    Controls.Add(temp);
                                    // Docked to the top so the panel stacks the editors
                                    // vertically. Their final order is set when they are copied
                                    // into Meta after the loop.
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            case "short":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    // ReadInt16 takes two bytes in little-endian order as a signed
                                    // value, from -32768 to 32767.
                                    map.br.BaseStream.Position = offset;
                                    Value temp = new Value(name, map.br.ReadInt16(),
                                                    typeof(Int16), offset);
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            case "ushort":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    // Same two bytes as short, read unsigned, from 0 to 65535.
                                    map.br.BaseStream.Position = offset;
                                    Value temp = new Value(name, map.br.ReadUInt16(),
                                                    typeof(UInt16), offset);
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            case "int":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    // Four bytes, little-endian, read as a signed value.
                                    map.br.BaseStream.Position = offset;
                                    Value temp = new Value(name, map.br.ReadInt32(),
                                                    typeof(Int32), offset);
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            case "uint":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    // Four bytes read unsigned. Save parses the edited text back
                                    // with uint.Parse.
                                    map.br.BaseStream.Position = offset;
                                    Value temp = new Value(name, map.br.ReadUInt32(),
                                                    typeof(UInt32), offset);
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            case "float":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    // Four bytes read as an IEEE single-precision value.
                                    map.br.BaseStream.Position = offset;
                                    Value temp = new Value(name, map.br.ReadSingle(),
                                                    typeof(Single), offset);
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            case "string":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    // length counts characters, not bytes. ReadChars decodes with
                                    // map.br's encoding, so the number of bytes consumed depends
                                    // on how that reader was built.
                                    int length = Convert.ToInt32(xr.GetAttribute("length"));
                                    map.br.BaseStream.Position = offset;
                                    // The Char[] type is what sends this editor to the padded text
                                    // branch in Save.
                                    Value temp = new Value(name, new string(map.br.ReadChars(length)),
                                                    typeof(Char[]), offset);

                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            case "unknown":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    map.br.BaseStream.Position = offset;
                                    // unknown fields are shown as signed 32-bit integers, exactly
                                    // like int fields.
                                    Value temp = new Value(name, map.br.ReadInt32(),
                                                    typeof(Int32), offset);
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            case "long":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    map.br.BaseStream.Position = offset;
                                    // Eight bytes, little-endian. This is the only value kind
                                    // wider than four bytes.
                                    Value temp = new Value(name, map.br.ReadInt64(),
                                                    typeof(Int64), offset);
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            #endregion
                            #region Ident
                            case "ident":
                                {
                                    string name = xr.GetAttribute("name");
                                    // The ident offset is taken from the plugin unchanged. Unlike
                                    // the value fields, no meta offset is added before it is
                                    // passed to TagReference.Read.
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"));
                                    map.br.BaseStream.Position = offset;
                                    TagReference Temp = new TagReference();
                                    // TagReference.Read receives the offset itself, so the
                                    // position set just above is only the stream's state when that
                                    // call begins.
                                    Temp.Read(map, offset);
                                    Ident temp = new Ident(Temp, map, name);
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                }break;
                            #endregion
                            #region Reflexive
                            case "reflexive":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"));
                                    // size is the length of one entry in the reflexive's block. It
                                    // is stored as ChunkSize before Read, so Read can use it.
                                    int size = Convert.ToInt32(xr.GetAttribute("size"));
                                    map.br.BaseStream.Position = offset;
                                    Reflexive Temp = new Reflexive();
                                    Temp.ChunkSize = size;
                                    Temp.Read(map, offset);
                                    // The Reflex gets a reader over this element's subtree, which
                                    // carries its nested layout. It also gets a width 50 pixels
                                    // narrower than the panel.
                                    Reflex temp = new Reflex(Temp, map, name,
                                                    xr.ReadSubtree(), Meta.Width - 50);
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            #endregion
                            #region Stringi
                            case "stringid":
                                {
                                    string name = xr.GetAttribute("name");
                                    // As for idents, the stringid offset is used as written in the
                                    // plugin.
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"));
                                    map.br.BaseStream.Position = offset;
                                    ScriptReference Temp = new ScriptReference();
                                    Temp.Read(map, offset);
                                    StringID temp = new StringID(Temp, map, name);
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            #endregion
                            #region Enum
                            case "enum8":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    map.br.BaseStream.Position = offset;
                                    // The stored value is read as one unsigned byte, so it is 0 to
                                    // 255.
                                    int value = map.br.ReadByte();
                                    List<string> Options = new List<string>();
                                    List<int> Values = new List<int>();
                                    // xtract covers only this element's subtree, and it moves xr
                                    // along with it. That is why the option attributes can be
                                    // taken from xr while xtract sits on an option node.
                                    XmlReader xtract = xr.ReadSubtree();
                                    while (xtract.Read())
                                    {
                                        // Any node named option counts, at whatever depth under
                                        // the enum element it appears.
                                        switch (xtract.Name.ToLower())
                                        {
                                            case "option":
                                                // Options and Values stay index-aligned: entry k of
                                                // Options names the number held in entry k of
                                                // Values.
                                                Options.Add(xr.GetAttribute("name"));
                                                Values.Add(Convert.ToInt32(xr.GetAttribute("value")));
                                                break;
                                        }
                                    }
                                    // The byte type tells the Enum editor how wide the field is.
                                    // The offset passed is the absolute one.
                                    Enum temp = new Enum(typeof(Byte), offset, name, Options, Values, value);
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            case "enum16":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    map.br.BaseStream.Position = offset;
                                    // ReadInt16 sign-extends, so a stored 0xFFFF arrives in value
                                    // as -1.
                                    int value = map.br.ReadInt16();
                                    List<string> Options = new List<string>();
                                    List<int> Values = new List<int>();
                                    XmlReader xtract = xr.ReadSubtree();
                                    while (xtract.Read())
                                    {
                                        switch (xtract.Name.ToLower())
                                        {
                                            case "option":
                                                Options.Add(xr.GetAttribute("name"));
                                                Values.Add(Convert.ToInt32(xr.GetAttribute("value")));
                                                break;
                                        }
                                    }
                                    Enum temp = new Enum(typeof(Int16), offset, name, Options, Values, value);
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            case "enum32":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    map.br.BaseStream.Position = offset;
                                    // The full four bytes are read as a signed int.
                                    int value = map.br.ReadInt32();
                                    List<string> Options = new List<string>();
                                    List<int> Values = new List<int>();
                                    XmlReader xtract = xr.ReadSubtree();
                                    while (xtract.Read())
                                    {
                                        switch (xtract.Name.ToLower())
                                        {
                                            case "option":
                                                Options.Add(xr.GetAttribute("name"));
                                                Values.Add(Convert.ToInt32(xr.GetAttribute("value")));
                                                break;
                                        }
                                    }
                                    Enum temp = new Enum(typeof(Int32), offset, name, Options, Values, value);
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            #endregion
                            #region Bitmask
                            case "bitmask8":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    map.br.BaseStream.Position = offset;
                                    // Read as an unsigned byte. The option values are handed to
                                    // Bitmask as plain ints.
                                    byte value = map.br.ReadByte();
                                    List<string> Options = new List<string>();
                                    List<int> Values = new List<int>();
                                    XmlReader xtract = xr.ReadSubtree();
                                    while (xtract.Read())
                                    {
                                        switch (xtract.Name.ToLower())
                                        {
                                            case "option":
                                                Options.Add(xr.GetAttribute("name"));
                                                Values.Add(Convert.ToInt32(xr.GetAttribute("value")));
                                                break;
                                        }
                                    }
                                    Bitmask temp = new Bitmask(name, value, Options, Values, offset, typeof(byte));
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            case "bitmask16":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    map.br.BaseStream.Position = offset;
                                    // Read unsigned, although the type handed to Bitmask is short.
                                    // Save writes short bitmasks back with ushort.Parse, so a
                                    // value such as 0x8000 survives the round trip.
                                    ushort value = map.br.ReadUInt16();
                                    List<string> Options = new List<string>();
                                    List<int> Values = new List<int>();
                                    XmlReader xtract = xr.ReadSubtree();
                                    while (xtract.Read())
                                    {
                                        switch (xtract.Name.ToLower())
                                        {
                                            case "option":
                                                Options.Add(xr.GetAttribute("name"));
                                                Values.Add(Convert.ToInt32(xr.GetAttribute("value")));
                                                break;
                                        }
                                    }
                                    Bitmask temp = new Bitmask(name, value, Options, Values, offset, typeof(short));
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            case "bitmask32":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    map.br.BaseStream.Position = offset;
                                    // Read unsigned with the type given as int. Save writes int
                                    // bitmasks with uint.Parse, so values with the top bit set
                                    // round-trip.
                                    uint value = map.br.ReadUInt32();
                                    List<string> Options = new List<string>();
                                    List<int> Values = new List<int>();
                                    XmlReader xtract = xr.ReadSubtree();
                                    while (xtract.Read())
                                    {
                                        switch (xtract.Name.ToLower())
                                        {
                                            case "option":
                                                Options.Add(xr.GetAttribute("name"));
                                                Values.Add(Convert.ToInt32(xr.GetAttribute("value")));
                                                break;
                                        }
                                    }
                                    Bitmask temp = new Bitmask(name, value, Options, Values, offset, typeof(int));
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            #endregion
                            #region String32
                            case "string32":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    map.br.BaseStream.Position = offset;
                                    string value = "";
                                    // Exactly 32 characters are taken, padding included. No
                                    // terminator is trimmed here.
                                    value += new string(map.br.ReadChars(32));
                                    HaloMap.String temp = new HaloMap.String(name, offset, value, StringType.String32);
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            #endregion
                            #region String64
                            case "string64":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    map.br.BaseStream.Position = offset;
                                    string value = "";
                                    // Exactly 64 characters, read the same way as string32.
                                    value += new string(map.br.ReadChars(64));
                                    HaloMap.String temp = new HaloMap.String(name, offset, value, StringType.String64);
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            #endregion
                            #region Unicode
                            case "unicode64":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    map.br.BaseStream.Position = offset;
                                    string value = "";
                                    // Each of the 32 characters takes one byte and then steps over
                                    // the next, so 64 bytes give 32 characters. Bytes 41 00 42 00
                                    // become "AB", and any value in a skipped byte is dropped.
                                    for (int i = 0; i < 32; ++i)
                                    {
                                        // Convert.ToChar gives the character whose code equals the
                                        // byte, from 0 to 255.
                                        value += System.Convert.ToChar(map.br.ReadByte());
                                        map.br.BaseStream.Position += 1;
                                    }
                                    HaloMap.String temp = new HaloMap.String(name, offset, value, StringType.Unicode64);
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            case "unicode256":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"))
                                                    + map.SelectedTag.MetaOffset;
                                    map.br.BaseStream.Position = offset;
                                    string value = "";
                                    // The same pattern as unicode64, over 256 bytes, giving 128
                                    // characters.
                                    for (int i = 0; i < 128; ++i)
                                    {
                                        value += System.Convert.ToChar(map.br.ReadByte());
                                        map.br.BaseStream.Position += 1;
                                    }
                                    HaloMap.String temp = new HaloMap.String(name, offset, value, StringType.Unicode256);
                                    Controls.Add(temp);
                                    temp.Dock = DockStyle.Top;
                                    temp.BringToFront();
                                } break;
                            #endregion
                        }
                        // Closes the Element case; every other node type falls out of the switch
                        // with no effect.
                        break;
                }
            }
            // Copied into Meta from last to first. WinForms docks the control with the highest
            // index first, so the plugin's first field, added to Meta last, ends up at the top and
            // the panel reads in plugin order.
            for (int i = Controls.Count - 1; i > -1; --i)
                Meta.Controls.Add(Controls[i]);
            }
            finally
            {
                // XmlTextReader.Close also closes the FileStream it was built on; the panel is
                // shown again even when a field fails to read.
                xr.Close();
                Meta.ResumeLayout(true);
                Meta.Show();
            }
            #endregion
        }
        /// <summary>
        /// Writes every editor in Meta back to the map file at its stored offset. Editors are
        /// matched by exact runtime type, so a subclass of one of these controls is skipped.
        /// The writer is flushed at the end, so the last field written reaches the file at once.
        /// </summary>
        public static void Save(Map map, ref Panel Meta)
        {
            // Walks the panel's own controls, so only editors currently in Meta are written. The
            // Value, Enum, Bitmask and String branches move map.bw to the editor's stored offset,
            // while Ident, Reflex and StringID write through their own objects.
            for (int i = 0; i < Meta.Controls.Count; ++i)
            {
                if (Meta.Controls[i].GetType() == typeof(Value))
                {
                    #region Value
                    Value temp = (Value)Meta.Controls[i];
                    map.bw.BaseStream.Position = temp.Offset;
                    // Save returns the edited value. It is turned into text and parsed as the
                    // field's own type, so text that does not fit that type throws and stops every
                    // remaining write, including the final Flush.
                    object value = temp.Save();
                    // Each branch writes the same width Read took: 1, 2, 4 or 8 bytes.
                    if (temp.t == typeof(byte))
                        map.bw.Write(byte.Parse(value.ToString()));
                    else if (temp.t == typeof(short))
                        map.bw.Write(short.Parse(value.ToString()));
                    else if (temp.t == typeof(ushort))
                        map.bw.Write(ushort.Parse(value.ToString()));
                    else if (temp.t == typeof(int))
                        map.bw.Write(int.Parse(value.ToString()));
                    else if (temp.t == typeof(uint))
                        map.bw.Write(uint.Parse(value.ToString()));
                    else if (temp.t == typeof(float))
                        map.bw.Write(float.Parse(value.ToString()));
                    else if (temp.t == typeof(long))
                        map.bw.Write(long.Parse(value.ToString()));
                    else if (temp.t == typeof(System.Char[]))
                    {
                        // PadRight leaves a text longer than Length unchanged, so such a text is
                        // written in full.
                        string Temp = value.ToString();
                        // Padded with zero characters to the field's length, so a shortened text
                        // leaves none of the old one behind.
                        map.bw.Write(Temp.PadRight(temp.Length, '\0').ToCharArray());
                    }
                    #endregion
                }
                else if (Meta.Controls[i].GetType() == typeof(Ident))
                {
                    #region Ident
                    Ident temp = (Ident)Meta.Controls[i];
                    // The edited reference comes back as a TagReference, which writes itself to
                    // the map.
                    TagReference Temp = temp.Save();
                    Temp.Write(map);
                    #endregion
                }
                else if (Meta.Controls[i].GetType() == typeof(Reflex))
                {
                    #region Reflex
                    //Call the Reflexives own Save() :)
                    Reflex temp = (Reflex)Meta.Controls[i];
                    temp.Save();
                    #endregion
                }
                else if (Meta.Controls[i].GetType() == typeof(StringID))
                {
                    #region StringID
                    StringID temp = (StringID)Meta.Controls[i];
                    // The edited string id comes back as a ScriptReference, which writes itself
                    // the same way.
                    ScriptReference Temp = temp.Save();
                    Temp.Write(map);
                    #endregion
                }
                else if (Meta.Controls[i].GetType() == typeof(Enum))
                {
                    #region Enum
                    Enum temp = (Enum)Meta.Controls[i];
                    map.bw.BaseStream.Position = temp.Offset;
                    object value = temp.Save();
                    // For byte enums, a value that fails to parse into 0 to 255, such as -1 or
                    // 300, is written as 255 instead of throwing. Short and int enums have no such
                    // fallback.
                    if (temp.t == typeof(byte))
                    {
                        try
                        {
                            map.bw.Write(byte.Parse(value.ToString()));
                        }
                        catch (System.Exception)
                        {
                            map.bw.Write((byte)255);
                        }
                    }
                    else if (temp.t == typeof(short))
                        map.bw.Write(short.Parse(value.ToString()));
                    else if (temp.t == typeof(int))
                        map.bw.Write(int.Parse(value.ToString()));
                    #endregion
                }
                else if (Meta.Controls[i].GetType() == typeof(Bitmask))
                {
                    #region Bitmask
                    Bitmask temp = (Bitmask)Meta.Controls[i];
                    map.bw.BaseStream.Position = temp.Offset;
                    object value = temp.Save();
                    // Short and int bitmasks are parsed as unsigned, matching the unsigned reads
                    // in Read.
                    if (temp.t == typeof(byte))
                        map.bw.Write(byte.Parse(value.ToString()));
                    else if (temp.t == typeof(short))
                        map.bw.Write(ushort.Parse(value.ToString()));
                    else if (temp.t == typeof(int))
                        map.bw.Write(uint.Parse(value.ToString()));
                    #endregion
                }
                else if (Meta.Controls[i].GetType() == typeof(HaloMap.String))
                {
                    #region String
                    String temp = (String)Meta.Controls[i];
                    map.bw.BaseStream.Position = temp.Offset;
                    // Takes the edited text into Value, which the unicode branches write.
                    temp.Save();
                    // String32 writes the edited text's characters, then one zero byte for each
                    // place from Value's length up to 32. A 5-character text gets 27 zero bytes.
                    if (temp.t == StringType.String32)
                    {
                        // Save is called again here to get the text that is written.
                        map.bw.Write(temp.Save().ToCharArray());
                        for (int s = temp.Value.Length; s < 32; ++s)
                            map.bw.Write((byte)0);
                    }
                    else if (temp.t == StringType.String64)
                    {
                        // The same as String32 with 64 places, so a 10-character text gets 54 zero
                        // bytes.
                        map.bw.Write(temp.Save().ToCharArray());
                        for (int s = temp.Value.Length; s < 64; ++s)
                            map.bw.Write((byte)0);
                    }
                    else if (temp.t == StringType.Unicode64)
                        for (int s = 0; s < 32; ++s)
                        {
                            // For each of the 32 places the character is written, or a zero byte
                            // once the index runs past the end of Value, which the catch turns
                            // from an exception. A zero byte always follows, matching the byte
                            // that Read skips.
                            try
                            {
                                map.bw.Write(temp.Value[s]);
                            }
                            catch
                            {
                                map.bw.Write((byte)0);
                            }
                            map.bw.Write((byte)0);
                        }
                    else if (temp.t == StringType.Unicode256)
                        for (int s = 0; s < 128; ++s)
                        {
                            // The same pattern as Unicode64, for 128 places.
                            try
                            {
                                map.bw.Write(temp.Value[s]);
                            }
                            catch
                            {
                                map.bw.Write((byte)0);
                            }
                            map.bw.Write((byte)0);
                        }
                    #endregion
                }
            }
            map.bw.Flush();
        }
        /// <summary>
        /// Sends each editor's value through RealTimeHalo.ps instead of the map file. Nothing is
        /// sent when RealTimeHalo.Initialize(map) returns false.
        /// </summary>
        public static void Poke(Map map, ref Panel Meta)
        {
            if (RealTimeHalo.Initialize(map) == false) return;
            // Value, Ident, StringID, Enum, Bitmask and String editors receive the tag's meta
            // offset along with ps. The Reflex branch passes ps alone.
            for (int i = 0; i < Meta.Controls.Count; ++i)
            {
                if (Meta.Controls[i].GetType() == typeof(Value))
                {
                    #region Value
                    Value temp = (Value)Meta.Controls[i];
                    temp.Poke(RealTimeHalo.ps, map.SelectedTag.MetaOffset);
                    #endregion
                }
                else if (Meta.Controls[i].GetType() == typeof(Ident))
                {
                    #region Ident
                    Ident temp = (Ident)Meta.Controls[i];
                    temp.Poke(RealTimeHalo.ps, map.SelectedTag.MetaOffset);
                    #endregion
                }
                else if (Meta.Controls[i].GetType() == typeof(Reflex))
                {
                    #region Reflex
                    Reflex temp = (Reflex)Meta.Controls[i];
                    temp.Poke(RealTimeHalo.ps);
                    #endregion
                }
                else if (Meta.Controls[i].GetType() == typeof(StringID))
                {
                    #region StringID
                    StringID temp = (StringID)Meta.Controls[i];
                    temp.Poke(RealTimeHalo.ps, map.SelectedTag.MetaOffset);
                    #endregion
                }
                else if (Meta.Controls[i].GetType() == typeof(Enum))
                {
                    #region Enum
                    Enum temp = (Enum)Meta.Controls[i];
                    temp.Poke(RealTimeHalo.ps, map.SelectedTag.MetaOffset);
                    #endregion
                }
                else if (Meta.Controls[i].GetType() == typeof(Bitmask))
                {
                    #region Bitmask
                    Bitmask temp = (Bitmask)Meta.Controls[i];
                    temp.Poke(RealTimeHalo.ps, map.SelectedTag.MetaOffset);
                    #endregion
                }
                else if (Meta.Controls[i].GetType() == typeof(HaloMap.String))
                {
                    #region String
                    String temp = (String)Meta.Controls[i];
                    temp.Poke(RealTimeHalo.ps, map.SelectedTag.MetaOffset);
                    #endregion
                }
            }
        }
        /// <summary>
        /// Releases the current editors and clears the header fields; Read calls this before
        /// building. Read clears Revisions itself.
        /// </summary>
        public static void Dispose()
        {
            // Disposing each editor also destroys its window handle. The list is then emptied so
            // the next Read starts fresh.
            foreach (Control control in Controls)
                control.Dispose();
            Controls.Clear();
            Class = null;
            Author = null;
            Version = null;
            // Forces a full garbage collection straight after the editors are released.
            System.GC.Collect();
        }
        /// <summary>
        /// Fills the selected tag's Idents, Reflexives and ScriptReferences, in that order. Each
        /// step reopens the plugin and clears only its own list, so a missing plugin shows the
        /// message up to three times.
        /// </summary>
        public static void ReadReferences(Map map)
        {
            LoadIdents(map);
            LoadReflexives(map);
            LoadScriptReferences(map);
        }
        /// <summary>
        /// Rebuilds map.SelectedTag.Idents from the top-level idents at their plugin offsets and
        /// from the idents inside each reflexive that has entries, one per entry. Reflexives met
        /// here are not added to any list.
        /// </summary>
        public static void LoadIdents(Map map)
        {
            //Tries to find the plugin with our class
            //save having to trawl the entire list
            string Path = map.SelectedTag.Class.Replace('*', '!');
            // The same class-to-file-name mapping as in Read.
            Path = Path.Replace('/', '_');
            Path = Path.Replace('\\', '_');
            Path = Path.Replace('<', '_');
            Path = Path.Replace('>', '_');
            Path = Application.StartupPath + "\\Plugins\\" + Path + ".Xml";
            if (!File.Exists(Path)) { MessageBox.Show("Can not find plugin!"); return; }
            #region XMLReader
            // The static reader is replaced here, so whatever it held before is no longer
            // reachable through the field.
            xr = new XmlTextReader(new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read));
            xr.XmlResolver = null;
            //level one
            map.SelectedTag.Idents.Clear();
            //Read in the file and add components
            while (xr.Read())
            {
                switch (xr.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (xr.Name.ToLower())
                        {
                            // Author and Version are overwritten; Class keeps whatever Read last
                            // set.
                            case "plugin":
                                Author = xr.GetAttribute("author");
                                Version = xr.GetAttribute("version");
                                break;
                            #region Ident
                            case "ident":
                                {
                                    TagReference Temp = new TagReference();
                                    Temp.Description = xr.GetAttribute("name");
                                    // Offset is set from the plugin before Read(map) is called
                                    // without an offset argument.
                                    Temp.Offset = Convert.ToInt32(xr.GetAttribute("offset"));
                                    Temp.Read(map);
                                    map.SelectedTag.Idents.Add(Temp);
                                }
                                break;
                            #endregion
                            #region Reflexive
                            case "reflexive":
                                {
                                    Reflexive Temp = new Reflexive();
                                    Temp.Description = xr.GetAttribute("name");
                                    Temp.Offset = Convert.ToInt32(xr.GetAttribute("offset"));
                                    Temp.ChunkSize = Convert.ToInt32(xr.GetAttribute("size"));
                                    Temp.Read(map);
                                    // A reflexive with no entries is skipped whole. Skip moves
                                    // past the element and its children, so this loop never meets
                                    // its nested idents as if they were top-level ones.
                                    if (Temp.ChunkCount > 0)
                                        RecrusivlyLoadIdents(map, Temp, xr.ReadSubtree());
                                    else xr.Skip();
                                } break;
                                #endregion
                        }
                        break;
                }
            }
            xr.Close();
            #endregion
        }
        /// <summary>
        /// Rebuilds map.SelectedTag.Reflexives. Each top-level reflexive is added, then
        /// RecrusivlyLoadReflexives adds the reflexives nested in it, once for each entry of their
        /// parent.
        /// </summary>
        public static void LoadReflexives(Map map)
        {
            //Tries to find the plugin with our class
            //save having to trawl the entire list
            string Path = map.SelectedTag.Class.Replace('*', '!');
            Path = Path.Replace('/', '_');
            Path = Path.Replace('\\', '_');
            Path = Path.Replace('<', '_');
            Path = Path.Replace('>', '_');
            Path = Application.StartupPath + "\\Plugins\\" + Path + ".Xml";
            if (!File.Exists(Path)) { MessageBox.Show("Can not find plugin!"); return; }
            #region XMLReader
            xr = new XmlTextReader(new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read));
            xr.XmlResolver = null;
            //level one
            map.SelectedTag.Reflexives.Clear();
            //Read in the file and add components
            while (xr.Read())
            {
                switch (xr.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (xr.Name.ToLower())
                        {
                            case "plugin":
                                Author = xr.GetAttribute("author");
                                Version = xr.GetAttribute("version");
                                break;
                            #region Reflexive
                            case "reflexive":
                                {
                                    Reflexive Temp = new Reflexive();
                                    Temp.Description = xr.GetAttribute("name");
                                    Temp.Offset = Convert.ToInt32(xr.GetAttribute("offset"));
                                    Temp.ChunkSize = Convert.ToInt32(xr.GetAttribute("size"));
                                    Temp.Read(map);
                                    // Added before its children, so the list holds each parent
                                    // ahead of the entries found inside it.
                                    map.SelectedTag.Reflexives.Add(Temp);
                                    // As in LoadIdents, an empty reflexive's subtree is skipped
                                    // whole.
                                    if (Temp.ChunkCount > 0)
                                        RecrusivlyLoadReflexives(map, Temp, xr.ReadSubtree());
                                    else xr.Skip();
                                } break;
                                #endregion
                        }
                        break;
                }
            }
            xr.Close();
            #endregion
        }
        /// <summary>
        /// Walks the plugin the same way LoadIdents does, but collects stringid elements as
        /// ScriptReferences into map.SelectedTag.ScriptReferences.
        /// </summary>
        public static void LoadScriptReferences(Map map)
        {
            //Tries to find the plugin with our class
            //save having to trawl the entire list
            string Path = map.SelectedTag.Class.Replace('*', '!');
            Path = Path.Replace('/', '_');
            Path = Path.Replace('\\', '_');
            Path = Path.Replace('<', '_');
            Path = Path.Replace('>', '_');
            Path = Application.StartupPath + "\\Plugins\\" + Path + ".Xml";
            if (!File.Exists(Path)) { MessageBox.Show("Can not find plugin!"); return; }
            #region XMLReader
            xr = new XmlTextReader(new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read));
            xr.XmlResolver = null;
            //level one
            map.SelectedTag.ScriptReferences.Clear();
            //Read in the file and add components
            while (xr.Read())
            {
                switch (xr.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (xr.Name.ToLower())
                        {
                            case "plugin":
                                Author = xr.GetAttribute("author");
                                Version = xr.GetAttribute("version");
                                break;
                            #region ScriptReference
                            case "stringid":
                                {
                                    ScriptReference Temp = new ScriptReference();
                                    Temp.Description = xr.GetAttribute("name");
                                    // Top-level stringid offsets are taken as written, with no
                                    // meta offset added here.
                                    Temp.Offset = Convert.ToInt32(xr.GetAttribute("offset"));
                                    Temp.Read(map);
                                    map.SelectedTag.ScriptReferences.Add(Temp);
                                } break;
                            #endregion
                            #region Reflexive
                            case "reflexive":
                                {
                                    Reflexive Temp = new Reflexive();
                                    Temp.Description = xr.GetAttribute("name");
                                    Temp.Offset = Convert.ToInt32(xr.GetAttribute("offset"));
                                    Temp.ChunkSize = Convert.ToInt32(xr.GetAttribute("size"));
                                    Temp.Read(map);
                                    // Only reflexives with entries are searched for nested
                                    // stringids.
                                    if (Temp.ChunkCount > 0)
                                        RecrusivlyLoadScripts(map, Temp, xr.ReadSubtree());
                                    else xr.Skip();
                                } break;
                                #endregion
                        }
                        break;
                }
            }
            xr.Close();
            #endregion
        }
        /// <summary>
        /// Adds one TagReference for each entry of r for every ident in r's layout, and descends
        /// into nested reflexives that have entries. Here xr is the subtree reader passed in, not
        /// the static field.
        /// </summary>
        static void RecrusivlyLoadIdents(Map map, Reflexive r, XmlReader xr)
        {
            // Moves onto r's own start tag, so that the loop's first Read steps to its first child
            // and the loop sees only its children.
            xr.MoveToContent();
            while (xr.Read())
            {
                if (xr.NodeType == XmlNodeType.Element)
                {
                    switch (xr.Name.ToLower())
                    {
                        #region Ident
                        case "ident":
                            {
                                string name = xr.GetAttribute("name");
                                // The plugin offset is made relative to the meta once, then
                                // stepped for each entry. With offset 8, Translation 0x2000,
                                // MetaOffset 0x1000, ChunkSize 16 and three entries, the offsets
                                // are 0x1008, 0x1018 and 0x1028.
                                int shift = Convert.ToInt32(xr.GetAttribute("offset")) +
                                            (r.Translation - map.SelectedTag.MetaOffset);
                                for (int cur = 0; cur < r.ChunkCount; ++cur)
                                {
                                    TagReference Temp = new TagReference();
                                    // Each copy is labelled with its entry index, as name[0],
                                    // name[1] and so on.
                                    Temp.Description = name + "[" + cur.ToString() + "]";
                                    Temp.Offset = shift + r.ChunkSize * cur;
                                    Temp.Read(map, Temp.Offset);
                                    map.SelectedTag.Idents.Add(Temp);
                                }
                            }
                            break;
                        #endregion
                        #region Reflexive
                        case "reflexive":
                            {
                                Reflexive Temp = new Reflexive();
                                Temp.Description = xr.GetAttribute("name");
                                // A nested reflexive adds r.Translation to its plugin offset
                                // without subtracting the meta offset, and is read with the extra
                                // true argument.
                                Temp.Offset = Convert.ToInt32(xr.GetAttribute("offset")) + r.Translation;
                                Temp.ChunkSize = Convert.ToInt32(xr.GetAttribute("size"));
                                Temp.Read(map, Temp.Offset, true);
                                // Only a nested reflexive with entries is descended into.
                                // Otherwise its subtree is skipped so its idents are not taken as
                                // r's own.
                                if (Temp.ChunkCount > 0)
                                    RecrusivlyLoadIdents(map, Temp, xr.ReadSubtree());
                                else
                                    xr.Skip();
                            }
                            break;
                        #endregion
                    }
                }
            }
        }
        /// <summary>
        /// Follows the same descent as RecrusivlyLoadIdents, but for stringid elements, adding one
        /// ScriptReference for each entry of r.
        /// </summary>
        static void RecrusivlyLoadScripts(Map map, Reflexive r, XmlReader xr)
        {
            xr.MoveToContent();
            while (xr.Read())
            {
                if (xr.NodeType == XmlNodeType.Element)
                {
                    switch (xr.Name.ToLower())
                    {
                        #region ScriptReference
                        case "stringid":
                            {
                                string name = xr.GetAttribute("name");
                                int shift = Convert.ToInt32(xr.GetAttribute("offset")) +
                                            (r.Translation - map.SelectedTag.MetaOffset);
                                for (int cur = 0; cur < r.ChunkCount; ++cur)
                                {
                                    ScriptReference Temp = new ScriptReference();
                                    Temp.Description = name + "[" + cur.ToString() + "]";
                                    Temp.Offset = shift + r.ChunkSize * cur;
                                    Temp.Read(map, Temp.Offset);
                                    map.SelectedTag.ScriptReferences.Add(Temp);
                                }
                            }
                            break;
                        #endregion
                        #region Reflexive
                        case "reflexive":
                            {
                                Reflexive Temp = new Reflexive();
                                Temp.Description = xr.GetAttribute("name");
                                Temp.Offset = Convert.ToInt32(xr.GetAttribute("offset")) + r.Translation;
                                Temp.ChunkSize = Convert.ToInt32(xr.GetAttribute("size"));
                                Temp.Read(map, Temp.Offset, true);
                                if (Temp.ChunkCount > 0)
                                    RecrusivlyLoadScripts(map, Temp, xr.ReadSubtree());
                                else
                                    xr.Skip();
                            }
                            break;
                        #endregion
                    }
                }
            }
        }
        /// <summary>
        /// For each reflexive in r's layout, adds one Reflexive per entry of r and repeats the walk
        /// inside each of them. If r has 3 entries and each resulting child has 2, a grandchild
        /// layout yields 3 children and 6 grandchildren.
        /// </summary>
        static void RecrusivlyLoadReflexives(Map map, Reflexive r, XmlReader xr)
        {
            xr.MoveToContent();
            while (xr.Read())
            {
                switch (xr.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (xr.Name.ToLower())
                        {
                            #region Reflexive
                            case "reflexive":
                                {
                                    string name = xr.GetAttribute("name");
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset"));
                                    int chunkSize = Convert.ToInt32(xr.GetAttribute("size"));
                                    // Read once, so that each entry of r gets its own reader of
                                    // the nested layout.
                                    string layout = xr.ReadOuterXml();
                                    // ReadOuterXml has already moved xr past this element, so
                                    // after this loop the outer walk continues with r's next
                                    // sibling element instead of descending into this one.
                                    for (int cur = 0; cur < r.ChunkCount; ++cur)
                                    {
                                        // The test does not depend on cur, so a RawTranslation of
                                        // -1 skips every entry and adds nothing for this layout.
                                        if (r.RawTranslation != -1)
                                        {
                                            Reflexive Temp = new Reflexive();
                                            Temp.Description = name + "[" + cur.ToString() + "]";
                                            // Entry k of r lies k times r.ChunkSize after the
                                            // first. With offset 4, Translation 0x3000, MetaOffset
                                            // 0x1000 and ChunkSize 24, the entries are at 0x2004,
                                            // 0x201C and 0x2034.
                                            Temp.Offset = offset + (r.Translation - map.SelectedTag.MetaOffset) + r.ChunkSize * cur;
                                            Temp.ChunkSize = chunkSize;
                                            Temp.Read(map, Temp.Offset);
                                            // Added before its own descent, so each parent
                                            // precedes its nested entries in the list.
                                            map.SelectedTag.Reflexives.Add(Temp);
                                            //Recrusive Call
                                            RecrusivlyLoadReflexives(map, Temp, XmlReader.Create(new StringReader(layout)));
                                        }
                                    }
                                } break;
                                #endregion
                        }
                        break;
                    // End tags have no effect; the loop ends when the reader runs out of nodes.
                    case XmlNodeType.EndElement: break;
                }
            }
        }
        /// <summary>
        /// Works like LoadReflexives, except that Shift is added to every plugin offset, top-level
        /// and nested. With Shift 4, a top-level element at offset 12 is read at 16.
        /// </summary>
        public static void ParseReflexives(Map map, int Shift)
        {
            //Tries to find the plugin with our class
            //save having to trawl the entire list
            string Path = map.SelectedTag.Class.Replace('*', '!');
            Path = Path.Replace('/', '_');
            Path = Path.Replace('\\', '_');
            Path = Path.Replace('<', '_');
            Path = Path.Replace('>', '_');
            Path = Application.StartupPath + "\\Plugins\\" + Path + ".Xml";
            if (!File.Exists(Path)) { MessageBox.Show("Can not find plugin!"); return; }
            #region XMLReader
            xr = new XmlTextReader(new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read));
            xr.XmlResolver = null;
            //level one
            map.SelectedTag.Reflexives.Clear();
            //Read in the file and add components
            while (xr.Read())
            {
                switch (xr.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (xr.Name.ToLower())
                        {
                            case "plugin":
                                Author = xr.GetAttribute("author");
                                Version = xr.GetAttribute("version");
                                break;
                            #region Reflexive
                            case "reflexive":
                                {
                                    Reflexive Temp = new Reflexive();
                                    Temp.Description = xr.GetAttribute("name");
                                    // Shift is added before Read, so the reflexive is read from
                                    // the shifted position.
                                    Temp.Offset = Convert.ToInt32(xr.GetAttribute("offset")) + Shift;
                                    Temp.ChunkSize = Convert.ToInt32(xr.GetAttribute("size"));
                                    Temp.Read(map);
                                    map.SelectedTag.Reflexives.Add(Temp);
                                    if (Temp.ChunkCount > 0)
                                        RecrusivlyParseReflexives(map, Temp, xr.ReadSubtree(), Shift);
                                    else xr.Skip();
                                } break;
                                #endregion
                        }
                        break;
                }
            }
            xr.Close();
            #endregion
        }
        /// <summary>
        /// Follows the same walk as RecrusivlyLoadReflexives, carrying Shift down to every level.
        /// </summary>
        static void RecrusivlyParseReflexives(Map map, Reflexive r, XmlReader xr, int Shift)
        {
            xr.MoveToContent();
            while (xr.Read())
            {
                switch (xr.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (xr.Name.ToLower())
                        {
                            #region Reflexive
                            case "reflexive":
                                {
                                    string name = xr.GetAttribute("name");
                                    // Shift is applied to the plugin offset before translation and
                                    // entry stepping. An attribute of 8 with Shift 4 gives 12 +
                                    // (Translation - MetaOffset) + k times ChunkSize.
                                    int offset = Convert.ToInt32(xr.GetAttribute("offset")) + Shift;
                                    int chunkSize = Convert.ToInt32(xr.GetAttribute("size"));
                                    // Read once, so that each entry of r gets its own reader of
                                    // the nested layout.
                                    string layout = xr.ReadOuterXml();
                                    // ReadOuterXml has already moved xr past this element, so the
                                    // outer loop does not walk its children again.
                                    for (int cur = 0; cur < r.ChunkCount; ++cur)
                                    {
                                        // As in RecrusivlyLoadReflexives, this test does not
                                        // depend on cur, so a RawTranslation of -1 adds nothing
                                        // for any entry.
                                        if (r.RawTranslation != -1)
                                        {
                                            Reflexive Temp = new Reflexive();
                                            Temp.Description = name + "[" + cur.ToString() + "]";
                                            // The shifted offset is made relative to the meta
                                            // through r's translation, then stepped by r's entry
                                            // size.
                                            Temp.Offset = offset + (r.Translation - map.SelectedTag.MetaOffset) + r.ChunkSize * cur;
                                            Temp.ChunkSize = chunkSize;
                                            Temp.Read(map, Temp.Offset);
                                            map.SelectedTag.Reflexives.Add(Temp);
                                            //Recrusive Call
                                            RecrusivlyParseReflexives(map, Temp, XmlReader.Create(new StringReader(layout)), Shift);
                                        }
                                    }
                                } break;
                                #endregion
                        }
                        break;
                    // End tags have no effect; the walk stops when the reader for this layout is
                    // exhausted.
                    case XmlNodeType.EndElement: break;
                }
            }
        }
    }
}
