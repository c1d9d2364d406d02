using System;
using System.Windows.Forms;

namespace HaloMap
{
    public partial class String : UserControl
    {
        //Fields
        public string Description;
        public int Offset;
        public string Value;
        public StringType t;

        public String(string Description, int Offset, string Value, StringType t)
        {
            InitializeComponent();
            this.Description = Description;
            this.Offset = Offset;
            this.Value = Value;
            this.t = t;
        }

        private void Strings_Load(object sender, EventArgs e)
        {
            this.label1.Text = Description;
            this.textBox1.Text = this.Value;

            // MaxLength only limits what the user types. Text set in code, here or through Update,
            // is not cut. Any other StringType keeps the TextBox default limit.
            switch(t)
            {
            case StringType.String32:
                    {
                        this.textBox1.MaxLength = 32;
                        break;
                    }
                
            case StringType.String64:
                    {
                        this.textBox1.MaxLength = 64;
                        break;
                    }

            case StringType.Unicode64:
                    {
                        this.textBox1.MaxLength = 64;
                        break;
                    }
            case StringType.Unicode256:
                    {
                        this.textBox1.MaxLength = 256;
                        break;
                    }
            }
        }

        /// <summary>
        /// The text is not checked against MaxLength, so a longer value stays until the user edits
        /// it.
        /// </summary>
        public void Update(string Val)
        {
            this.textBox1.Text = Val;
        }

        public string Save()
        {
            this.Value = this.textBox1.Text;
            return this.Value;
        }
    }
}
