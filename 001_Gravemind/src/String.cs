/*
 * Provides a labelled text box that edits one string field of a tag. The constructor stores the
 * description, field offset, text and string type. Loading fills the label and box and sets the
 * typing limit from the type. Save copies the box's text back into Value. Poke calls Save, then
 * writes that text at the field's offset in a fixed-size layout chosen by the type.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace HaloMap
{
    public partial class String : UserControl
    {
        //Fields
        public string Description;
        public int Offset;
        public string Value;
        /// <summary>
        /// Picks both the typing limit and the byte layout Poke writes.
        /// </summary>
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

            // Any other string type keeps the text box's default length limit.
            switch(t)
            {
            case StringType.String32:
                    {
                        // MaxLength limits only what the user types; text set from code, as by
                        // Update, is not cut short.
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
        /// Changes only the box; Value is updated by the next Save.
        /// </summary>
        public void Update(string Val)
        {
            this.textBox1.Text = Val;
        }

        public string Save()
        {
            // Value always follows the box after this, so Poke writes what is shown.
            this.Value = this.textBox1.Text;
            return this.Value;
        }

        /// <summary>
        /// Writes the text into the running game, the same bytes PluginReader.Save writes to the
        /// file: string32/64 as characters padded with zero bytes, unicode64/256 as 32/128 slots of
        /// a character and a zero byte. Offset already holds MetaOffset, so it is the field's file
        /// position.
        /// </summary>
        public void Poke(Stream ps, int MetaOffset)
        {
            BinaryWriter bw = new BinaryWriter(ps);
            ps.Position = Offset;
            // Save is called first so the written text is the box's current text.
            Save();
            if (t == StringType.String32 || t == StringType.String64)
            {
                bw.Write(Value.ToCharArray());
                // For example, "abc" as string32 writes 3 chars followed by 29 zero bytes: 32
                // bytes for plain ASCII text.
                for (int s = Value.Length; s < (t == StringType.String32 ? 32 : 64); ++s)
                    bw.Write((byte)0);
            }
            else if (t == StringType.Unicode64 || t == StringType.Unicode256)
                for (int s = 0; s < (t == StringType.Unicode64 ? 32 : 128); ++s)
                {
                    // Each slot is the char followed by a zero byte: two bytes for a plain ASCII
                    // char, so unicode64 fills 64 bytes.
                    if (s < Value.Length) bw.Write(Value[s]); else bw.Write((byte)0);
                    bw.Write((byte)0);
                }
            bw.Flush();
        }
    }
}
