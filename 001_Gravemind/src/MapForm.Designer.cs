namespace Gravemind
{
    partial class MapForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.reloadToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.closeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.metaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pokeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.chunkClonnerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tagsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.extractMetaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.injectMetaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.recrusiveExtractToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.buildTagsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mapToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.decompileMapToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.decompileBSPToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.resignToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.zeroTablesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.rawRangesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.bitmapToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.previewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.extractDDSToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.injectDDSToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.internalizeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.rawToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.extractRawToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.soundChunksToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.bspToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exportBSPToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.extractOBJToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.bspViewerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.collisionViewerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.treeView1 = new System.Windows.Forms.TreeView();
            this.Meta = new System.Windows.Forms.Panel();
            this.menuStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.metaToolStripMenuItem,
            this.tagsToolStripMenuItem,
            this.mapToolStripMenuItem,
            this.bitmapToolStripMenuItem,
            this.rawToolStripMenuItem,
            this.bspToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(884, 24);
            this.menuStrip1.TabIndex = 0;
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.reloadToolStripMenuItem,
            this.closeToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Text = "File";
            // 
            // reloadToolStripMenuItem
            // 
            this.reloadToolStripMenuItem.Name = "reloadToolStripMenuItem";
            this.reloadToolStripMenuItem.Text = "Reload";
            this.reloadToolStripMenuItem.Click += new System.EventHandler(this.reloadToolStripMenuItem_Click);
            // 
            // closeToolStripMenuItem
            // 
            this.closeToolStripMenuItem.Name = "closeToolStripMenuItem";
            this.closeToolStripMenuItem.Text = "Close";
            this.closeToolStripMenuItem.Click += new System.EventHandler(this.closeToolStripMenuItem_Click);
            // 
            // metaToolStripMenuItem
            // 
            this.metaToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.saveToolStripMenuItem,
            this.pokeToolStripMenuItem,
            this.chunkClonnerToolStripMenuItem});
            this.metaToolStripMenuItem.Name = "metaToolStripMenuItem";
            this.metaToolStripMenuItem.Text = "Meta";
            // 
            // saveToolStripMenuItem
            // 
            this.saveToolStripMenuItem.Name = "saveToolStripMenuItem";
            this.saveToolStripMenuItem.Text = "Save";
            this.saveToolStripMenuItem.Click += new System.EventHandler(this.saveToolStripMenuItem_Click);
            // 
            // pokeToolStripMenuItem
            // 
            this.pokeToolStripMenuItem.Name = "pokeToolStripMenuItem";
            this.pokeToolStripMenuItem.Text = "Poke";
            this.pokeToolStripMenuItem.Click += new System.EventHandler(this.pokeToolStripMenuItem_Click);
            // 
            // chunkClonnerToolStripMenuItem
            // 
            this.chunkClonnerToolStripMenuItem.Name = "chunkClonnerToolStripMenuItem";
            this.chunkClonnerToolStripMenuItem.Text = "Chunk Cloner";
            this.chunkClonnerToolStripMenuItem.Click += new System.EventHandler(this.chunkClonnerToolStripMenuItem_Click);
            // 
            // tagsToolStripMenuItem
            // 
            this.tagsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.extractMetaToolStripMenuItem,
            this.injectMetaToolStripMenuItem,
            this.recrusiveExtractToolStripMenuItem,
            this.buildTagsToolStripMenuItem});
            this.tagsToolStripMenuItem.Name = "tagsToolStripMenuItem";
            this.tagsToolStripMenuItem.Text = "Tags";
            // 
            // extractMetaToolStripMenuItem
            // 
            this.extractMetaToolStripMenuItem.Name = "extractMetaToolStripMenuItem";
            this.extractMetaToolStripMenuItem.Text = "Extract Meta";
            this.extractMetaToolStripMenuItem.Click += new System.EventHandler(this.extractMetaToolStripMenuItem_Click);
            // 
            // injectMetaToolStripMenuItem
            // 
            this.injectMetaToolStripMenuItem.Name = "injectMetaToolStripMenuItem";
            this.injectMetaToolStripMenuItem.Text = "Inject Meta";
            this.injectMetaToolStripMenuItem.Click += new System.EventHandler(this.injectMetaToolStripMenuItem_Click);
            // 
            // recrusiveExtractToolStripMenuItem
            // 
            this.recrusiveExtractToolStripMenuItem.Name = "recrusiveExtractToolStripMenuItem";
            this.recrusiveExtractToolStripMenuItem.Text = "Recursive Extract";
            this.recrusiveExtractToolStripMenuItem.Click += new System.EventHandler(this.recrusiveExtractToolStripMenuItem_Click);
            // 
            // buildTagsToolStripMenuItem
            // 
            this.buildTagsToolStripMenuItem.Name = "buildTagsToolStripMenuItem";
            this.buildTagsToolStripMenuItem.Text = "Build Tags";
            this.buildTagsToolStripMenuItem.Click += new System.EventHandler(this.buildTagsToolStripMenuItem_Click);
            // 
            // mapToolStripMenuItem
            // 
            this.mapToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.decompileMapToolStripMenuItem,
            this.decompileBSPToolStripMenuItem,
            this.resignToolStripMenuItem,
            this.zeroTablesToolStripMenuItem,
            this.rawRangesToolStripMenuItem});
            this.mapToolStripMenuItem.Name = "mapToolStripMenuItem";
            this.mapToolStripMenuItem.Text = "Map";
            // 
            // decompileMapToolStripMenuItem
            // 
            this.decompileMapToolStripMenuItem.Name = "decompileMapToolStripMenuItem";
            this.decompileMapToolStripMenuItem.Text = "Decompile Map";
            this.decompileMapToolStripMenuItem.Click += new System.EventHandler(this.decompileMapToolStripMenuItem_Click);
            // 
            // decompileBSPToolStripMenuItem
            // 
            this.decompileBSPToolStripMenuItem.Name = "decompileBSPToolStripMenuItem";
            this.decompileBSPToolStripMenuItem.Text = "Decompile BSP";
            this.decompileBSPToolStripMenuItem.Click += new System.EventHandler(this.decompileBSPToolStripMenuItem_Click);
            // 
            // resignToolStripMenuItem
            // 
            this.resignToolStripMenuItem.Name = "resignToolStripMenuItem";
            this.resignToolStripMenuItem.Text = "Resign";
            this.resignToolStripMenuItem.Click += new System.EventHandler(this.resignToolStripMenuItem_Click);
            // 
            // zeroTablesToolStripMenuItem
            // 
            this.zeroTablesToolStripMenuItem.Name = "zeroTablesToolStripMenuItem";
            this.zeroTablesToolStripMenuItem.Text = "Zero Tables";
            this.zeroTablesToolStripMenuItem.Click += new System.EventHandler(this.zeroTablesToolStripMenuItem_Click);
            // 
            // rawRangesToolStripMenuItem
            // 
            this.rawRangesToolStripMenuItem.Name = "rawRangesToolStripMenuItem";
            this.rawRangesToolStripMenuItem.Text = "Raw Ranges";
            this.rawRangesToolStripMenuItem.Click += new System.EventHandler(this.rawRangesToolStripMenuItem_Click);
            // 
            // bitmapToolStripMenuItem
            // 
            this.bitmapToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.previewToolStripMenuItem,
            this.extractDDSToolStripMenuItem,
            this.injectDDSToolStripMenuItem,
            this.internalizeToolStripMenuItem});
            this.bitmapToolStripMenuItem.Name = "bitmapToolStripMenuItem";
            this.bitmapToolStripMenuItem.Text = "Bitmap";
            // 
            // previewToolStripMenuItem
            // 
            this.previewToolStripMenuItem.Name = "previewToolStripMenuItem";
            this.previewToolStripMenuItem.Text = "Preview";
            this.previewToolStripMenuItem.Click += new System.EventHandler(this.previewToolStripMenuItem_Click);
            // 
            // extractDDSToolStripMenuItem
            // 
            this.extractDDSToolStripMenuItem.Name = "extractDDSToolStripMenuItem";
            this.extractDDSToolStripMenuItem.Text = "Extract DDS";
            this.extractDDSToolStripMenuItem.Click += new System.EventHandler(this.extractDDSToolStripMenuItem_Click);
            // 
            // injectDDSToolStripMenuItem
            // 
            this.injectDDSToolStripMenuItem.Name = "injectDDSToolStripMenuItem";
            this.injectDDSToolStripMenuItem.Text = "Inject DDS";
            this.injectDDSToolStripMenuItem.Click += new System.EventHandler(this.injectDDSToolStripMenuItem_Click);
            // 
            // internalizeToolStripMenuItem
            // 
            this.internalizeToolStripMenuItem.Name = "internalizeToolStripMenuItem";
            this.internalizeToolStripMenuItem.Text = "Internalize";
            this.internalizeToolStripMenuItem.Click += new System.EventHandler(this.internalizeToolStripMenuItem_Click);
            // 
            // rawToolStripMenuItem
            // 
            this.rawToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.extractRawToolStripMenuItem,
            this.soundChunksToolStripMenuItem});
            this.rawToolStripMenuItem.Name = "rawToolStripMenuItem";
            this.rawToolStripMenuItem.Text = "Raw";
            // 
            // extractRawToolStripMenuItem
            // 
            this.extractRawToolStripMenuItem.Name = "extractRawToolStripMenuItem";
            this.extractRawToolStripMenuItem.Text = "Extract Raw";
            this.extractRawToolStripMenuItem.Click += new System.EventHandler(this.extractRawToolStripMenuItem_Click);
            // 
            // soundChunksToolStripMenuItem
            // 
            this.soundChunksToolStripMenuItem.Name = "soundChunksToolStripMenuItem";
            this.soundChunksToolStripMenuItem.Text = "Sound Chunks";
            this.soundChunksToolStripMenuItem.Click += new System.EventHandler(this.soundChunksToolStripMenuItem_Click);
            // 
            // bspToolStripMenuItem
            // 
            this.bspToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exportBSPToolStripMenuItem,
            this.extractOBJToolStripMenuItem,
            this.bspViewerToolStripMenuItem,
            this.collisionViewerToolStripMenuItem});
            this.bspToolStripMenuItem.Name = "bspToolStripMenuItem";
            this.bspToolStripMenuItem.Text = "BSP";
            // 
            // exportBSPToolStripMenuItem
            // 
            this.exportBSPToolStripMenuItem.Name = "exportBSPToolStripMenuItem";
            this.exportBSPToolStripMenuItem.Text = "Export BSP";
            this.exportBSPToolStripMenuItem.Click += new System.EventHandler(this.exportBSPToolStripMenuItem_Click);
            // 
            // extractOBJToolStripMenuItem
            // 
            this.extractOBJToolStripMenuItem.Name = "extractOBJToolStripMenuItem";
            this.extractOBJToolStripMenuItem.Text = "Extract";
            this.extractOBJToolStripMenuItem.Click += new System.EventHandler(this.extractOBJToolStripMenuItem_Click);
            // 
            // bspViewerToolStripMenuItem
            // 
            this.bspViewerToolStripMenuItem.Name = "bspViewerToolStripMenuItem";
            this.bspViewerToolStripMenuItem.Text = "BSP Viewer";
            this.bspViewerToolStripMenuItem.Click += new System.EventHandler(this.bspViewerToolStripMenuItem_Click);
            // 
            // collisionViewerToolStripMenuItem
            // 
            this.collisionViewerToolStripMenuItem.Name = "collisionViewerToolStripMenuItem";
            this.collisionViewerToolStripMenuItem.Text = "Collision Viewer";
            this.collisionViewerToolStripMenuItem.Click += new System.EventHandler(this.collisionViewerToolStripMenuItem_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 540);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(884, 22);
            this.statusStrip1.TabIndex = 1;
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(0, 17);
            // 
            // treeView1
            // 
            this.treeView1.Dock = System.Windows.Forms.DockStyle.Left;
            this.treeView1.Location = new System.Drawing.Point(0, 24);
            this.treeView1.Name = "treeView1";
            this.treeView1.Size = new System.Drawing.Size(280, 516);
            this.treeView1.TabIndex = 2;
            this.treeView1.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView1_AfterSelect);
            // 
            // Meta
            // 
            this.Meta.AutoScroll = true;
            this.Meta.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Meta.Location = new System.Drawing.Point(280, 24);
            this.Meta.Name = "Meta";
            this.Meta.Size = new System.Drawing.Size(604, 516);
            this.Meta.TabIndex = 3;
            // 
            // MapForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(884, 562);
            this.Controls.Add(this.Meta);
            this.Controls.Add(this.treeView1);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "MapForm";
            this.Text = "Gravemind";
            this.Load += new System.EventHandler(this.MapForm_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MapForm_FormClosed);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem reloadToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem closeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem metaToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pokeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem chunkClonnerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem tagsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem extractMetaToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem injectMetaToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem recrusiveExtractToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem buildTagsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem mapToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem decompileMapToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem decompileBSPToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem resignToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem zeroTablesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem rawRangesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem bitmapToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem previewToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem extractDDSToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem injectDDSToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem internalizeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem rawToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem extractRawToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem soundChunksToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem bspToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exportBSPToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem extractOBJToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem bspViewerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem collisionViewerToolStripMenuItem;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.TreeView treeView1;
    }
}
