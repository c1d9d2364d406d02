/*
 * Edits one block of fixed-size entries in a map file as a Windows Forms control. It builds one
 * child editor per field from an XML layout and reads the values through the map's shared reader.
 * The constructor fills the editors from entry 0. Choosing entry x rereads every field at its
 * entry-0 position plus x times ChunkSize, and the list of entry numbers is filled only when first
 * needed. Nested blocks become nested Reflex controls, which the parent moves and refreshes
 * through Update whenever its own entry or header changes. Save writes the selected entry back
 * through the map's writer, recursing into nested blocks, and Poke aims the same writes at a
 * running game.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace HaloMap
{
    /// <summary>
    /// Each instance owns one Reflexive header and the editors for that block's fields. Nested
    /// blocks are further instances inside panelEx1, so changing entry, updating and saving all
    /// recurse through that tree of controls. Value editors keep offsets relative to the block's
    /// Translation, while the other editors are given absolute ones.
    /// </summary>
    public class Reflex : UserControl
    {
        /// <summary>
        /// Shown as the panel's title once the control loads; for a nested block the parent passes
        /// the XML element's name attribute here.
        /// </summary>
        public string Description;
        /// <summary>
        /// Header of the block: ChunkCount entries, each ChunkSize bytes long, starting at
        /// Translation. Field positions for entry x are computed from it, and Update rereads it in
        /// place when the block moves.
        /// </summary>
        public Reflexive Reflexive;
        /// <summary>
        /// Supplies the reader br and the writer bw, shared by every editor of the map. The code
        /// here seeks, or passes an explicit offset, before each field instead of relying on where
        /// the last access stopped.
        /// </summary>
        private Map map;
        /// <summary>
        /// False only between Reflex_Load (or Update) and the first drop-down or selection change;
        /// while false, the combo holds just "0" and the other entry numbers are still to be added.
        /// </summary>
        private bool Loaded = true;
        /// <summary>
        /// Stays true until Reflex_Load (or Update) has set the initial selection, so the
        /// SelectedIndexChanged raised by that assignment is ignored.
        /// </summary>
        private bool Start = true;
        /// <summary>
        /// Layout of this block, positioned at the block's element. LoadControls reads it through
        /// to its end, so a second call would find nothing more to read.
        /// </summary>
        private XmlReader xr;
        /// <summary>
        /// Designer container; it is only disposed here.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Absolute map position this block's header was read from, for entry 0 of the parent. The
        /// parent adds x times its own ChunkSize when entry x is chosen, and the parent's Update
        /// rebases it. This control's own Update leaves it unchanged, because its parameter hides
        /// the field.
        /// </summary>
        public int Offset;
        /// <summary>
        /// Width set by the constructor's caller. It is applied to the panel in the constructor and
        /// again in Reflex_Load, with the combo box 6 pixels narrower.
        /// </summary>
        private int width;
        /// <summary>
        /// Entry selector whose item at index i is the text of i, so SelectedIndex is the entry
        /// number used in every offset.
        /// </summary>
        private ComboBox comboBox1;
        /// <summary>
        /// Title bar and collapse for the whole block; it is the only control added directly to
        /// this one, so Controls[0] means this panel.
        /// </summary>
        private DevComponents.DotNetBar.ExpandablePanel expandablePanel1;
        /// <summary>
        /// Holds the field editors; every loop below walks its Controls and picks out editors by
        /// exact type.
        /// </summary>
        private Panel panelEx1;
        /// <summary>
        /// Holds comboBox1 above the field editors.
        /// </summary>
        private Panel panel1;

        /// <summary>
        /// Builds every field editor at once and reads entry 0 from the map when the block has
        /// entries, so the map's reader must be usable when the control is made.
        /// </summary>
        public Reflex(Reflexive r, Map map, string Description, XmlReader xr, int Width)
        {
            // Must come first: LoadControls adds to panelEx1 and reads Controls[0].Width, and both
            // are created here.
            InitializeComponent();

            Reflexive = r;
            this.map = map;
            this.Description = Description;
            this.xr = xr;
            Offset = r.Offset;
            width = Width;

            Controls[0].Width = width;
            comboBox1.Width = width - 6;

            LoadControls();
        }

        /// <summary>
        /// Turns each recognised child element of the layout into an editor and fills panelEx1 with
        /// them. When ChunkCount is not positive, nothing is read from the map. Each editor then
        /// gets a default value but still records its offset, so a later Update or change of entry
        /// can fill it.
        /// </summary>
        public void LoadControls()
        {
            // Moves onto the block's own start element, so the loop's first Read steps to its first
            // child and the loop below sees only its children.
            xr.MoveToContent();

            // The panel is hidden and its layout suspended while editors are added, so it is laid
            // out once, at ResumeLayout below, rather than after each control.
            panelEx1.Hide();
            panelEx1.Refresh();
            panelEx1.SuspendLayout();

            // Editors are collected in document order and only added to the panel after the loop.
            List<Control> c = new List<Control>();
            // For a nested block xr is a subtree reader, so this loop ends at that block's own end
            // element rather than at the end of the whole layout.
            while (xr.Read())
            {
                // Only element nodes make editors; text, comments and end elements fall through.
                switch (xr.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            // Element names match without regard to case; a name not listed here
                            // adds nothing.
                            switch (xr.Name.ToLower())
                            {
                                case "byte":
                                    {
                                        string name = xr.GetAttribute("name");
                                        // The offset attribute is parsed as a decimal number
                                        // relative to the start of an entry; a missing attribute
                                        // gives 0, and a non-numeric one such as a hex string
                                        // throws FormatException.
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset"));
                                        Value v;

                                        // Only a block with entries is read; a count of 0, or the
                                        // -1 given to a block under an empty parent, leaves the
                                        // default value.
                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            // A Value's position is Translation plus the relative
                                            // offset; with Translation 0x3000 and offset 0x0C, the
                                            // byte at 0x300C is read.
                                            map.br.BaseStream.Position = offset + Reflexive.Translation;
                                            v = new Value(name, map.br.ReadByte(), typeof(byte), offset);
                                        }
                                        else
                                        {
                                            // The Value keeps the relative offset in either case,
                                            // which is why every later read and write adds
                                            // Translation to it.
                                            v = new Value(name, 0, typeof(byte), offset);
                                        }

                                        c.Add(v);
                                        // Each editor docks to the top; the order they stack in
                                        // comes from the reversed adding after the loop.
                                        v.Dock = DockStyle.Top;
                                        v.BringToFront();
                                    }
                                    break;

                                case "short":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset"));
                                        Value v;

                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset + Reflexive.Translation;
                                            v = new Value(name, map.br.ReadInt16(), typeof(short), offset);
                                        }
                                        else
                                        {
                                            v = new Value(name, 0, typeof(short), offset);
                                        }

                                        c.Add(v);
                                        v.Dock = DockStyle.Top;
                                        v.BringToFront();
                                    }
                                    break;

                                case "ushort":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset"));
                                        Value v;

                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset + Reflexive.Translation;
                                            v = new Value(name, map.br.ReadUInt16(), typeof(ushort), offset);
                                        }
                                        else
                                        {
                                            v = new Value(name, 0, typeof(ushort), offset);
                                        }

                                        c.Add(v);
                                        v.Dock = DockStyle.Top;
                                        v.BringToFront();
                                    }
                                    break;

                                case "int":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset"));
                                        Value v;

                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset + Reflexive.Translation;
                                            v = new Value(name, map.br.ReadInt32(), typeof(int), offset);
                                        }
                                        else
                                        {
                                            v = new Value(name, 0, typeof(int), offset);
                                        }

                                        c.Add(v);
                                        v.Dock = DockStyle.Top;
                                        v.BringToFront();
                                    }
                                    break;

                                case "uint":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset"));
                                        Value v;

                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset + Reflexive.Translation;
                                            v = new Value(name, map.br.ReadUInt32(), typeof(uint), offset);
                                        }
                                        else
                                        {
                                            v = new Value(name, 0, typeof(uint), offset);
                                        }

                                        c.Add(v);
                                        v.Dock = DockStyle.Top;
                                        v.BringToFront();
                                    }
                                    break;

                                case "float":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset"));
                                        Value v;

                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset + Reflexive.Translation;
                                            // BinaryReader.ReadSingle takes four bytes as an IEEE
                                            // single in little-endian order.
                                            v = new Value(name, map.br.ReadSingle(), typeof(float), offset);
                                        }
                                        else
                                        {
                                            v = new Value(name, 0, typeof(float), offset);
                                        }

                                        c.Add(v);
                                        v.Dock = DockStyle.Top;
                                        v.BringToFront();
                                    }
                                    break;

                                // The length attribute gives how many characters the field holds;
                                // ReadChars(l) reads that many through the reader's encoding.
                                case "string":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset"));
                                        int l = Convert.ToInt32(xr.GetAttribute("length"));
                                        Value v;

                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset + Reflexive.Translation;
                                            v = new Value(name, map.br.ReadChars(l), typeof(char[]), offset);
                                        }
                                        else
                                        {
                                            // With no data the text is l zero characters.
                                            v = new Value(name, new char[l], typeof(char[]), offset);
                                        }


                                        c.Add(v);
                                        v.Dock = DockStyle.Top;
                                        v.BringToFront();
                                    }
                                    break;

                                // An unknown field is shown, reread and saved as a signed 32-bit
                                // integer.
                                case "unknown":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset"));
                                        Value v;

                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset + Reflexive.Translation;
                                            v = new Value(name, map.br.ReadInt32(), typeof(int), offset);
                                        }
                                        else
                                        {
                                            v = new Value(name, 0, typeof(int), offset);
                                        }

                                        c.Add(v);
                                        v.Dock = DockStyle.Top;
                                        v.BringToFront();
                                    }
                                    break;

                                case "ident":
                                    {
                                        string name = xr.GetAttribute("name");
                                        // Unlike a Value, a tag reference's offset has Translation
                                        // added here, so it is absolute from now on.
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset")) + Reflexive.Translation;

                                        TagReference tr = new TagReference();

                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset;
                                            tr.Read(map, offset, true);
                                        }
                                        else
                                        {
                                            // An empty reference has identifier -1 and an empty
                                            // class and path, but still records its absolute
                                            // Offset so Update and Save know where it lives.
                                            tr.Tag = new Tag();
                                            tr.Class = "";
                                            tr.Tag.Path = "";
                                            tr.Tag.Identifier = -1;
                                            tr.Offset = offset;
                                        }

                                        Ident i = new Ident(tr, map, name);
                                        c.Add(i);
                                        i.Dock = DockStyle.Top;
                                        i.BringToFront();
                                    }
                                    break;

                                case "reflexive":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset")) + Reflexive.Translation;
                                        // The nested block's entry size comes from the XML, not
                                        // from the map.
                                        int size = Convert.ToInt32(xr.GetAttribute("size"));

                                        Reflexive r = new Reflexive();

                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset;
                                            r.ChunkSize = size;
                                            r.Read(map, offset, true);
                                        }
                                        else
                                        {
                                            // -1 marks a nested block that has no data because the
                                            // parent is empty. Its offset and entry size are still
                                            // kept so a later Update can read it, and step through
                                            // its entries, once the parent has entries.
                                            r.ChunkCount = -1;
                                            r.Translation = 0;
                                            r.Offset = offset;
                                            r.ChunkSize = size;
                                        }
                                        // The element's subtree goes to the nested control, whose
                                        // LoadControls reads the fields inside it. The 20 pixels
                                        // taken from this panel's width indent the nested block.
                                        Reflex rx = new Reflex(r, map, name, xr.ReadSubtree(), Controls[0].Width - 20);
                                        c.Add(rx);
                                        rx.Dock = DockStyle.Top;
                                        rx.BringToFront();
                                    }
                                    break;

                                case "stringid":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset")) + Reflexive.Translation;

                                        ScriptReference sr = new ScriptReference();

                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset;
                                            sr.Read(map, offset, true);
                                        }
                                        else
                                        {
                                            // An empty reference has an empty text but keeps its
                                            // absolute Offset.
                                            sr.Reference = "";
                                            sr.Offset = offset;
                                        }

                                        StringID i = new StringID(sr, map, name);
                                        c.Add(i);
                                        i.Dock = DockStyle.Top;
                                        i.BringToFront();
                                    }
                                    break;

                                case "enum8":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset")) + Reflexive.Translation;

                                        // -1 is the value given when the block has no entries; a
                                        // byte read from the map is widened to int, giving 0 to
                                        // 255.
                                        int o = -1;
                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset;
                                            o = (int)map.br.ReadByte();
                                        }

                                        // Only the names of option children are kept, in document
                                        // order, read from the enum element's own subtree.
                                        List<string> e = new List<string>();
                                        XmlReader reader = xr.ReadSubtree();
                                        while (reader.Read())
                                        {
                                            switch (reader.Name.ToLower())
                                            {
                                                case "option":
                                                    e.Add(xr.GetAttribute("name"));
                                                    break;
                                            }
                                        }

                                        // Enum here is this program's editor control, which hides
                                        // System.Enum inside this namespace.
                                        Enum en = new Enum(typeof(byte), offset, name, e, o);
                                        c.Add(en);
                                        en.Dock = DockStyle.Top;
                                        en.BringToFront();
                                    }
                                    break;

                                case "enum16":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset")) + Reflexive.Translation;

                                        int o = -1;
                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset;
                                            // ReadInt16 is signed, so a stored 0xFFFF arrives as
                                            // -1.
                                            o = (int)map.br.ReadInt16();
                                        }

                                        List<string> e = new List<string>();
                                        XmlReader reader = xr.ReadSubtree();
                                        while (reader.Read())
                                        {
                                            switch (reader.Name.ToLower())
                                            {
                                                case "option":
                                                    e.Add(xr.GetAttribute("name"));
                                                    break;
                                            }
                                        }

                                        Enum en = new Enum(typeof(short), offset, name, e, o);
                                        c.Add(en);
                                        en.Dock = DockStyle.Top;
                                        en.BringToFront();
                                    }
                                    break;

                                case "enum32":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset")) + Reflexive.Translation;

                                        int o = -1;
                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset;
                                            o = (int)map.br.ReadInt32();
                                        }

                                        List<string> e = new List<string>();
                                        XmlReader reader = xr.ReadSubtree();
                                        while (reader.Read())
                                        {
                                            switch (reader.Name.ToLower())
                                            {
                                                case "option":
                                                    e.Add(xr.GetAttribute("name"));
                                                    break;
                                            }
                                        }

                                        Enum en = new Enum(typeof(int), offset, name, e, o);
                                        c.Add(en);
                                        en.Dock = DockStyle.Top;
                                        en.BringToFront();
                                    }
                                    break;

                                case "bitmask8":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset")) + Reflexive.Translation;

                                        // With no entries an 8-bit mask starts at -1, while the
                                        // 16- and 32-bit masks below start at 0.
                                        int o = -1;
                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset;
                                            o = (int)map.br.ReadByte();
                                        }

                                        // l holds option names and v the matching values from each
                                        // option's value attribute, index for index.
                                        List<string> l = new List<string>();
                                        List<int> v = new List<int>();

                                        XmlReader reader = xr.ReadSubtree();
                                        while (reader.Read())
                                        {
                                            switch (reader.Name.ToLower())
                                            {
                                                case "option":
                                                    l.Add(xr.GetAttribute("name"));
                                                    // The value attribute is parsed as decimal, like
                                                    // offsets; a missing one gives 0.
                                                    v.Add(Convert.ToInt32(xr.GetAttribute("value")));
                                                    break;
                                            }
                                        }
                                        Bitmask b = new Bitmask(name, o, l, v, offset, typeof(byte));
                                        c.Add(b);
                                        b.Dock = DockStyle.Top;
                                        b.BringToFront();
                                    }
                                    break;

                                case "bitmask16":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset")) + Reflexive.Translation;

                                        ushort o = 0;
                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset;
                                            o = map.br.ReadUInt16();
                                        }


                                        List<string> l = new List<string>();
                                        List<int> v = new List<int>();

                                        XmlReader reader = xr.ReadSubtree();
                                        while (reader.Read())
                                        {
                                            switch (reader.Name.ToLower())
                                            {
                                                case "option":
                                                    l.Add(xr.GetAttribute("name"));
                                                    v.Add(Convert.ToInt32(xr.GetAttribute("value")));
                                                    break;
                                            }
                                        }
                                        // The 16-bit mask is tagged typeof(short) although its
                                        // value is read as ushort; the change-of-entry and Save
                                        // code also read and write it unsigned.
                                        Bitmask b = new Bitmask(name, o, l, v, offset, typeof(short));
                                        c.Add(b);
                                        b.Dock = DockStyle.Top;
                                        b.BringToFront();
                                    }
                                    break;

                                case "bitmask32":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset")) + Reflexive.Translation;
                                        uint o = 0;
                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset;
                                            o = map.br.ReadUInt32();
                                        }

                                        List<string> l = new List<string>();
                                        List<int> v = new List<int>();

                                        XmlReader reader = xr.ReadSubtree();
                                        while (reader.Read())
                                        {
                                            switch (reader.Name.ToLower())
                                            {
                                                case "option":
                                                    l.Add(xr.GetAttribute("name"));
                                                    v.Add(Convert.ToInt32(xr.GetAttribute("value")));
                                                    break;
                                            }
                                        }
                                        // Tagged typeof(int) but handled as uint when reading and
                                        // writing.
                                        Bitmask b = new Bitmask(name, o, l, v, offset, typeof(int));
                                        c.Add(b);
                                        b.Dock = DockStyle.Top;
                                        b.BringToFront();
                                    }
                                    break;

                                case "string32":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset")) + Reflexive.Translation;
                                        string o = "";
                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset;
                                            // 32 characters are read through the reader's encoding
                                            // and kept as a string, zero characters included.
                                            o = new string(map.br.ReadChars(32));
                                        }
                                        // String is this program's text editor control, not
                                        // System.String; the lower-case string keyword still means
                                        // System.String.
                                        String s = new String(name, offset, o, StringType.String32);
                                        c.Add(s);
                                        s.Dock = DockStyle.Top;
                                        s.BringToFront();
                                    }
                                    break;

                                case "string64":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset")) + Reflexive.Translation;
                                        string o = "";
                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset;
                                            o = new string(map.br.ReadChars(64));
                                        }
                                        String s = new String(name, offset, o, StringType.String64);
                                        c.Add(s);
                                        s.Dock = DockStyle.Top;
                                        s.BringToFront();
                                    }
                                    break;

                                case "unicode64":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset")) + Reflexive.Translation;
                                        string o = "";
                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset;
                                            // A unicode64 field reads 64 characters exactly as
                                            // string64 does; only the StringType passed to the
                                            // editor differs.
                                            o = new string(map.br.ReadChars(64));
                                        }
                                        String s = new String(name, offset, o, StringType.Unicode64);
                                        c.Add(s);
                                        s.Dock = DockStyle.Top;
                                        s.BringToFront();
                                    }
                                    break;

                                case "unicode256":
                                    {
                                        string name = xr.GetAttribute("name");
                                        int offset = Convert.ToInt32(xr.GetAttribute("offset")) + Reflexive.Translation;
                                        string o = "";
                                        if (Reflexive.ChunkCount > 0)
                                        {
                                            map.br.BaseStream.Position = offset;
                                            // 256 characters are read, the size Save pads this
                                            // kind back to.
                                            o = new string(map.br.ReadChars(256));
                                        }

                                        String s = new String(name, offset, o, StringType.Unicode256);
                                        c.Add(s);
                                        s.Dock = DockStyle.Top;
                                        s.BringToFront();
                                    }
                                    break;
                            }
                        }
                        break;
                }
            }

            // WinForms docks controls from the back of the z-order forward. Adding in reverse puts
            // the first field from the XML at the back, so it docks first and ends up at the top,
            // and the fields appear in document order.
            for (int i = c.Count - 1; i > -1; i--)
            {
                panelEx1.Controls.Add(c[i]);
            }

            // ResumeLayout(true) lays the panel out once, with every editor in place.
            panelEx1.ResumeLayout(true);
            panelEx1.Show();
        }

        /// <summary>
        /// Runs when the control first loads, after the constructor has built and filled the
        /// editors. It sets the title and chooses whether the block opens expanded with entry 0
        /// selected.
        /// </summary>
        private void Reflex_Load(object sender, EventArgs e)
        {
            expandablePanel1.TitleText = Description;
            // Any nonzero count lists entry 0 and expands the panel, including the -1 of a block
            // under an empty parent. A count of 0 leaves the list empty, so SelectedIndex stays -1
            // and Save skips the block.
            if (Reflexive.ChunkCount != 0)
            {
                comboBox1.Items.Add("0");
                // The SelectedIndexChanged raised here is ignored because Start is still true, so
                // entry 0, already read by LoadControls, is not read again.
                comboBox1.SelectedIndex = 0;

                Loaded = false;
                Start = false;
                expandablePanel1.Expanded = true;
            }
            else
            {
                expandablePanel1.Expanded = false;
            }
            Controls[0].Width = width;
            comboBox1.Width = width - 6;
        }

        /// <summary>
        /// Shows entry x by rereading every field at its entry-0 position plus x times ChunkSize.
        /// The offsets held by the editors are not changed here, so each change of entry starts
        /// again from entry 0's positions.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (Start)
                return;
            if (!Loaded)
            {
                // Entries 1 to ChunkCount-1 are listed; with 4 entries this adds "1", "2" and "3"
                // after "0".
                for (int i = 1; i < Reflexive.ChunkCount; i++)
                {
                    comboBox1.Items.Add(i.ToString());
                }
            }
            Loaded = true;

            // x is the entry number; with ChunkSize 0x30, entry 2 lies 0x60 bytes past entry 0.
            int x = comboBox1.SelectedIndex;
            int cs = Reflexive.ChunkSize;
            for (int c = 0; c < panelEx1.Controls.Count; c++)
            {
                // Types are compared exactly, so only the seven editor classes tested here are
                // refreshed, and any other control in the panel is left alone.
                if (panelEx1.Controls[c].GetType() == typeof(Value))
                {
                    Value v = (Value)panelEx1.Controls[c];
                    // Value offsets are relative: Translation 0x2000, offset 0x08, ChunkSize 0x40
                    // and entry 3 give 0x2000 + 0x08 + 0xC0 = 0x20C8.
                    map.br.BaseStream.Position = v.Offset + Reflexive.Translation + x * cs;

                    if (v.t == typeof(byte))
                    {
                        v.Object = map.br.ReadByte();
                    }
                    else if (v.t == typeof(short))
                    {
                        v.Object = map.br.ReadInt16();
                    }
                    else if (v.t == typeof(ushort))
                    {
                        v.Object = map.br.ReadUInt16();
                    }
                    else if (v.t == typeof(int))
                    {
                        v.Object = map.br.ReadInt32();
                    }
                    else if (v.t == typeof(uint))
                    {
                        v.Object = map.br.ReadUInt32();
                    }
                    else if (v.t == typeof(float))
                    {
                        v.Object = map.br.ReadSingle();
                    }
                    else if (v.t == typeof(char[]))
                    {
                        // v.Length characters are read, the same count used when saving.
                        v.Object = map.br.ReadChars(v.Length);
                    }
                    v.Update();
                }
                else if (panelEx1.Controls[c].GetType() == typeof(Ident))
                {
                    Ident v = (Ident)panelEx1.Controls[c];
                    // Ident offsets are already absolute, so only the entry step is added.
                    map.br.BaseStream.Position = v.Offset + x * cs;

                    TagReference tr = new TagReference();
                    // The reference is read from the stream position just set, and a new
                    // TagReference replaces the old one in the editor.
                    tr.Read(map, true);
                    v.Tag = tr;
                    v.Update();
                }
                else if (panelEx1.Controls[c].GetType() == typeof(Reflex))
                {
                    Reflex v = (Reflex)panelEx1.Controls[c];
                    // The nested block's header for entry x sits x * cs past its entry-0 header.
                    // v.Offset itself stays at entry 0, so it serves the next change of entry too,
                    // and Update then rereads the nested header and its fields.
                    int newoffset = v.Offset + x * cs;
                    v.Update(newoffset);
                }
                else if (panelEx1.Controls[c].GetType() == typeof(StringID))
                {
                    StringID v = (StringID)panelEx1.Controls[c];
                    ScriptReference sr = new ScriptReference();
                    // This overload takes the position as an argument instead of using the
                    // stream's current one.
                    sr.Read(map, v.Offset + x * cs, true);
                    v.Script = sr;
                    v.Update();
                }
                else if (panelEx1.Controls[c].GetType() == typeof(Enum))
                {
                    Enum v = (Enum)panelEx1.Controls[c];
                    map.br.BaseStream.Position = v.Offset + x * cs;

                    // o stays 0 if the editor's type matches none of the three widths.
                    object o = 0;
                    if (v.t == typeof(byte))
                    {
                        o = map.br.ReadByte();
                    }
                    else if (v.t == typeof(short))
                    {
                        o = map.br.ReadInt16();
                    }
                    else if (v.t == typeof(int))
                    {
                        o = map.br.ReadInt32();
                    }

                    v.Update(o);
                }
                else if (panelEx1.Controls[c].GetType() == typeof(Bitmask))
                {
                    Bitmask v = (Bitmask)panelEx1.Controls[c];
                    map.br.BaseStream.Position = v.Offset + x * cs;

                    object o = 0;
                    if (v.t == typeof(byte))
                    {
                        o = map.br.ReadByte();
                    }
                    else if (v.t == typeof(short))
                    {
                        // A 16-bit mask is read unsigned, so 0xFFFF is 65535 rather than -1.
                        o = map.br.ReadUInt16();
                    }
                    else if (v.t == typeof(int))
                    {
                        o = map.br.ReadUInt32();
                    }

                    v.Update(o);
                }
                else if (panelEx1.Controls[c].GetType() == typeof(String))
                {
                    String v = (String)panelEx1.Controls[c];
                    map.br.BaseStream.Position = v.Offset + x * cs;

                    string s = "";
                    if (v.t == StringType.String32)
                    {
                        s = new string(map.br.ReadChars(32));                        
                    }
                    else if (v.t == StringType.String64 | v.t == StringType.Unicode64)
                    {
                        s = new string(map.br.ReadChars(64));
                    }
                    else if (v.t == StringType.Unicode256)
                    {
                        s = new string(map.br.ReadChars(256));
                    }
                    
                    v.Update(s);
                }
            }
        }

        /// <summary>
        /// Moves the block to a header at Offset, which the parent has already set for its own
        /// entry, and refreshes the editors for entry 0 of the new header. Editors with absolute
        /// offsets are rebased from the old Translation onto the new one, while Value offsets,
        /// being relative, need no change.
        /// </summary>
        public void Update(int Offset)
        {
            // The old Translation has to be taken before Read replaces it, since rebasing needs
            // both the old and the new base.
            int translation = Reflexive.Translation;

            // The header is reread at the given position; a negative Translation from it means the
            // block has no data there.
            Reflexive.Read(map, Offset, true);
            // The entry list starts again from entry 0, the entry read below, as Reflex_Load sets
            // it up; a block without data keeps no selection, so Save writes nothing for it.
            Start = true;
            comboBox1.Items.Clear();
            // Entry 0 is listed only when there are entries and the base is not negative.
            if (Reflexive.ChunkCount > 0 && Reflexive.Translation >= 0) { comboBox1.Items.Add("0"); comboBox1.SelectedIndex = 0; }
            // From here on, selection changes are handled again, and the drop-down adds the other
            // entry numbers for the new count.
            Loaded = Start = false;

            // With a negative base the panel collapses and no editor is touched, so their offsets
            // stay based on the last base used.
            if (Reflexive.Translation < 0)
            {
                expandablePanel1.Expanded = false;
            }
            else
            {
                // A negative old base counts as 0 when rebasing: old -1, a stored offset of 0x10
                // and a new base of 0x2000 give 0x2010.
                if (translation < 0) { translation = 0; }
                for (int i = 0; i < panelEx1.Controls.Count; i++)
                {
                    if (panelEx1.Controls[i].GetType() == typeof(Value))
                    {
                        Value v = (Value)panelEx1.Controls[i];
                        // Value offsets are relative and are used as they are, read at the new
                        // base.
                        map.br.BaseStream.Position = Reflexive.Translation + v.Offset;

                        if (v.t == typeof(byte))
                        {
                            v.Object = map.br.ReadByte();
                        }
                        else if (v.t == typeof(short))
                        {
                            v.Object = map.br.ReadInt16();
                        }
                        else if (v.t == typeof(ushort))
                        {
                            v.Object = map.br.ReadUInt16();
                        }
                        else if (v.t == typeof(int))
                        {
                            v.Object = map.br.ReadInt32();
                        }
                        else if (v.t == typeof(uint))
                        {
                            v.Object = map.br.ReadUInt32();
                        }
                        else if (v.t == typeof(float))
                        {
                            v.Object = map.br.ReadSingle();
                        }
                        else if (v.t == typeof(char[]))
                        {
                            v.Object = map.br.ReadChars(v.Length);
                        }
                        v.Update();
                    }
                    else if (panelEx1.Controls[i].GetType() == typeof(Ident))
                    {
                        Ident v = (Ident)panelEx1.Controls[i];
                        // Absolute offsets are moved from the old Translation to the new one. For
                        // example, old 0x1000, stored 0x1010 and new 0x2000 give 0x2010. The
                        // stored Offset moves with them, so Save and a later Update start from it.
                        map.br.BaseStream.Position = v.Offset = Reflexive.Translation + (v.Offset - translation);
                        TagReference tr = new TagReference();
                        tr.Read(map, true);
                        // The whole reference is replaced, class included, as a change of entry
                        // does; Save writes it at the moved Offset.
                        v.Tag = tr;
                        v.Update();
                    }
                    else if (panelEx1.Controls[i].GetType() == typeof(Reflex))
                    {
                        Reflex v = (Reflex)panelEx1.Controls[i];
                        // The nested block's stored Offset is rebased and then passed to its own
                        // Update, which rebases its fields in turn.
                        v.Update(v.Offset = Reflexive.Translation + (v.Offset - translation));
                    }
                    else if (panelEx1.Controls[i].GetType() == typeof(StringID))
                    {
                        StringID v = (StringID)panelEx1.Controls[i];
                        ScriptReference sr = new ScriptReference();
                        // The rebased offset is both stored in the editor and passed to Read.
                        sr.Read(map, v.Offset = Reflexive.Translation + (v.Offset - translation), true);
                        v.Script = sr;
                        v.Update();
                    }
                    else if (panelEx1.Controls[i].GetType() == typeof(Enum))
                    {
                        Enum v = (Enum)panelEx1.Controls[i];
                        map.br.BaseStream.Position = v.Offset = Reflexive.Translation + (v.Offset - translation);
                        object o = 0;
                        if (v.t == typeof(byte))
                        {
                            o = map.br.ReadByte();
                        }
                        else if (v.t == typeof(short))
                        {
                            o = map.br.ReadInt16();
                        }
                        else if (v.t == typeof(int))
                        {
                            o = map.br.ReadInt32();
                        }
                        v.Update(o);
                    }
                    else if (panelEx1.Controls[i].GetType() == typeof(Bitmask))
                    {
                        Bitmask v = (Bitmask)panelEx1.Controls[i];
                        map.br.BaseStream.Position = v.Offset = Reflexive.Translation + (v.Offset - translation);
                        object o = 0;
                        if (v.t == typeof(byte))
                        {
                            o = map.br.ReadByte();
                        }
                        else if (v.t == typeof(short))
                        {
                            o = map.br.ReadUInt16();
                        }
                        else if (v.t == typeof(int))
                        {
                            o = map.br.ReadUInt32();
                        }
                        v.Update(o);
                    }
                    else if (panelEx1.Controls[i].GetType() == typeof(String))
                    {
                        String v = (String)panelEx1.Controls[i];
                        map.br.BaseStream.Position = v.Offset = Reflexive.Translation + (v.Offset - translation);
                        string s = "";
                        if (v.t == StringType.String32)
                        {
                            s = new string(map.br.ReadChars(32));
                        }
                        else if (v.t == StringType.String64 | v.t == StringType.Unicode64)
                        {
                            s = new string(map.br.ReadChars(64));
                        }
                        else if (v.t == StringType.Unicode256)
                        {
                            s = new string(map.br.ReadChars(256));
                        }
                        v.Update(s);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the fields of the selected entry back to the map, at the same positions the reads
        /// use, and lets each nested block save its own selected entry. Most values are turned into
        /// text and parsed back to the field's type. Text that does not parse or does not fit
        /// throws, and any editors handled before it have already been written.
        /// </summary>
        public void Save()
        {
            if (comboBox1.SelectedIndex == -1) return;
            // x and cs place every write in entry x, exactly as a change of entry places reads.
            int x = comboBox1.SelectedIndex;
            int cs = Reflexive.ChunkSize;
            for (int c = 0; c < panelEx1.Controls.Count; c++)
            {
                if (panelEx1.Controls[c].GetType() == typeof(Value))
                {
                    Value v = (Value)panelEx1.Controls[c];
                    // As when reading: Translation, plus the relative offset, plus x times the
                    // entry size.
                    map.bw.BaseStream.Position = v.Offset + Reflexive.Translation + x * cs;

                    object o = v.Save();

                    if (v.t == typeof(byte))
                    {
                        map.bw.Write(byte.Parse(o.ToString()));
                    }
                    else if (v.t == typeof(short))
                    {
                        map.bw.Write(short.Parse(o.ToString()));
                    }
                    else if (v.t == typeof(ushort))
                    {
                        map.bw.Write(ushort.Parse(o.ToString()));
                    }
                    else if (v.t == typeof(int))
                    {
                        map.bw.Write(int.Parse(o.ToString()));
                    }
                    else if (v.t == typeof(uint))
                    {
                        map.bw.Write(uint.Parse(o.ToString()));
                    }
                    else if (v.t == typeof(float))
                    {
                        map.bw.Write(float.Parse(o.ToString()));
                    }
                    else if (v.t == typeof(char[]))
                    {
                        string s = o.ToString();
                        // Zero characters pad the text to the field's length, so a shortened text
                        // leaves none of the old one behind.
                        map.bw.Write(s.PadRight(v.Length, '\0').ToCharArray());
                    }
                }
                else if (panelEx1.Controls[c].GetType() == typeof(Ident))
                {
                    Ident v = (Ident)panelEx1.Controls[c];
                    TagReference tr = v.Save();
                    // The reference is written at its stored absolute offset moved to entry x.
                    tr.Write(map, tr.Offset + x * cs, true);
                }
                else if (panelEx1.Controls[c].GetType() == typeof(Reflex))
                {
                    Reflex v = (Reflex)panelEx1.Controls[c];
                    // A nested block writes its own selected entry; its header position was
                    // already moved to this entry by the last change of entry or Update.
                    v.Save();
                }
                else if (panelEx1.Controls[c].GetType() == typeof(StringID))
                {
                    StringID v = (StringID)panelEx1.Controls[c];
                    ScriptReference sr = v.Save();
                    sr.Write(map, true);
                }
                else if (panelEx1.Controls[c].GetType() == typeof(Enum))
                {
                    Enum v = (Enum)panelEx1.Controls[c];
                    // Enum offsets are absolute, so only the entry step is added.
                    map.bw.BaseStream.Position = v.Offset + x * cs;
                    object o = v.Save();
                    if (v.t == typeof(byte))
                    {
                        // Text that does not fit a byte is written as 0xFF; for example "-1" and
                        // "300" both overflow byte.Parse and become 0xFF. Only the 8-bit enum has
                        // this fallback.
                        try
                        {
                            map.bw.Write(byte.Parse(o.ToString()));
                        }
                        catch (Exception)
                        {
                            map.bw.Write((byte)0xFF);
                        }
                    }
                    else if (v.t == typeof(short))
                    {
                        // A value out of range for short throws here, since there is no fallback.
                        map.bw.Write(short.Parse(o.ToString()));
                    }
                    else if (v.t == typeof(int))
                    {
                        map.bw.Write(int.Parse(o.ToString()));
                    }
                }
                else if (panelEx1.Controls[c].GetType() == typeof(Bitmask))
                {
                    Bitmask v = (Bitmask)panelEx1.Controls[c];
                    map.bw.BaseStream.Position = v.Offset + x * cs;

                    // The mask comes back as a uint and is narrowed by parsing its decimal text:
                    // 0x1FF becomes "511", which byte.Parse rejects with OverflowException for an
                    // 8-bit mask.
                    uint f = v.Save();
                    object o = f;

                    if (v.t == typeof(byte))
                    {
                        map.bw.Write(byte.Parse(o.ToString()));
                    }
                    else if (v.t == typeof(short))
                    {
                        map.bw.Write(ushort.Parse(o.ToString()));
                    }
                    else if (v.t == typeof(int))
                    {
                        map.bw.Write(uint.Parse(o.ToString()));
                    }
                }
                else if (panelEx1.Controls[c].GetType() == typeof(String))
                {
                    String v = (String)panelEx1.Controls[c];
                    map.bw.BaseStream.Position = v.Offset + x * cs;
                    
                    // The text is written through the writer's encoding, then zero bytes fill out
                    // the rest of the field.
                    map.bw.Write(v.Save().ToCharArray());                    
                    if (v.t == StringType.String32)
                    {
                        // Padding is counted from the length of v.Value: a 10-character String32
                        // gets 22 zero bytes after its text.
                        for (int i = v.Value.Length; i < 32; i++) { map.bw.Write((byte)0x0); }
                    }
                    else if (v.t == StringType.String64 | v.t == StringType.Unicode64)
                    {
                        for (int i = v.Value.Length; i < 64; i++) { map.bw.Write((byte)0x0); }                        
                    }
                    else if (v.t == StringType.Unicode256)
                    {
                        for (int i = v.Value.Length; i < 256; i++) { map.bw.Write((byte)0x0); }                       
                    }
                }
            }
        }

        /// <summary>
        /// Writes the selected entry into the running game: the same bytes Save writes to the
        /// file, nested blocks included, with the map's writer pointed at the game's memory for the
        /// call.
        /// </summary>
        public void Poke(Stream ps)
        {
            RealTimeHalo.Redirect(map, ps, Save);
        }

        /// <summary>
        /// Adds entry numbers 1 to ChunkCount-1 the first time the list is opened; a count of 0 or
        /// -1 adds none.
        /// </summary>
        private void comboBox1_DropDown(object sender, EventArgs e)
        {
            if (!Loaded)
            {
                for (int i = 1; i < Reflexive.ChunkCount; i++)
                {
                    comboBox1.Items.Add(i.ToString());
                }
            }
            // Set either way, so neither this handler nor SelectedIndexChanged fills the list a
            // second time.
            Loaded = true;
        }

        /// <summary>
        /// Disposes the designer container with the control; the base class disposes the child
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Designer-built layout. expandablePanel1 holds panel1, docked at the top with the combo
        /// box, and panelEx1, docked at the bottom and sized to the field editors. It also hooks
        /// Reflex_Load and both combo box events, which the lazy entry list and the Start and
        /// Loaded checks depend on.
        /// </summary>
        private void InitializeComponent()
        {
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.expandablePanel1 = new DevComponents.DotNetBar.ExpandablePanel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panelEx1 = new System.Windows.Forms.Panel();
            this.expandablePanel1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();

            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Location = new System.Drawing.Point(3, 3);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(592, 21);
            this.comboBox1.TabIndex = 1;
            this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            this.comboBox1.DropDown += new System.EventHandler(this.comboBox1_DropDown);

            this.expandablePanel1.AutoSize = true;
            this.expandablePanel1.CanvasColor = System.Drawing.SystemColors.Control;
            this.expandablePanel1.ColorScheme.ItemDesignTimeBorder = System.Drawing.Color.Black; 
            this.expandablePanel1.ColorSchemeStyle = DevComponents.DotNetBar.eDotNetBarStyle.Office2007;
            this.expandablePanel1.Controls.Add(this.panel1);
            this.expandablePanel1.Controls.Add(this.panelEx1);
            this.expandablePanel1.Location = new System.Drawing.Point(14, 3);
            this.expandablePanel1.Name = "expandablePanel1";
            this.expandablePanel1.Size = new System.Drawing.Size(598, 55);
            this.expandablePanel1.Style.Alignment = System.Drawing.StringAlignment.Center;
            this.expandablePanel1.Style.BackColor1.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground;
            this.expandablePanel1.Style.BackColor2.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground2;
            this.expandablePanel1.Style.Border = DevComponents.DotNetBar.eBorderType.SingleLine;
            this.expandablePanel1.Style.BorderColor.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.BarDockedBorder;
            this.expandablePanel1.Style.ForeColor.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.ItemText;
            this.expandablePanel1.Style.GradientAngle = 90;
            this.expandablePanel1.TabIndex = 2;
            this.expandablePanel1.TitleStyle.Alignment = System.Drawing.StringAlignment.Center;
            this.expandablePanel1.TitleStyle.BackColor1.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground;
            this.expandablePanel1.TitleStyle.BackColor2.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground2;
            this.expandablePanel1.TitleStyle.Border = DevComponents.DotNetBar.eBorderType.RaisedInner;
            this.expandablePanel1.TitleStyle.BorderColor.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBorder;
            this.expandablePanel1.TitleStyle.ForeColor.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelText;
            this.expandablePanel1.TitleStyle.GradientAngle = 90;
            this.expandablePanel1.TitleText = "Title Bar"; 
            this.panel1.Controls.Add(this.comboBox1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 26);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(598, 28);
            this.panel1.TabIndex = 3;

            this.panelEx1.AutoScroll = true;
            this.panelEx1.AutoSize = true;
            this.panelEx1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelEx1.Location = new System.Drawing.Point(0, 55);
            this.panelEx1.Name = "panelEx1";
            this.panelEx1.Size = new System.Drawing.Size(598, 0);
            this.panelEx1.TabIndex = 2;

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.Controls.Add(this.expandablePanel1);
            this.Name = "Reflex";
            this.Size = new System.Drawing.Size(615, 61);
            this.Load += new System.EventHandler(this.Reflex_Load);
            this.expandablePanel1.ResumeLayout(false);
            this.expandablePanel1.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
