/*
 * Opens the map at the given path when the window loads, so the map can report into the status
 * label and fill the tree that InitializeComponent has already built. Choosing a node at path
 * depth makes that tag the map's selected tag and has PluginReader lay out its fields in the Meta
 * panel. Most menu handlers then act on the map or on that selected tag, so a tag must be picked
 * before the tag, meta, bitmap, raw or BSP actions make sense. The dialog helpers return null when
 * the user cancels, and each handler that uses them stops there.
 */
using System;
using System.IO;
using System.Windows.Forms;
using HaloMap;

namespace Gravemind
{
    public partial class MapForm : Form
    {
        /// <summary>
        /// Shared by every handler; it stays null until MapForm_Load runs.
        /// </summary>
        public Map map;
        /// <summary>
        /// Passed by ref to PluginReader, so a call may put a different panel in this field.
        /// </summary>
        public Panel Meta;
        /// <summary>
        /// Kept from the constructor until Load, because the map is built only once the window
        /// exists.
        /// </summary>
        private string path;

        public MapForm(string path)
        {
            InitializeComponent();
            this.path = path;
        }

        private void MapForm_Load(object sender, EventArgs e)
        {
            map = new Map(path);
            // Gives the map the window's label and tree; treeView1_AfterSelect relies on the node
            // levels this tree ends up with.
            map.Intialize(toolStripStatusLabel1, treeView1);
        }

        /// <summary>
        /// Writes what the jobs left in the map stream's buffer to the file, unless Close has
        /// already released it.
        /// </summary>
        private void MapForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (map.fs.CanWrite) map.fs.Flush();
        }

        /// <summary>
        /// A path node sits under its class node, which sits under the map node.
        /// </summary>
        private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Clicks on the map or class nodes (levels 0 and 1) return here and leave the
            // previously selected tag in place.
            if (e.Node.Level != 2) return;
            // The class comes from the parent node's text and the path from the clicked node's
            // text.
            map.SelectedTag = map.FindTag(e.Node.Parent.Text, e.Node.Text);
            PluginReader.Read(map, ref Meta);
        }

        #region Dialogs
        /// <summary>
        /// Null on cancel; every caller checks for it before acting.
        /// </summary>
        private string SaveFile(string Filter)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = Filter;
            return sfd.ShowDialog() == DialogResult.OK ? sfd.FileName : null;
        }

        private string OpenFile(string Filter)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = Filter;
            return ofd.ShowDialog() == DialogResult.OK ? ofd.FileName : null;
        }

        private string Folder()
        {
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            return fbd.ShowDialog() == DialogResult.OK ? fbd.SelectedPath : null;
        }
        #endregion

        #region File
        private void reloadToolStripMenuItem_Click(object sender, EventArgs e)
        {
            map.ReLoad();
        }

        /// <summary>
        /// Dispose takes the window's status label with the map, so the window goes too.
        /// </summary>
        private void closeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The map is disposed before Close, so by the time MapForm_FormClosed runs its stream
            // may no longer be writable.
            map.Dispose();
            Close();
        }
        #endregion

        #region Meta
        private void saveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            PluginReader.Save(map, ref Meta);
        }

        private void pokeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            PluginReader.Poke(map, ref Meta);
        }

        private void chunkClonnerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            new ChunkClonner(this, map).Show();
        }
        #endregion

        #region Tags
        private void extractMetaToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string file = SaveFile("Meta (*.meta)|*.meta");
            // Acts on the tag last chosen in the tree, not on anything picked in the dialog.
            if (file != null) map.TagHandler.ExtractMeta(map, map.SelectedTag, file);
        }

        private void injectMetaToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string file = OpenFile("Meta Xml (*.*)|*.*");
            if (file != null) map.TagHandler.InjectMeta(map, map.SelectedTag, file);
        }

        private void recrusiveExtractToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string folder = Folder();
            // Walks from the selected tag and writes into the chosen folder.
            if (folder != null) map.TagHandler.RecrusiveExtract(map, folder);
        }

        private void buildTagsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string file = OpenFile("Tag List (*.Tag)|*.Tag");
            if (file != null) map.TagHandler.Build(map, file);
        }
        #endregion

        #region Map
        private void decompileMapToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string folder = Folder();
            if (folder != null) map.DecompileMap(folder);
        }

        private void decompileBSPToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string folder = Folder();
            if (folder != null) map.DecompileBSP(folder);
        }

        private void resignToolStripMenuItem_Click(object sender, EventArgs e)
        {
            map.Resign();
        }

        private void zeroTablesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            map.Fuck();
        }

        private void rawRangesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            map.MinMax();
        }
        #endregion

        #region Bitmap
        private void previewToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Form preview = new Form();
            PictureBox pb = new PictureBox();
            pb.SizeMode = PictureBoxSizeMode.AutoSize;
            // AutoSize makes the picture box take the size of the image LoadPreview returns.
            pb.Image = map.LoadPreview();
            preview.Controls.Add(pb);
            preview.Text = "Preview";
            preview.Show();
        }

        private void extractDDSToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string file = SaveFile("DDS (*.dds)|*.dds");
            if (file == null) return;
            // BitmapRaw keeps its chunks in a static list, so it is re-read from the current map
            // before each use; only the first chunk is handled.
            BitmapRaw.Read(map);
            // ChangeExtension with null strips the extension, so "C:\out\tex.dds" is passed on as
            // "C:\out\tex".
            DDS.Extract(map, BitmapRaw.RawChunks[0], Path.ChangeExtension(file, null));
        }

        private void injectDDSToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string file = OpenFile("DDS (*.dds)|*.dds");
            if (file == null) return;
            BitmapRaw.Read(map);
            // Writes the chosen DDS file over the first raw chunk of the selected bitmap.
            DDS.Inject(map, BitmapRaw.RawChunks[0], file);
        }

        private void internalizeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            BitmapRaw.Read(map);
            DDS.Internalize(map, BitmapRaw.RawChunks[0]);
        }
        #endregion

        #region Raw
        private void extractRawToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string folder = Folder();
            if (folder != null) map.TagHandler.SaveRaw(map, map.SelectedTag, folder);
        }

        private void soundChunksToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SoundRaw.Read(map);
            // ConvertAll turns each sound into one line of location, offset and size separated by
            // spaces, and Join stacks them with newlines for the message box.
            MessageBox.Show(string.Join("\n", SoundRaw.Sounds.ConvertAll(c => c.RawLocation + " " + c.Offset + " " + c.Size).ToArray()), "Sound Chunks");
        }
        #endregion

        #region BSP
        /// <summary>
        /// The selected sbsp tag's BSP, with its detail objects' geometry loaded from their raw.
        /// </summary>
        private Bsp SelectedBsp()
        {
            // FindBsp turns the selected tag's identifier into an index into map.Bsps.
            Bsp b = map.Bsps[map.FindBsp(map.SelectedTag.Identifier)];
            // Loads detail objects 0 through Count - 1 each time, so every BSP action reloads them
            // before it runs.
            for (int i = 0; i < b.DetailObjects.Count; i++) b.LoadBSP(map, i);
            return b;
        }

        private void exportBSPToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string folder = Folder();
            if (folder != null) SelectedBsp().ExportBSP(map, folder);
        }

        private void extractOBJToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string folder = Folder();
            if (folder != null) SelectedBsp().Extract(map, folder);
        }

        private void bspViewerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The viewers show themselves and return when their window closes.
            new BSPViewer(map, SelectedBsp());
        }

        private void collisionViewerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Takes only the map, not the selected BSP.
            new CollisionViewer(map);
        }
        #endregion
    }
}
