/*
 * Opens a map file for reading and writing and loads its structures in a fixed order. Header,
 * index, tags, script references and Unicode tables come first. Then the extra raw tables are
 * read, but only when the three companion map files exist. Lightmaps and BSPs are read last and
 * paired. One FileStream backs both br and bw, so every read or write moves a single shared
 * position. Lookup helpers search the loaded lists and return -1 or a placeholder tag when nothing
 * matches. Resign recomputes the XOR checksum over the file's data.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using DevComponents.DotNetBar;

namespace Gravemind
{
    public class Map
    {
        public FileStream fs;
        /// <summary>
        /// br and bw wrap the same fs, so a write changes where the next read starts.
        /// </summary>
        public BinaryReader br;
        public BinaryWriter bw;
        public List<Tag> Tags = new List<Tag>();
        public List<ScriptReference> ScriptReferences = new List<ScriptReference>();
        public List<Bsp> Bsps = new List<Bsp>();
        public List<Lightmap> Lightmaps = new List<Lightmap>();
        public Tag SelectedTag;
        public Header Header = new Header();
        public Index Index = new Index();
        public Tags TagHandler = new Tags();
        public Scripts Scripts = new Scripts();
        public Unicode Unicode = new Unicode();
        /// <summary>
        /// Set by Intialize; UpdateProccess uses it, so it needs Intialize to have run first.
        /// </summary>
        public ToolStripStatusLabel lb;

        public Map(string Location)
        {
            // OpenOrCreate makes an empty file if the path is missing; FileShare.ReadWrite lets
            // other streams open the same file meanwhile.
            fs = new FileStream(Location, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            br = new BinaryReader(fs);
            bw = new BinaryWriter(fs);
        }

        /// <summary>
        /// The raw table read uses Tags and Index.TagCount, and the lightmap and BSP reads filter
        /// Tags by class, so Tags must be filled before those steps.
        /// </summary>
        public void Intialize(ToolStripStatusLabel lb, TreeView TV)
        {
            this.lb = lb;

            UpdateProccess("Reading Header...");
            Header.Read(this);

            UpdateProccess("Reading Index...");
            Index.Read(this);

            UpdateProccess("Reading Tags...");
            TagHandler.Read(this, TV);

            UpdateProccess("Reading Script Data...");
            Scripts.ReadReferences(this);

            UpdateProccess("Reading Unicode Tables...");
            Unicode.Read(this);

            // The raw table read may open the companion maps through OpenMap, so it is skipped
            // when any of them is missing. The user sees a message box naming the first file that
            // is missing.
            if (VerifySettings())
            {
                UpdateProccess("Reading Crazy...");
                Crazy.Read(this);
            }

            UpdateProccess("Reading Lightmaps...");
            ReadLightmaps();

            UpdateProccess("Reading Bsp's...");
            ReadBsps();

            // Relies on Lightmaps and Bsps both being read in tag order just above.
            PairBSPLightmap();

            UpdateProccess("Idle...");
        }

        /// <summary>
        /// Crazy keeps its lists in static fields; they are not reset here, but Crazy.Read clears
        /// them before it reads, so they do not grow on each Intialize.
        /// </summary>
        public void Clear()
        {
            // Objects are replaced, and lists are emptied in place, so a reference to Tags held
            // elsewhere also sees the empty list.
            Header = new Header();
            Index = new Index();
            Tags.Clear();
            TagHandler = new Tags();
            Bsps.Clear();
            Lightmaps.Clear();
            Scripts = new Scripts();
            Unicode = new Unicode();
            ScriptReferences.Clear();
            SelectedTag = null;
        }

        public void UpdateProccess(string Text)
        {
            lb.Text = Text;
            // Lets the label repaint between the long synchronous read steps.
            Application.DoEvents();
        }

        public void ReadBsps()
        {
            foreach (Tag t in Tags)
                if (t.Class == "sbsp")
                {
                    Bsp b = new Bsp();
                    b.Read(this, t);
                    Bsps.Add(b);
                }
        }

        public void ReadLightmaps()
        {
            foreach (Tag t in Tags)
                if (t.Class == "ltmp")
                {
                    Lightmap l = new Lightmap();
                    l.Read(this, t);
                    Lightmaps.Add(l);
                }
        }

        /// <summary>
        /// Pairs by position, so the i-th sbsp tag gets the i-th ltmp tag; with fewer lightmaps
        /// than BSPs, Lightmaps[i] throws ArgumentOutOfRangeException.
        /// </summary>
        public void PairBSPLightmap()
        {
            for (int i = 0; i < Bsps.Count; i++)
            {
                Bsps[i].Lightmap = Lightmaps[i];
            }
        }

        public int FindBsp(int Ident)
        {
            // Counts up to the first BSP whose tag identifier matches, or returns -1.
            int i = 0;
            foreach (Bsp b in Bsps)
                if (b.tag.Identifier == Ident)
                {
                    return i;
                }
                else
                    i++;
            return -1;
        }

        public int FindLightmap(int Ident)
        {
            int i = 0;
            foreach (Lightmap l in Lightmaps)
                if (l.Tag.Identifier == Ident)
                {
                    return i;
                }
                else
                    i++;
            return -1;
        }

        /// <summary>
        /// Never returns null; on no match it returns a new placeholder with the requested Class,
        /// Identifier -1 and Path "Null".
        /// </summary>
        public Tag FindTag(string Class, string Path)
        {
            foreach (Tag t in Tags)
            {
                if (t.Class == Class && t.Path == Path)
                {
                    return t;
                }
            }
            Tag NullTag = new Gravemind.Tag();
            NullTag.Class = Class;
            NullTag.Identifier = -1;
            NullTag.Path = "Null";
            return NullTag;
        }

        public Tag FindTag(int Ident)
        {
            foreach (Tag t in Tags)
            {
                if (t.Identifier == Ident)
                    return t;
            }
            // Same placeholder as the Class and Path lookup, but Class is left unset.
            Tag NullTag = new Gravemind.Tag();
            NullTag.Identifier = -1;
            NullTag.Path = "Null";
            return NullTag;
        }

        public int FindIdent(string Class, string Path)
        {
            foreach (Tag t in Tags)
                if (t.Class == Class && t.Path == Path)
                    return t.Identifier;
            return -1;
        }

        public int FindScript(string Script)
        {
            // Only the first Header.SIDCount references are searched.
            for (int i = 0; i < Header.SIDCount; i++)
            {
                if (ScriptReferences[i].Reference == Script)
                    return i;
            }
            // A miss returns 0, which cannot be told apart from a match at index 0.
            return 0;
        }

        public int Padding()
        {
            // For a FileTableSize of 1000, 1000 % 512 = 488 gives 24; an exact multiple of 512
            // gives 512, not 0.
            return (512 - Header.FileTableSize % 512);
        }

        public bool VerifySettings()
        {
            Globals.Initialize();
            if (!File.Exists(Globals.Shared))
            {
                MessageBox.Show("Error finding shared.map!");
                return false;
            }
            if (!File.Exists(Globals.MainMenu))
            {
                MessageBox.Show("Error finding mainmenu.map!");
                return false;
            }
            if (!File.Exists(Globals.SingleplayerShared))
            {
                MessageBox.Show("Error finding single_player_shared.map!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// For Internal the map's own reader comes back; any other location gets a new read-only
        /// reader that the caller must close.
        /// </summary>
        public BinaryReader OpenMap(RawLocation Type)
        {
            string n = "";
            switch (Type)
            {
                case RawLocation.Shared:
                    n = Globals.Shared;
                    break;
                case RawLocation.Mainmenu:
                    n = Globals.MainMenu;
                    break;
                case RawLocation.SingleplayerShared:
                    n = Globals.SingleplayerShared;
                    break;
                case RawLocation.Internal:
                    return br;
            }
            BinaryReader t = new BinaryReader(new FileStream(n, FileMode.Open, FileAccess.Read, FileShare.Read));		
			return t;
		}

        public void Resign()
        {
            // XORs every 32-bit word from byte 2048 to MapSize. For a MapSize of 2058, DataLength
            // is 10 and Offsets is 2, so 8 bytes are read and the last 2 are left out.
            int DataLength = Header.MapSize - 2048;
            int Offsets = DataLength / 4;
            int Checksum = 0;
            br.BaseStream.Position = 2048;
            for (int i = 0; i < Offsets; i++)
            {
                Checksum ^= br.ReadInt32();
            }
            // The checksum is written at byte 752 through the shared stream and is mirrored into
            // Header.
            bw.BaseStream.Position = 752;
            bw.Write(Checksum);
            Header.Checksum = Checksum;
        }
    }
}
