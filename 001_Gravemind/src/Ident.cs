/*
 * Edits one tag reference through two combo boxes, one for its class and one for a path within
 * that class. Both lists fill on their first drop-down. Picking a class clears the path list so it
 * refills for the new class. Save copies the boxes' text back into the reference and looks up its
 * identifier, and Poke writes the saved reference through a stream.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace HaloMap
{
    public partial class Ident : UserControl
    {
        private Boolean Loaded = false;
        public string Description;
        public TagReference Tag;
        public Map map;
        public int Offset;
        private Boolean Loaded2 = false;
        /// <summary>
        /// Offset is copied from the reference once here, and Save writes it back, so the reference
        /// keeps the field position it had when the control was built.
        /// </summary>
        public Ident(TagReference Tag, Map map, string Description)
        {
            InitializeComponent();
            this.Tag = Tag;
            this.map = map;
            this.Description = Description;
            Offset = Tag.Offset;
        }

        private void Ident_Load(object sender, EventArgs e)
        {
            label1.Text = Description;
            comboBoxEx1.Sorted = true;
            comboBoxEx1.Text = Tag.Class;
            comboBoxEx2.Text = Tag.Tag.Path;

        }

        /// <summary>
        /// Clearing the paths and resetting Loaded2 makes the next path drop-down list only tags of
        /// the newly chosen class, with the Null entry kept among them.
        /// </summary>
        private void comboBoxEx1_SelectedIndexChanged(object sender, EventArgs e)
        {
            comboBoxEx2.Items.Clear();
            Tag.Tag.Class = comboBoxEx1.SelectedItem.ToString();
            Loaded2 = false;
            comboBoxEx2.Items.Add("Null");
            comboBoxEx2.Sorted = true;
        }
        public void Update()
        {
            comboBoxEx1.Text = Tag.Class;
            comboBoxEx2.Text = Tag.Tag.Path;
        }

        /// <summary>
        /// Reads the boxes' Text rather than their selected items, so typed values are saved too.
        /// The identifier is then found from the saved class and path through map.FindIdent.
        /// </summary>
        public TagReference Save()
        {
            Tag.Class = comboBoxEx1.Text;
            Tag.Tag.Path = comboBoxEx2.Text;
            Tag.Tag.Identifier = map.FindIdent(Tag.Class, Tag.Tag.Path);
            Tag.Offset = Offset;
            return Tag;
        }
        /// <summary>
        /// Writes the reference into the running game, the same bytes TagReference.Write puts in
        /// the file, at MetaOffset + Offset, the field's file position: the map's writer points at
        /// the game's memory for the call.
        /// </summary>
        public void Poke(Stream ps, int MetaOffset)
        {
            RealTimeHalo.Redirect(map, ps, delegate { Save().Write(map, MetaOffset + Offset, true); });
        }
        private void comboBoxEx1_DropDown(object sender, EventArgs e)
        {
            if (!Loaded)
            {
                foreach (Tag t in map.Tags)
                {
                    if (!(comboBoxEx1.Items.Contains(t.Class)))
                    {
                        comboBoxEx1.Items.Add(t.Class);
                    }
                }
                // If the reference's class is in the list, selecting it fires
                // SelectedIndexChanged, which resets the path list.
                comboBoxEx1.SelectedItem = Tag.Tag.Class;
                Loaded = true;
            }
        }

        private void comboBoxEx2_DropDown(object sender, EventArgs e)
        {
            if (!Loaded2)
            {
                // With no class chosen nothing is added and Loaded2 stays false, so a later
                // drop-down tries again.
                if (comboBoxEx1.Text != "")
                {
                    Tag.Tag.Class = comboBoxEx1.Text;
                    foreach (Tag t in map.Tags)
                    {
                        if (t.Class == Tag.Tag.Class)
                        {
                            comboBoxEx2.Items.Add(t.Path);
                        }
                    }
                    Loaded2 = true;
                }
            }
        }
    }
}
