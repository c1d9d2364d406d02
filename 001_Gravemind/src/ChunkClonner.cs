/*
 * Shows the selected tag's reflexive layout as a tree and lets the user copy a whole reflexive or
 * one chunk to the clipboard, or clone a chunk several times inside the map file. On load,
 * LoadReflexives reads the tag class's XML plugin and, through RecrusivlyLoadReflexives, builds
 * Reflexive objects; AddNodes turns them into tree nodes whose Tag holds the reflexive offset, -1
 * for a chunk leaf and -2 for the root. GetData and the clone handler reload reflexives through
 * PluginReader and locate data from the selected node's Tag and its "Chunk #n" text. A clone
 * inserts the copies after the array's last chunk, then moves later pointers, tag offsets and
 * header sizes by the inserted length.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using HaloMap;
using DevComponents.DotNetBar;
using DevComponents.DotNetBar.Controls;

namespace Gravemind
{
    public class ChunkClonner : Form
    {
        private IContainer components = null;

        private PanelEx panelEx1;
        private ExpandablePanel expandablePanel1;
        private TreeView treeView1;
        private ButtonX btnCloneChunks;
        private Label label1;
        private TextBoxX txtChunkstoCopy;
        private ButtonX btnCopy;
        private ButtonX btnOverWrite;
        private ButtonX btnDeleteChunk;
        private ButtonX btnAddto;
        public Map map;
        /// <summary>
        /// Its Meta is passed by ref to PluginReader.Read once a clone finishes.
        /// </summary>
        public MapForm form;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// txtChunkstoCopy starts at "5", which the clone handler parses as the number of copies to
        /// insert.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelEx1 = new DevComponents.DotNetBar.PanelEx();
            this.treeView1 = new System.Windows.Forms.TreeView();
            this.expandablePanel1 = new DevComponents.DotNetBar.ExpandablePanel();
            this.btnOverWrite = new DevComponents.DotNetBar.ButtonX();
            this.btnDeleteChunk = new DevComponents.DotNetBar.ButtonX();
            this.btnAddto = new DevComponents.DotNetBar.ButtonX();
            this.btnCloneChunks = new DevComponents.DotNetBar.ButtonX();
            this.label1 = new System.Windows.Forms.Label();
            this.txtChunkstoCopy = new DevComponents.DotNetBar.Controls.TextBoxX();
            this.btnCopy = new DevComponents.DotNetBar.ButtonX();
            this.panelEx1.SuspendLayout();
            this.expandablePanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelEx1
            // 
            this.panelEx1.CanvasColor = System.Drawing.SystemColors.Control;
            this.panelEx1.ColorScheme.ItemDesignTimeBorder = System.Drawing.Color.Black;
            this.panelEx1.ColorSchemeStyle = DevComponents.DotNetBar.eDotNetBarStyle.Office2007;
            this.panelEx1.Controls.Add(this.treeView1);
            this.panelEx1.Controls.Add(this.expandablePanel1);
            this.panelEx1.Location = new System.Drawing.Point(-5, -6);
            this.panelEx1.Name = "panelEx1";
            this.panelEx1.Size = new System.Drawing.Size(745, 318);
            this.panelEx1.Style.Alignment = System.Drawing.StringAlignment.Center;
            this.panelEx1.Style.BackColor1.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground;
            this.panelEx1.Style.BackColor2.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground2;
            this.panelEx1.Style.Border = DevComponents.DotNetBar.eBorderType.SingleLine;
            this.panelEx1.Style.BorderColor.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBorder;
            this.panelEx1.Style.ForeColor.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelText;
            this.panelEx1.Style.GradientAngle = 90;
            this.panelEx1.TabIndex = 1;
            // 
            // treeView1
            // 
            this.treeView1.HideSelection = false;
            this.treeView1.Location = new System.Drawing.Point(17, 18);
            this.treeView1.Name = "treeView1";
            this.treeView1.Size = new System.Drawing.Size(465, 265);
            this.treeView1.TabIndex = 2;
            // 
            // expandablePanel1
            // 
            this.expandablePanel1.CanvasColor = System.Drawing.SystemColors.Control;
            this.expandablePanel1.ColorSchemeStyle = DevComponents.DotNetBar.eDotNetBarStyle.Office2007;
            this.expandablePanel1.Controls.Add(this.btnOverWrite);
            this.expandablePanel1.Controls.Add(this.btnDeleteChunk);
            this.expandablePanel1.Controls.Add(this.btnAddto);
            this.expandablePanel1.Controls.Add(this.btnCloneChunks);
            this.expandablePanel1.Controls.Add(this.label1);
            this.expandablePanel1.Controls.Add(this.txtChunkstoCopy);
            this.expandablePanel1.Controls.Add(this.btnCopy);
            this.expandablePanel1.Location = new System.Drawing.Point(488, 18);
            this.expandablePanel1.Name = "expandablePanel1";
            this.expandablePanel1.Size = new System.Drawing.Size(240, 265);
            this.expandablePanel1.Style.Alignment = System.Drawing.StringAlignment.Center;
            this.expandablePanel1.Style.BackColor1.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground;
            this.expandablePanel1.Style.BackColor2.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground2;
            this.expandablePanel1.Style.Border = DevComponents.DotNetBar.eBorderType.SingleLine;
            this.expandablePanel1.Style.BorderColor.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.ItemBorder;
            this.expandablePanel1.Style.ForeColor.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.ItemText;
            this.expandablePanel1.Style.GradientAngle = 90;
            this.expandablePanel1.TabIndex = 1;
            this.expandablePanel1.TitleStyle.Alignment = System.Drawing.StringAlignment.Center;
            this.expandablePanel1.TitleStyle.BackColor1.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground;
            this.expandablePanel1.TitleStyle.BackColor2.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground2;
            this.expandablePanel1.TitleStyle.Border = DevComponents.DotNetBar.eBorderType.RaisedInner;
            this.expandablePanel1.TitleStyle.BorderColor.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBorder;
            this.expandablePanel1.TitleStyle.ForeColor.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelText;
            this.expandablePanel1.TitleStyle.GradientAngle = 90;
            this.expandablePanel1.TitleText = "Chunks";
            // 
            // btnOverWrite
            // 
            this.btnOverWrite.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.btnOverWrite.Location = new System.Drawing.Point(3, 223);
            this.btnOverWrite.Name = "btnOverWrite";
            this.btnOverWrite.Size = new System.Drawing.Size(234, 23);
            this.btnOverWrite.TabIndex = 8;
            this.btnOverWrite.Text = "Overwrite Selected Reflex/Chunk";
            // 
            // btnDeleteChunk
            // 
            this.btnDeleteChunk.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.btnDeleteChunk.Location = new System.Drawing.Point(3, 185);
            this.btnDeleteChunk.Name = "btnDeleteChunk";
            this.btnDeleteChunk.Size = new System.Drawing.Size(234, 23);
            this.btnDeleteChunk.TabIndex = 7;
            this.btnDeleteChunk.Text = "Delete Selected Reflex/Chunk";
            // 
            // btnAddto
            // 
            this.btnAddto.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.btnAddto.Location = new System.Drawing.Point(3, 147);
            this.btnAddto.Name = "btnAddto";
            this.btnAddto.Size = new System.Drawing.Size(234, 23);
            this.btnAddto.TabIndex = 6;
            this.btnAddto.Text = "Add to Selected Reflexive";
            // 
            // btnCloneChunks
            // 
            this.btnCloneChunks.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.btnCloneChunks.Location = new System.Drawing.Point(3, 109);
            this.btnCloneChunks.Name = "btnCloneChunks";
            this.btnCloneChunks.Size = new System.Drawing.Size(234, 23);
            this.btnCloneChunks.TabIndex = 4;
            this.btnCloneChunks.Text = "Clone";
            this.btnCloneChunks.Click += new System.EventHandler(this.btnCloneChunks_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(21, 85);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(97, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Amount of Chunks:";
            // 
            // txtChunkstoCopy
            // 
            this.txtChunkstoCopy.Border.Class = "TextBoxBorder";
            this.txtChunkstoCopy.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtChunkstoCopy.Location = new System.Drawing.Point(124, 83);
            this.txtChunkstoCopy.Name = "txtChunkstoCopy";
            this.txtChunkstoCopy.Size = new System.Drawing.Size(100, 20);
            this.txtChunkstoCopy.TabIndex = 4;
            this.txtChunkstoCopy.Text = "5";
            this.txtChunkstoCopy.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // btnCopy
            // 
            this.btnCopy.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.btnCopy.Location = new System.Drawing.Point(3, 44);
            this.btnCopy.Name = "btnCopy";
            this.btnCopy.Size = new System.Drawing.Size(234, 23);
            this.btnCopy.TabIndex = 3;
            this.btnCopy.Text = "Copy to Clipboard";
            this.btnCopy.Click += new System.EventHandler(this.btnCopy_Click);
            // 
            // ChunkClonner
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(735, 289);
            this.Controls.Add(this.panelEx1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ChunkClonner";
            this.Text = "Chunk Clonner";
            this.Load += new System.EventHandler(this.ChunkClonner_Load);
            this.panelEx1.ResumeLayout(false);
            this.expandablePanel1.ResumeLayout(false);
            this.expandablePanel1.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Load reads map.SelectedTag, so a tag must already be selected on the map when this
        /// window is shown.
        /// </summary>
        public ChunkClonner(MapForm form, Map map)
        {
            this.InitializeComponent();
            this.map = map;
            this.form = form;
        }

        private void ChunkClonner_Load(object sender, EventArgs e)
        {
            // Fills SelectedTag.Reflexives, which the loop below turns into the first level of the
            // tree.
            LoadReflexives(this.map);
            this.treeView1.Nodes.Add(this.map.SelectedTag.Path);
            // The root carries no reflexive offset: selected from the start, Copy and Clone answer
            // it with their error messages.
            this.treeView1.Nodes[0].Tag = -2;
            this.treeView1.SelectedNode = this.treeView1.Nodes[0];
            foreach (Reflexive rf in this.map.SelectedTag.Reflexives)
            {
                this.treeView1.Nodes[0].Nodes.Add(rf.Description);
                AddNodes(rf, this.treeView1.Nodes[0].Nodes[this.treeView1.Nodes[0].Nodes.Count - 1]);
                // The node is found again as the last child, which AddNodes leaves in place
                // because it only adds nodes below it.
                this.treeView1.Nodes[0].Nodes[this.treeView1.Nodes[0].Nodes.Count - 1].Tag = rf.Offset;
            }
            this.treeView1.Nodes[0].Expand();
        }

        /// <summary>
        /// Recurses through loaded child reflexives; only a reflexive with no loaded children gets
        /// ChunkCount placeholder leaves, and those leaves' text is later parsed from index 7, so
        /// "Chunk #12" yields 12.
        /// </summary>
        private void AddNodes(Reflexive r, TreeNode n)
        {
            if (r.Chunks.Count > 0)
            {
                foreach (Reflexive r2 in r.Chunks)
                {
                    n.Nodes.Add(r2.Description);
                    this.AddNodes(r2, n.Nodes[n.Nodes.Count - 1]);
                    n.Nodes[n.Nodes.Count - 1].Tag = r2.Offset;
                }
            }
            else
            {
                for (int i = 0; i < r.ChunkCount; i++)
                {
                    n.Nodes.Add("Chunk #" + i);
                    n.Nodes[n.Nodes.Count - 1].Tag = -1;
                }
            }
        }

        public static void LoadReflexives(Map map)
        {
            // Turns the class name into a file name: '*' becomes '!' and '/', '\\', '<', '>'
            // become '_', so a class "a<b" loads Plugins\a_b.Xml under the startup folder.
            string path = map.SelectedTag.Class.Replace('*', '!');
            path = path.Replace('/', '_');
            path = path.Replace('\\', '_');
            path = path.Replace('<', '_');
            path = path.Replace('>', '_');
            path = Application.StartupPath + @"\Plugins\" + path + ".Xml";
            if (!File.Exists(path))
            {
                // With no plugin the list is left untouched, since Clear runs only in the branch
                // below.
                MessageBox.Show("Can not find plugin!");
            }
            else
            {
                XmlTextReader reader = new XmlTextReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
                // A null resolver keeps the reader from fetching external entities or DTDs.
                reader.XmlResolver = null;
                map.SelectedTag.Reflexives.Clear();
                try
                {
                while (reader.Read())
                {
                    XmlNodeType switch_on = reader.NodeType;
                    if (switch_on == XmlNodeType.Element)
                    {
                        string s = reader.Name.ToLower();
                        if (!(s == "reflexive"))
                        {
                            continue;
                        }
                        Reflexive r = new Reflexive();
                        r.Description = reader.GetAttribute("name");
                        // A missing attribute converts to 0; a non-numeric one throws, and the
                        // finally block still closes the reader.
                        r.Offset = Convert.ToInt32(reader.GetAttribute("offset"));
                        r.ChunkSize = Convert.ToInt32(reader.GetAttribute("size"));
                        r.Read(map);
                        map.SelectedTag.Reflexives.Add(r);
                        // Without chunks, Skip passes over the element's children so nested
                        // reflexive elements are not mistaken for top-level ones.
                        if (r.ChunkCount > 0)
                        {
                            RecrusivlyLoadReflexives(map, r, reader.ReadSubtree());
                        }
                        else
                        {
                            reader.Skip();
                        }
                    }
                }
                }
                finally { reader.Close(); }
            }
        }

        private static void RecrusivlyLoadReflexives(Map map, Reflexive r, XmlReader xr)
        {
            // Moves onto the parent reflexive element, so the loop's first Read steps to its first
            // nested node and no nested element is passed over.
            xr.MoveToContent();
            while (xr.Read())
            {
                if (xr.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                string s = xr.Name.ToLower();
                if (!(s == "reflexive"))
                {
                    continue;
                }
                string name = xr.GetAttribute("name");
                int offset = Convert.ToInt32(xr.GetAttribute("offset"));
                int Size = Convert.ToInt32(xr.GetAttribute("size"));
                // Read once, so that each entry of r gets its own reader of the nested layout.
                string layout = xr.ReadOuterXml();
                for (int i = 0; i < r.ChunkCount; i++)
                {
                    Reflexive r2 = new Reflexive();
                    r2.Description = name + "[" + i + "]";
                    // The parent's data start relative to the tag's meta, plus i whole parent
                    // chunks, plus the nested field offset: with Translation - MetaOffset = 0x200,
                    // parent ChunkSize 16, offset 8 and i = 2, the result is 0x200 + 32 + 8 =
                    // 0x228.
                    r2.Offset = offset + (r.Translation - map.SelectedTag.MetaOffset) + (r.ChunkSize * i);
                    r2.ChunkSize = Size;
                    r2.Read(map, r2.Offset);
                    r.Chunks.Add(r2);
                    RecrusivlyLoadReflexives(map, r2, XmlReader.Create(new StringReader(layout)));
                }
            }
        }

        /// <summary>
        /// A chunk leaf is resolved through its parent's Tag against the top-level reflexives and
        /// read as one chunk at Translation + index × ChunkSize; other nodes are matched by their
        /// own Tag and read as the whole array, e.g. 3 chunks of 24 bytes give 72 bytes.
        /// </summary>
        public ClipboardContainer GetData()
        {
            PluginReader.LoadReflexives(this.map);
            ClipboardContainer cc = new ClipboardContainer();
            if ((int)this.treeView1.SelectedNode.Tag == -1)
            {
                foreach (Reflexive rf in this.map.SelectedTag.Reflexives)
                {
                    if ((int)this.treeView1.SelectedNode.Parent.Tag == rf.Offset)
                    {
                        int t = Convert.ToInt32(this.treeView1.SelectedNode.Text.Substring(7));
                        this.map.br.BaseStream.Position = rf.Translation + (t * rf.ChunkSize);
                        cc.Data = this.map.br.ReadBytes(rf.ChunkSize);
                        cc.IsChunk = true;
                        cc.Name = rf.Description;
                        return cc;
                    }
                }
            }
            foreach (Reflexive rf in this.map.SelectedTag.Reflexives)
            {
                if (rf.Offset == (int)this.treeView1.SelectedNode.Tag)
                {
                    this.map.br.BaseStream.Position = rf.Translation;
                    cc.Data = this.map.br.ReadBytes(rf.ChunkCount * rf.ChunkSize);
                    cc.IsChunk = false;
                    cc.Name = rf.Description;
                    return cc;
                }
            }
            // A node matching nothing, such as the root tagged -2, ends here, and callers test the
            // "ERROR" name.
            MessageBox.Show("Invalid Section!");
            cc.Name = "ERROR";
            return cc;
        }

        private void btnCopy_Click(object sender, EventArgs e)
        {
            // GetData has already shown a message when it returns the error container, so nothing
            // more is reported.
            ClipboardContainer cc = GetData();
            if (cc.Name != "ERROR")
            {
                Clipboard.SetData("HaloData", cc);
                MessageBox.Show("Copied!");
            }
        }

        /// <summary>
        /// Adds one to Index per step from n up to the node whose text equals the tag path; a chunk
        /// leaf under a top-level reflexive adds 2.
        /// </summary>
        public void FindNode(TreeNode n, ref int Index)
        {
            if (n.Text != this.map.SelectedTag.Path)
            {
                Index++;
                this.FindNode(n.Parent, ref Index);
            }
        }

        /// <summary>
        /// For each loaded child, writes that child's RawTranslation plus Shift at MetaOffset +
        /// ChunkSize × chunk + 4 + Shift, then recurses into the child with the same Shift.
        /// </summary>
        public void ShiftReflexive(Reflexive r, int Shift)
        {
            for (int chunk = 0; chunk < r.Chunks.Count; chunk++)
            {
                this.map.bw.BaseStream.Position = this.map.SelectedTag.MetaOffset + (r.ChunkSize * chunk) + 4 + Shift;
                this.map.bw.Write(r.Chunks[chunk].RawTranslation + Shift);
                this.ShiftReflexive(r.Chunks[chunk], Shift);
            }
        }

        private void btnCloneChunks_Click(object sender, EventArgs e)
        {
            PluginReader.LoadReflexives(this.map);
            // Only chunk leaves can be cloned, and the chunk is found only when its parent node is
            // a top-level reflexive.
            if ((int)this.treeView1.SelectedNode.Tag == -1)
            {
                foreach (Reflexive rf in this.map.SelectedTag.Reflexives)
                {
                    if ((int)this.treeView1.SelectedNode.Parent.Tag == rf.Offset)
                    {
                        int Chunk = Convert.ToInt32(this.treeView1.SelectedNode.Text.Substring(7));
                        // Non-numeric text in the amount box throws here, before anything is
                        // written.
                        int TimesToCopy = Convert.ToInt32(this.txtChunkstoCopy.Text);

                        // The count field sits at the reflexive's offset inside the tag's meta,
                        // with the data pointer 4 bytes after it.
                        this.map.bw.BaseStream.Position = this.map.SelectedTag.MetaOffset + rf.Offset;
                        this.map.bw.Write(rf.ChunkCount + TimesToCopy);

                        this.map.br.BaseStream.Position = rf.Translation + (Chunk * rf.ChunkSize);
                        byte[] ToClone = this.map.br.ReadBytes(rf.ChunkSize);
                        // Everything from the end of the last chunk to the end of the file is
                        // buffered and written back after the copies, so the file grows by Shift;
                        // with ChunkSize 16 and 5 copies the tail starts 80 bytes later.
                        this.map.br.BaseStream.Position = rf.Translation + (rf.ChunkCount * rf.ChunkSize);
                        byte[] nData = this.map.br.ReadBytes((int)(this.map.br.BaseStream.Length - this.map.br.BaseStream.Position));
                        this.map.bw.BaseStream.Position = rf.Translation + (rf.ChunkCount * rf.ChunkSize);

                        //Copy the new chunks
                        for (int J = 0; J < TimesToCopy; J++)
                            this.map.bw.Write(ToClone);

                        this.map.bw.Write(nData);
                        int Shift = ToClone.Length * TimesToCopy;

                        int End = rf.Translation + (rf.ChunkCount * rf.ChunkSize);
                        //Fix offsets: every block from End on moved by Shift, and so did the
                        //pointers that lie there
                        foreach (Reflexive r in this.map.SelectedTag.Reflexives)
                        {
                            // The cloned reflexive itself is skipped, because its data begins
                            // before End and did not move.
                            if (r.Translation < End)
                                continue;
                            int At = this.map.SelectedTag.MetaOffset + r.Offset + 4;
                            this.map.bw.BaseStream.Position = At < End ? At : At + Shift;
                            this.map.bw.Write(r.RawTranslation + Shift);
                        }

                        // Tags after this index hold meta that the inserted bytes pushed forward.
                        int Stop = this.map.FindIndex(this.map.SelectedTag.Identifier);

                        // Each later tag is made SelectedTag so its reflexives can be parsed and
                        // shifted; the cloned tag is selected and shown again afterwards.
                        for (int i = Stop + 1; i < this.map.Tags.Count; i++)
                        {
                            this.map.SelectedTag = this.map.Tags[i];
                            // ParseReflexives receives Shift before each of that tag's pointers is
                            // rewritten with Shift added.
                            PluginReader.ParseReflexives(this.map, Shift);

                            for (int j = 0; j < this.map.SelectedTag.Reflexives.Count; j++)
                            {
                                this.map.bw.BaseStream.Position = this.map.SelectedTag.MetaOffset + this.map.SelectedTag.Reflexives[j].Offset + 4;
                                this.map.bw.Write(this.map.SelectedTag.Reflexives[j].RawTranslation + Shift);
                            }
                        }
                        // The map, its meta and the cloned tag grew by Shift. The index lies
                        // before the meta, so its entries did not move.
                        this.map.bw.BaseStream.Position = 8;
                        // Each compound assignment updates the in-memory header and writes the new
                        // value in the same step, so later code sees the grown sizes.
                        this.map.bw.Write(this.map.Header.MapSize += Shift);
                        this.map.bw.BaseStream.Position = 24;
                        this.map.bw.Write(this.map.Header.MetaTableSize += Shift);
                        this.map.bw.Write(this.map.Header.NonRawSize += Shift);
                        // The cloned tag's meta size is stored 12 bytes into its index entry.
                        this.map.bw.BaseStream.Position = this.map.Tags[Stop].IndexOffset + 12;
                        this.map.bw.Write(this.map.Tags[Stop].MetaSize += Shift);

                        // Walks the index from where the MetaSize write left the stream, skipping
                        // 8 bytes before and 4 after each raw offset, so it relies on the entries
                        // following Stop's in order.
                        for (int i = Stop + 1; i < this.map.Index.TagCount; i++)
                        {
                            this.map.bw.BaseStream.Position += 8;
                            this.map.bw.Write(this.map.Tags[i].RawMetaOffset += Shift);
                            // The in-memory MetaOffset is rebuilt from the new raw value minus
                            // SecondaryMagic, so later reads land on the moved meta.
                            this.map.Tags[i].MetaOffset = this.map.Tags[i].RawMetaOffset - this.map.Index.SecondaryMagic;
                            this.map.bw.BaseStream.Position += 4;
                        }
                        this.map.SelectedTag = this.map.Tags[Stop];
                        PluginReader.Read(this.map, ref this.form.Meta);
                        MessageBox.Show("Done!");
                    }
                }
            }
            else
            {
                // Root and reflexive nodes end here, since only a single chunk can be cloned.
                MessageBox.Show("Clone chunks not reflexives!");
            }
        }
    }
}
