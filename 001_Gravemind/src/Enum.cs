using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace HaloMap
{
    public partial class Enum : UserControl
    {
        //Fields
        public Type t;
        public List<string> Items;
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

        private void Enum_Load(object sender, EventArgs e)
        {
            //Load Strings
            this.label1.Text = Description; 

            foreach (string s in Items)
            {
                this.comboBox1.Items.Add(s);
            }

            // Index may be any object. Its text form must parse as an int within the item range,
            // or the failure is swallowed and nothing is selected.
            string Indexme = this.Index.ToString();
            try
            {
                this.comboBox1.SelectedIndex = Convert.ToInt32(Indexme);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Follows the same rule as loading: a non-numeric or out-of-range value leaves the
        /// selection unchanged.
        /// </summary>
        public void Update(object Value)
        {
            string Val = Value.ToString();
            try
            {
                this.comboBox1.SelectedIndex = Convert.ToInt32(Val);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns a boxed int whatever type Index held before. It returns -1 when nothing is
        /// selected.
        /// </summary>
        public Object Save()
        {
            this.Index = this.comboBox1.SelectedIndex;
            return this.Index;
        }
    }
}
