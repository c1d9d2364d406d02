using System;
using System.IO;
using System.Windows.Forms;

namespace HaloMap
{
    /// <summary>
    /// Editor for one plain field: a number, or text of a fixed character count (t is
    /// typeof(char[]); the value may come as a string or a char[]). The value is shown as text and
    /// Save hands back the edited text for the caller to parse by t.
    /// </summary>
    public partial class Value : UserControl
    {
        //Fields
        public string Description;
        public object Object;
        public Type t;
        public int Offset;
        /// <summary>Character count of a text field; the reader reads this many again.</summary>
        public int Length;

        public Value(string Description, object Object, Type t, int Offset)
        {
            InitializeComponent();
            this.Description = Description;
            this.Object = Object;
            this.t = t;
            this.Offset = Offset;
            label1.Text = Description;
            Update();
            // Counted on the value, since a text box drops everything from a zero character on.
            if (Object is char[]) Length = ((char[])Object).Length;
            else if (Object is string) Length = ((string)Object).Length;
        }

        /// <summary>
        /// Shows Object, after a caller has set it to the value read for another entry.
        /// </summary>
        public new void Update()
        {
            textBox1.Text = (Object is char[]) ? new string((char[])Object) : Object.ToString();
        }

        public object Save()
        {
            return textBox1.Text;
        }

        /// <summary>
        /// Writes the edited value into the running game, the same bytes PluginReader.Save writes
        /// to the file. Offset already holds MetaOffset (PluginReader.Read added it), so it is the
        /// field's file position and ps places it at the field's meta address.
        /// </summary>
        public void Poke(Stream ps, int MetaOffset)
        {
            BinaryWriter bw = new BinaryWriter(ps);
            ps.Position = Offset;
            string s = Save().ToString();
            if (t == typeof(byte)) bw.Write(byte.Parse(s));
            else if (t == typeof(short)) bw.Write(short.Parse(s));
            else if (t == typeof(ushort)) bw.Write(ushort.Parse(s));
            else if (t == typeof(int)) bw.Write(int.Parse(s));
            else if (t == typeof(uint)) bw.Write(uint.Parse(s));
            else if (t == typeof(float)) bw.Write(float.Parse(s));
            else if (t == typeof(long)) bw.Write(long.Parse(s));
            else if (t == typeof(char[])) bw.Write(s.ToCharArray());
            bw.Flush();
        }
    }
}
