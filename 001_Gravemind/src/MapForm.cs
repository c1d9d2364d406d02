using System;
using System.Windows.Forms;
using HaloMap;

namespace Gravemind
{
    public partial class MapForm : Form
    {
        public Map map;
        public Panel Meta;
        private string path;

        public MapForm(string path)
        {
            InitializeComponent();
            this.path = path;
        }

        private void MapForm_Load(object sender, EventArgs e)
        {
            map = new Map(path);
            map.Intialize(toolStripStatusLabel1, treeView1);
        }

        /// <summary>
        /// A path node sits under its class node, which sits under the map node.
        /// </summary>
        private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node.Level != 2) return;
            map.SelectedTag = map.FindTag(e.Node.Parent.Text, e.Node.Text);
            PluginReader.Read(map, ref Meta);
        }
    }
}
