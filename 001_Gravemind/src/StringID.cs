using System;
using System.IO;
using System.Windows.Forms;

namespace HaloMap
{
    /// <summary>
    /// Editor for a string id field: shows the string, offers the map's strings to choose from, and
    /// Save turns the text back into the string's index.
    /// </summary>
    public partial class StringID : UserControl
    {
        //Fields
        public string Description;
        public ScriptReference Script;
        public Map map;
        public int Offset;
        private bool Loaded = false;

        public StringID(ScriptReference Script, Map map, string Description)
        {
            InitializeComponent();
            this.Script = Script;
            this.map = map;
            this.Description = Description;
            Offset = Script.Offset;
            label1.Text = Description;
            Update();
        }

        /// <summary>
        /// Shows Script, after a caller has set it to the string id read for another entry.
        /// </summary>
        public new void Update()
        {
            comboBox1.Text = Script.Reference;
        }

        /// <summary>
        /// Script.Offset is kept as it is, so a reference read for another entry saves there.
        /// </summary>
        public ScriptReference Save()
        {
            Script.Reference = comboBox1.Text;
            Script.Index = map.FindScript(Script.Reference);
            Script.Length = (byte)Script.Reference.Length;
            return Script;
        }

        /// <summary>
        /// Writes the string id into the running game, the 4 bytes ScriptReference.Write puts in
        /// the file (short index, 0, length), at MetaOffset + its Offset, the field's file position, as Write does.
        /// </summary>
        public void Poke(Stream ps, int MetaOffset)
        {
            ScriptReference sr = Save();
            BinaryWriter bw = new BinaryWriter(ps);
            ps.Position = MetaOffset + sr.Offset;
            bw.Write((short)sr.Index);
            bw.Write((byte)0);
            bw.Write(sr.Length);
            bw.Flush();
        }

        private void comboBox1_DropDown(object sender, EventArgs e)
        {
            // The map's strings are listed once, on first opening.
            if (!Loaded)
            {
                foreach (ScriptReference s in map.ScriptReferences)
                    comboBox1.Items.Add(s.Reference);
                Loaded = true;
            }
        }
    }
}
