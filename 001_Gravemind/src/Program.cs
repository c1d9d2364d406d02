using System;
using System.Windows.Forms;

namespace Gravemind
{
    static class Program
    {
        /// <summary>
        /// Opens the map named by the first argument, else the one chosen in an open dialog.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            string path = null;
            if (args.Length > 0)
                path = args[0];
            else
            {
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.Filter = "Map Files (*.map)|*.map";
                if (ofd.ShowDialog() != DialogResult.OK) return;
                path = ofd.FileName;
            }
            Application.Run(new MapForm(path));
        }
    }
}
