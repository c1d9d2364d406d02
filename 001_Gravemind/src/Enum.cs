using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace HaloMap
{
    public partial class Enum : UserControl
    {
        //Fields
        public Type t;
        public List<string> Items;
        public List<int> Values;
        public int Offset;
        public object Index;
        public string Description;

        //Functions
        public Enum(Type t, int Offset, string Description, List<string> Items, object Index)
        {
            InitializeComponent();
            this.t = t;
            this.Offset = Offset;
            this.Description = Description;
            this.Items = Items;
            this.Index = Index;
        }

        /// <summary>
        /// Also keeps the value of each option, in the order of Items.
        /// </summary>
        public Enum(Type t, int Offset, string Description, List<string> Items, List<int> Values, object Index)
            : this(t, Offset, Description, Items, Index)
        {
            this.Values = Values;
        }

        private void Enum_Load(object sender, EventArgs e)
        {
            //Load Strings
            this.label1.Text = Description; 

            foreach (string s in Items)
            {
                this.comboBox1.Items.Add(s);
            }

            // Index may be any object. Its text form must parse as an int: the option's position,
            // or with Values, the option's value. Else nothing is selected.
            Update(this.Index);
        }

        /// <summary>
        /// Follows the same rule as loading: a non-numeric or out-of-range value leaves the
        /// selection unchanged; with Values, a value that no option has clears it.
        /// </summary>
        public void Update(object Value)
        {
            string Val = Value.ToString();
            try
            {
                this.comboBox1.SelectedIndex = Values == null ? Convert.ToInt32(Val) : Values.IndexOf(Convert.ToInt32(Val));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns a boxed int whatever type Index held before: the selected option's position, or
        /// with Values its value. Without Values it returns -1 when nothing is selected; with
        /// Values it keeps the value it held.
        /// </summary>
        public Object Save()
        {
            if (Values == null)
                this.Index = this.comboBox1.SelectedIndex;
            else if (this.comboBox1.SelectedIndex != -1)
                this.Index = Values[this.comboBox1.SelectedIndex];
            return this.Index;
        }

        /// <summary>
        /// Writes the selection into the running game, the same bytes PluginReader.Save writes to
        /// the file. Offset already holds MetaOffset, so it is the field's file position.
        /// </summary>
        public void Poke(Stream ps, int MetaOffset)
        {
            BinaryWriter bw = new BinaryWriter(ps);
            ps.Position = Offset;
            string s = Save().ToString();
            if (t == typeof(byte))
            {
                byte b;
                // As Save: a value that is no byte, such as -1 for no selection, is written as 255.
                bw.Write(byte.TryParse(s, out b) ? b : (byte)255);
            }
            else if (t == typeof(short)) bw.Write(short.Parse(s));
            else if (t == typeof(int)) bw.Write(int.Parse(s));
            bw.Flush();
        }
    }
}
