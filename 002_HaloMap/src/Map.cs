/*
 * Opens a map file for reading and writing through one stream and loads its header, index, tags,
 * script strings, unicode tables, shared raw data, lightmaps and BSPs into the objects and lists
 * held here. Intialize and ReLoad run the load in a fixed order and post each step to a status
 * label; later steps scan the Tags list filled earlier. Other methods jump the shared stream to
 * offsets taken from the loaded structures. Many set SelectedTag first, before calling a static
 * raw reader. The rest look up tags, zero out or checksum map regions, and export a BSP or the
 * whole map into a folder checked by ResolveUnder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using HaloMap.BSP;

namespace HaloMap
{
    public class Map
    {
        /// <summary>
        /// The reader and writer are built over this one stream, so they share a single position;
        /// each method sets BaseStream.Position itself before reading or writing.
        /// </summary>
        public FileStream fs;
        public BinaryReader br;
        public BinaryWriter bw;

        public Header Header = new Header();
        public Index Index = new Index();
        public List<Tag> Tags = new List<Tag>();
        public Tags TagHandler = new Tags();
        public Scripts Scripts = new Scripts();
        public Unicode Unicode = new Unicode();
        public List<ScriptReference> ScriptReferences = new List<ScriptReference>();
        public List<Bsp> Bsps = new List<Bsp>();
        public List<Lightmap> Lightmaps = new List<Lightmap>();
        public Tag SelectedTag = null;

        public ToolStripStatusLabel lb;
        public TreeView TV;

        public Map(string Location)
        {
            Xceed.Compression.Formats.Licenser.LicenseKey = "XXXXX-XXXXX-XXXXX-XXXX";
            // OpenOrCreate turns a missing path into a new empty file instead of an exception.
            // FileShare.ReadWrite lets other handles open the same file while this one is held.
            fs = new FileStream(Location, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            br = new BinaryReader(fs);
            bw = new BinaryWriter(fs);
        }

        /// <summary>
        /// Keeps the label and tree for later use by UpdateProccess and ReLoad. The header is read
        /// first because its MapType picks the multiplayer or the normal tag reader and decides
        /// whether unicode tables are read. ReadLightmaps and ReadBsps scan the Tags list, so they
        /// run last. Coconuts are read only when VerifySettings finds all three shared maps;
        /// otherwise that step is skipped after its message box.
        /// </summary>
        public void Intialize(ToolStripStatusLabel lb, TreeView TV)
        {
            this.lb = lb;
            this.TV = TV;
            UpdateProccess("Reading Header...");
            Header.Read(this);
            UpdateProccess("Reading Index...");
            Index.Read(this);
            UpdateProccess("Reading Tags...");
            if (Header.MapType == MapType.Multiplayer)
                TagHandler.ReadMP(this,TV);
            else
                TagHandler.Read(this,TV);
            UpdateProccess("Reading Script Data...");
            Scripts.ReadReferences(this);
            if (!(Header.MapType == MapType.Multiplayer))
            {
                UpdateProccess("Reading Unicode Tables...");
                Unicode.Read(this);
            }
            if (VerifySettings())
            {
                UpdateProccess("Reading Coconuts...");
                Coconuts.Read(this);
            }
            UpdateProccess("Reading Lightmaps...");
            ReadLightmaps();
            UpdateProccess("Reading Bsp's...");
            ReadBsps();
            UpdateProccess("Idle...");
        }

        /// <summary>
        /// Starts from tag 3 on normal maps or tag 0 on multiplayer maps and follows a reflexive at
        /// meta offset 920, then a second reflexive, then a tag reference, using each Translation
        /// directly as a file position. The offsets inside each chunk differ by map type.
        /// SelectedTag is set to the referenced tag only for the BitmapRaw.Read call and then reset
        /// to null. The image is built from the first raw chunk.
        /// </summary>
        public Image LoadPreview()
        {
            Tag b;
            TagReference sky = new TagReference();
            Reflexive FirstBitmap = new Reflexive();
            Reflexive BitmapChunks = new Reflexive();
            if (!(Header.MapType == MapType.Multiplayer))
            {
                b = Tags[3];
                br.BaseStream.Position = b.MetaOffset + 920;
                FirstBitmap.Read(this, true);
                br.BaseStream.Position = FirstBitmap.Translation + 8;
                BitmapChunks.Read(this, true);
                br.BaseStream.Position = BitmapChunks.Translation + 8;
                sky.Read(this, true);
                SelectedTag = sky.Tag;
                BitmapRaw.Read(this);
                SelectedTag = null;
            }
            else
            {
                b = Tags[0];
                br.BaseStream.Position = b.MetaOffset + 920;
                FirstBitmap.Read(this, true);
                br.BaseStream.Position = FirstBitmap.Translation + 16;
                BitmapChunks.Read(this, true);
                br.BaseStream.Position = BitmapChunks.Translation + 4;
                sky.Read(this, true);
                SelectedTag = sky.Tag;
                BitmapRaw.Read(this);
                SelectedTag = null;

            }
            return Bitmap.LoadPreview(this, BitmapRaw.RawChunks[0]);
        }

        /// <summary>
        /// Swaps each loaded structure for a fresh one or empties its list, so the next load starts
        /// from nothing. ReadBsps and ReadLightmaps append, so without this the lists would hold
        /// each BSP and lightmap twice. The stream, label and tree are kept.
        /// </summary>
        public void Clear()
        {
            this.Header = new Header();
            this.Index = new Index();
            Tags.Clear();
            TagHandler = new Tags();
            Bsps.Clear();
            Lightmaps.Clear();
            Scripts = new Scripts();
            Unicode = new Unicode();
            Coconuts.Dispose();
            ScriptReferences.Clear();
            SelectedTag = null;
        }

        /// <summary>
        /// Repeats the Intialize sequence on the already open stream after Clear. It reuses the
        /// status label and the tag tree stored by Intialize, so Intialize must have run first.
        /// </summary>
        public void ReLoad()
        {
            Clear();
            UpdateProccess("Reading Header...");
            Header.Read(this);
            UpdateProccess("Reading Index...");
            Index.Read(this);
            UpdateProccess("Reading Tags...");
            // The tree still shows the previous load's nodes; Intialize itself does not clear it.
            TV.Nodes.Clear();
            if (Header.MapType == MapType.Multiplayer)
                TagHandler.ReadMP(this, TV);
            else
                TagHandler.Read(this, TV);
            UpdateProccess("Reading Script Data...");
            Scripts.ReadReferences(this);
            if (!(Header.MapType == MapType.Multiplayer))
            {
                UpdateProccess("Reading Unicode Tables...");
                Unicode.Read(this);
            }
            if (VerifySettings())
            {
                UpdateProccess("Reading Coconuts...");
                Coconuts.Read(this);
            }
            UpdateProccess("Reading Lightmaps...");
            ReadLightmaps();
            UpdateProccess("Reading Bsp's...");
            ReadBsps();
            UpdateProccess("Idle...");
        }

        /// <summary>
        /// Closes the reader, writer and stream, and also disposes the status label handed in by
        /// the caller, so that label cannot be used again. All fields are set to null, so any later
        /// call on this Map that touches them throws.
        /// </summary>
        public void Dispose()
        {
            br.Close();
            bw.Close();
            fs.Dispose();
            lb.Dispose();
            this.Header = null;
            this.Index = null;
            TagHandler = null;
            Scripts = null;
            Unicode = null;
            ScriptReferences = null;
            Bsps = null;
            Lightmaps = null;
            SelectedTag = null;
            Tags = null;
            Coconuts.Dispose();
            GC.Collect();
        }

        /// <summary>
        /// Application.DoEvents processes pending window messages, so the label repaints during the
        /// long synchronous load. It also lets other UI events run in the middle of a load. lb must
        /// already have been set by Intialize.
        /// </summary>
        public void UpdateProccess(string Text)
        {
            lb.Text = Text;
            Application.DoEvents();
        }

        /// <summary>
        /// Writes zero bytes over several map regions: the SID index, SID table and SID meta table;
        /// the file table index and file table; the nine unicode tables; and the tag index with the
        /// meta that follows it. It also clears the raw data of internal sound and model blocks, of
        /// BSP detail objects, permutations and water definitions, and of lightmap Clustors,
        /// PoopDefintions and geometry buckets. All sizes come from the loaded structures, so a
        /// load must come first.
        /// </summary>
        public void Fuck()
        {
            bw.BaseStream.Position = Header.SIDIndexOffset;
            // SID index entries take 4 bytes and SID meta entries 128, so a SIDCount of 1000
            // clears 4000 and 128000 bytes.
            bw.Write(new byte[Header.SIDCount * 4]);
            bw.BaseStream.Position = Header.SIDTableOffset;
            bw.Write(new byte[Header.SIDTableSize]);
            bw.BaseStream.Position = Header.SIDMetaTableOffset;
            bw.Write(new byte[Header.SIDCount * 128]);
            bw.BaseStream.Position = Header.FileTableIndexOffset;
            bw.Write(new byte[Header.TagCount * 4]);
            bw.BaseStream.Position = Header.FileTableOffset;
            bw.Write(new byte[Header.FileTableSize]);

            for (int i = 0; i < 9; i++)
            {
                bw.BaseStream.Position = Unicode.Tables[i].IndexOffset;
                // Each unicode index entry takes 8 bytes.
                bw.Write(new byte[Unicode.Tables[i].UnicodeStringCount * 8]);
                bw.BaseStream.Position = Unicode.Tables[i].TableOffset;
                bw.Write(new byte[Unicode.Tables[i].TableSize]);
            }

            bw.BaseStream.Position = Header.IndexOffset;
            bw.Write(new byte[Header.IndexSize]);
            // The meta table is taken to start right where the index ends, at IndexOffset +
            // IndexSize.
            bw.BaseStream.Position = Header.IndexOffset + Header.IndexSize;
            bw.Write(new byte[Header.MetaTableSize]);

            for (int i = 0; i < Coconuts.SoundChunks.Count; i++)
            {
                // Only Internal blocks are zeroed. Blocks marked with another RawLocation are left
                // alone; OpenMap maps those locations to other map files.
                if (Coconuts.SoundChunks[i].RawLocation == RawLocation.Internal)
                {
                    bw.BaseStream.Position = Coconuts.SoundChunks[i].Offset;
                    bw.Write(new byte[Coconuts.SoundChunks[i].Size]);
                }
            }

            for (int i = 0; i < Coconuts.ModelRawBlocks.Count; i++)
            {
                if (Coconuts.ModelRawBlocks[i].RawLocation == RawLocation.Internal)
                {
                    bw.BaseStream.Position = Coconuts.ModelRawBlocks[i].Offset;
                    bw.Write(new byte[Coconuts.ModelRawBlocks[i].Size]);
                }
            }

            for (int i = 0; i < Bsps.Count; i++)
            {
                for (int x = 0; x < Bsps[i].DetailObjects.Count; x++)
                {
                    // Entries with a RawOffset of zero or less are skipped, so nothing is written
                    // at offset 0.
                    if (Bsps[i].DetailObjects[x].RawOffset > 0)
                    {
                        bw.BaseStream.Position = Bsps[i].DetailObjects[x].RawOffset;
                        bw.Write(new byte[Bsps[i].DetailObjects[x].RawSize]);
                    }
                }
                for (int x = 0; x < Bsps[i].Permutations.Count; x++)
                {
                    if (Bsps[i].Permutations[x].RawOffset > 0)
                    {
                        bw.BaseStream.Position = Bsps[i].Permutations[x].RawOffset;
                        bw.Write(new byte[Bsps[i].Permutations[x].RawSize]);
                    }
                }
                for (int x = 0; x < Bsps[i].WaterDefinitions.Count; x++)
                {
                    if (Bsps[i].WaterDefinitions[x].RawOffset > 0)
                    {
                        bw.BaseStream.Position = Bsps[i].WaterDefinitions[x].RawOffset;
                        bw.Write(new byte[Bsps[i].WaterDefinitions[x].RawSize]);
                    }
                }
            }

            for (int i = 0; i < Lightmaps.Count; i++)
            {
                for (int x = 0; x < Lightmaps[i].Groups.Count; x++)
                {
                    for (int y = 0; y < Lightmaps[i].Groups[x].Clustors.Count; y++)
                    {
                        if (Lightmaps[i].Groups[x].Clustors[y].RawOffset > 0)
                        {
                            bw.BaseStream.Position = Lightmaps[i].Groups[x].Clustors[y].RawOffset;
                            bw.Write(new byte[Lightmaps[i].Groups[x].Clustors[y].RawSize]);
                        }
                    }
                    for (int y = 0; y < Lightmaps[i].Groups[x].PoopDefintions.Count; y++)
                    {
                        if (Lightmaps[i].Groups[x].PoopDefintions[y].RawOffset > 0)
                        {
                            bw.BaseStream.Position = Lightmaps[i].Groups[x].PoopDefintions[y].RawOffset;
                            bw.Write(new byte[Lightmaps[i].Groups[x].PoopDefintions[y].RawSize]);
                        }
                    }
                    for (int y = 0; y < Lightmaps[i].Groups[x].GeometryBuckets.Count; y++)
                    {
                        if (Lightmaps[i].Groups[x].GeometryBuckets[y].RawOffset > 0)
                        {
                            bw.BaseStream.Position = Lightmaps[i].Groups[x].GeometryBuckets[y].RawOffset;
                            bw.Write(new byte[Lightmaps[i].Groups[x].GeometryBuckets[y].RawSize]);
                        }
                    }
                }
            }

            MessageBox.Show("Done!");
        }

        public void CheckMap()
        {
            for(int a = 0; a < Coconuts.ModelRawBlocks.Count; a++)
            {
                if (Coconuts.ModelRawBlocks[a].RawLocation == RawLocation.Internal)
                {

                }
            }
            for(int a = 0; a < Tags.Count; a++)
            {
                
            }
        }

        /// <summary>
        /// Shows the lowest and highest raw offsets of internal model blocks, decorator, particle
        /// and weather raw, and the first BSP's detail objects. Minimums start at 1000000000 and
        /// maximums at 0, so a kind with no entries reports those start values. Each filtered tag
        /// becomes SelectedTag before its raw reader runs, and SelectedTag stays on the last tag
        /// visited. At least one BSP must be loaded.
        /// </summary>
        public void MinMax()
        {
            int DecoratorMin = 1000000000;
            int DecoratorMax = 0;
            int ModelMin = 1000000000;
            int ModelMax = 0;
            int ParticleMin = 1000000000;
            int ParticleMax = 0;
            int WeatherMin = 1000000000;
            int WeatherMax = 0;
            int BSPMin = 1000000000;
            int BSPMax = 0;

            for (int a = 0; a < Coconuts.ModelRawBlocks.Count; a++)
            {
                if (Coconuts.ModelRawBlocks[a].RawLocation == RawLocation.Internal)
                {
                    if (Coconuts.ModelRawBlocks[a].Offset > ModelMax)
                        ModelMax = Coconuts.ModelRawBlocks[a].Offset;
                    if (Coconuts.ModelRawBlocks[a].Offset < ModelMin)
                        ModelMin = Coconuts.ModelRawBlocks[a].Offset;
                }
            }

            List<Tag> Decs = HaloMap.Tags.FilterDecorators(this);

            for (int a = 0; a < Decs.Count; a++)
            {
                SelectedTag = Decs[a];

                DecoratorRaw.Read(this);
                for (int i = 0; i < DecoratorRaw.Decorator.Count; i++)
                {
                    if (DecoratorRaw.Decorator[i].Offset > DecoratorMax)
                        DecoratorMax = DecoratorRaw.Decorator[i].Offset;
                    if (DecoratorRaw.Decorator[i].Offset < DecoratorMin)
                        DecoratorMin = DecoratorRaw.Decorator[i].Offset;
                }
            }

            List<Tag> Part = HaloMap.Tags.FilterParticles(this);

            for (int a = 0; a < Part.Count; a++)
            {
                SelectedTag = Part[a];

                ParticleRaw.Read(this);
                for (int i = 0; i < ParticleRaw.Particles.Count; i++)
                {
                    if (ParticleRaw.Particles[i].Offset > ParticleMax)
                        ParticleMax = ParticleRaw.Particles[i].Offset;
                    if (ParticleRaw.Particles[i].Offset < ParticleMin)
                        ParticleMin = ParticleRaw.Particles[i].Offset;
                }
            }
            List<Tag> Weat = HaloMap.Tags.FilterWeather(this);

            for (int a = 0; a < Weat.Count; a++)
            {
                SelectedTag = Weat[a];

                WeatherRaw.Read(this);
                for (int i = 0; i < WeatherRaw.Weather.Count; i++)
                {
                    if (WeatherRaw.Weather[i].Offset > WeatherMax)
                        WeatherMax = WeatherRaw.Weather[i].Offset;
                    if (WeatherRaw.Weather[i].Offset < WeatherMin)
                        WeatherMin = WeatherRaw.Weather[i].Offset;
                }
            }

            for (int i = 0; i < Bsps[0].DetailObjects.Count; i++)
            {
                if (Bsps[0].DetailObjects[i].RawOffset > BSPMax)
                    BSPMax = Bsps[0].DetailObjects[i].RawOffset;
            }

            for (int i = 0; i < Bsps[0].DetailObjects.Count; i++)
            {
                // Unlike the other minimums, the BSP minimum ignores offsets of zero or less.
                if (Bsps[0].DetailObjects[i].RawOffset < BSPMin && Bsps[0].DetailObjects[i].RawOffset > 0)
                    BSPMin = Bsps[0].DetailObjects[i].RawOffset;
            }



            MessageBox.Show("Model Min: " + ModelMin.ToString() + "\nModel Max: " + ModelMax.ToString() + 
                "\n\nDecorator Min: " + DecoratorMin.ToString() + "\nDecorator Max: " + DecoratorMax.ToString() +
                "\n\nParticle Min: " + ParticleMin.ToString() + "\nParticle Max: " + ParticleMax.ToString() +
                "\n\nWeather Min: " + WeatherMin.ToString() + "\nWeather Max: " + WeatherMax.ToString() +
                "\n\nBSP1 Min: " + BSPMin.ToString() + "\nBSP1 Max: " + BSPMax.ToString());
        }

        /// <summary>
        /// Adds one Bsp per tag of class sbsp, in Tags order; PairBSPLightmap relies on that order.
        /// </summary>
        public void ReadBsps()
        {
            foreach (Tag t in Tags)
            {
                if (t.Class == "sbsp")
                {
                    Bsp BSP = new Bsp();
                    BSP.Read(this,t);
                    Bsps.Add(BSP);
                }
            }
        }

        /// <summary>
        /// Same scan for class ltmp, so the n-th lightmap is the n-th ltmp tag in Tags.
        /// </summary>
        public void ReadLightmaps()
        {
            foreach (Tag t in Tags)
            {
                if (t.Class == "ltmp")
                {
                    Lightmap LTMAP = new Lightmap();
                    LTMAP.Read(this, t);
                    Lightmaps.Add(LTMAP);
                }
            }
        }

        /// <summary>
        /// Pairs by list position, not by identifier: BSP i gets lightmap i. With three BSPs and
        /// two lightmaps, index 2 throws, the catch shows a warning, and BSP 2 keeps whatever
        /// Lightmap it already had.
        /// </summary>
        public void PairBSPLightmap()
        {
            for (int i = 0; i < Bsps.Count; i++)
            {
                try
                {
                    Bsps[i].Lightmap = Lightmaps[i];
                }
                catch
                {
                    MessageBox.Show("Warning: BSP #" + i + " does not have a Lightmap!");
                }
            }
        }

        /// <summary>
        /// Returns the position in Bsps of the first BSP whose tag has the given identifier, or -1.
        /// The result indexes Bsps, not Tags.
        /// </summary>
        public int FindBsp(int Ident)
        {
            int Index = 0;
            foreach (Bsp bs in Bsps)
            {
                if (bs.tag.Identifier == Ident)
                {
                    return Index;
                }
                Index++;
            }
            return -1;
        }

        /// <summary>
        /// Same lookup over Lightmaps, by each lightmap's tag identifier.
        /// </summary>
        public int FindLightmap(int Ident)
        {
            int Index = 0;
            foreach (Lightmap lm in Lightmaps)
            {
                if (lm.Tag.Identifier == Ident)
                {
                    return Index;
                }
                Index++;
            }
            return -1;
        }

        /// <summary>
        /// Matches class and path exactly and case-sensitively. On no match it returns a new
        /// placeholder Tag instead of null, with Identifier -1 and Path "Null" but the requested
        /// class, so callers must test the identifier.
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

            Tag a = new Tag();
            a.Class = Class;
            a.Identifier = -1;
            a.Path = "Null";
            return a;
        }

        /// <summary>
        /// Returns the same kind of placeholder on no match, but its Class is left unset.
        /// </summary>
        public Tag FindTag(int Ident)
        {
            foreach (Tag t in Tags)
            {
                if (t.Identifier == Ident)
                {
                    return t;
                }
            }

            Tag a = new Tag();
            a.Identifier = -1;
            a.Path = "Null";
            return a;
        }

        /// <summary>
        /// Returns the first match's identifier, or -1 when none matches.
        /// </summary>
        public int FindIdent(string Class, string Path)
        {
            foreach (Tag t in Tags)
            {
                if (t.Class == Class && t.Path == Path)
                {
                    return t.Identifier;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the position of the first tag with that identifier in Tags, or -1.
        /// </summary>
        public int FindIndex(int Ident)
        {
            for (int i = 0; i < Tags.Count; i++)
            {
                if (Tags[i].Identifier == Ident)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Compares exactly against the first Header.SIDCount entries of ScriptReferences, so the
        /// list must hold at least that many. Returns the first matching position, or -1.
        /// </summary>
        public int FindScript(string Script)
        {
            for (int i = 0; i < Header.SIDCount; i++)
            {
                if (ScriptReferences[i].Reference == Script)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reads the reflexive at meta offset 8 of Tags[0], then uses its Translation directly as
        /// the file position of the tag reference it returns.
        /// </summary>
        public Tag GetSky()
        {
            // Reads Sky Environement Index 
            Tag b = Tags[0];
            br.BaseStream.Position = b.MetaOffset + 8;
            Reflexive SkyEnvironment = new Reflexive();
            SkyEnvironment.Read(this, true);

            br.BaseStream.Position = SkyEnvironment.Translation;
            // Reads Sky Environement Index #0
            TagReference Sky = new TagReference();
            Sky.Read(this, true);
            return Sky.Tag;
        }

        /// <summary>
        /// Moves the shared stream to the end of the file table and measures the padding from
        /// there; the stream stays at that position afterwards.
        /// </summary>
        public void PaddingTest()
        {
            bw.BaseStream.Position = Header.FileTableOffset + Header.FileTableSize;
            int b = Padding();
        }

        /// <summary>
        /// Counts the bytes from the writer's position to the next 4096-byte boundary; for example,
        /// position 5000 gives 4096 - 904 = 3192. An already aligned position gives 4096, not 0.
        /// </summary>
        public int Padding()
        {
            return 4096 - (int)(bw.BaseStream.Position % 4096);
        }
        /// <summary>
        /// XORs every 32-bit word from offset 2048 up to Header.MapSize; for example, a MapSize of
        /// 2060 covers three words. Trailing bytes that do not fill a whole word are left out. The
        /// result is written at offset 752 of the file and kept in Header.Checksum.
        /// </summary>
        public void Resign()
        {
            int a = Header.MapSize - 2048;
            int b = a / 4;
            int c = 0;
            br.BaseStream.Position = 2048;
            for (int i = 0; i < b; i++)
            {
                c = c ^ br.ReadInt32();
            }
            bw.BaseStream.Position = 752;
            bw.Write(c);
            Header.Checksum = c;
        }

        /// <summary>
        /// Exports the first BSP into Location: an XML list of reflexive offsets, a .bsp copy of
        /// its meta behind 16 zero bytes, and folders of detail object, permutation and water raw.
        /// It first nulls the tag's idents, blanks its script references and rebases its reflexive
        /// pointers through the map's writer. These edits land in the open map file, and the .bsp
        /// copy, read afterwards, carries them.
        /// </summary>
        public void DecompileBSP(string Location)
        {
            Bsp bsps = Bsps[0];
            SelectedTag = bsps.tag;
            PluginReader.ReadReferences(this);
            for(int i = 0; i < bsps.tag.Idents.Count; i++)
            {
                bsps.tag.Idents[i].Null(this);
            }
            for (int i = 0; i < bsps.tag.ScriptReferences.Count; i++)
            {
                bsps.tag.ScriptReferences[i].Index = 0;
                bsps.tag.ScriptReferences[i].Reference = "";
                bsps.tag.ScriptReferences[i].Write(this);
            }
            // The file name is the map name cut at its first null character, checked by
            // ResolveUnder to stay inside Location.
            System.Xml.XmlWriter xw = System.Xml.XmlWriter.Create(ResolveUnder(Location, "\\" + Header.MapName.Remove(Header.MapName.IndexOf('\0')) + ".xml"));
            xw.WriteStartDocument();
            xw.WriteStartElement("BSP");
            xw.WriteElementString("Reflexives", bsps.tag.Reflexives.Count.ToString());
            for (int i = 0; i < bsps.tag.Reflexives.Count; i++)
            {
                if (bsps.tag.Reflexives[i].ChunkCount > 0)
                {
                    // Rebases the chunk pointer from a map address to an offset inside the
                    // exported .bsp file. That file starts with 16 zero bytes, hence the +16. For
                    // example, Translation = MetaOffset + 100 is written as 116.
                    bsps.tag.Reflexives[i].Translation = bsps.tag.Reflexives[i].Translation - bsps.tag.MetaOffset + 16 - Index.SecondaryMagic;
                    bsps.tag.Reflexives[i].Write(this);
                    xw.WriteStartElement("Reflexive");
                    // The recorded offset is moved by the same 16-byte lead as the .bsp file.
                    xw.WriteElementString("Offset", (bsps.tag.Reflexives[i].Offset + 16).ToString());
                    xw.WriteEndElement();
                }
                else
                {
                    // A reflexive with no chunks keeps its map pointer and is listed with offset
                    // -1.
                    xw.WriteStartElement("Reflexive");
                    xw.WriteElementString("Offset", (-1).ToString());
                    xw.WriteEndElement();
                }
            }
            
            xw.WriteEndElement();
            xw.WriteEndDocument();
            xw.Close();

            MemoryStream m = new MemoryStream();
            // These 16 zero bytes match the +16 added to every pointer and offset above.
            m.Write(new byte[16], 0, 16);
            br.BaseStream.Position = bsps.tag.MetaOffset;
            m.Write(br.ReadBytes(bsps.tag.MetaSize), 0, bsps.tag.MetaSize);
            File.WriteAllBytes(ResolveUnder(Location, "\\" + Header.MapName.Remove(Header.MapName.IndexOf('\0')) + ".bsp"), m.ToArray());


            Directory.CreateDirectory(Location + "\\Detail Objects");
            Directory.CreateDirectory(Location + "\\Permutations");
            Directory.CreateDirectory(Location + "\\Water Definitions");
            // Each raw block is copied as-is from the open map and named by its index in the BSP's
            // list, for example Detailobject[0].raw.
            for (int i = 0; i < bsps.DetailObjects.Count; i++)
            {
                br.BaseStream.Position = bsps.DetailObjects[i].RawOffset;
                File.WriteAllBytes(Location + "\\Detail Objects\\Detailobject[" + i.ToString() + "].raw", br.ReadBytes(bsps.DetailObjects[i].RawSize));
            }
            for (int i = 0; i < bsps.Permutations.Count; i++)
            {
                br.BaseStream.Position = bsps.Permutations[i].RawOffset;
                File.WriteAllBytes(Location + "\\Permutations\\Permutation[" + i.ToString() + "].raw", br.ReadBytes(bsps.Permutations[i].RawSize));
            }
            for (int i = 0; i < bsps.WaterDefinitions.Count; i++)
            {
                br.BaseStream.Position = bsps.WaterDefinitions[i].RawOffset;
                File.WriteAllBytes(Location + "\\Water Definitions\\WaterDefinition[" + i.ToString() + "].raw", br.ReadBytes(bsps.WaterDefinitions[i].RawSize));
            }
        }

        /// <summary>
        /// Rereads the global settings on each call, then checks the three shared map files in a
        /// fixed order. The first missing one gets a message box and false, so at most one message
        /// is shown.
        /// </summary>
        public bool VerifySettings()
        {
            Globals.Initialize();
            if (!File.Exists(Globals.Shared))
            {
                MessageBox.Show("Error finding shared.map!");
                return false;
            }
            else if (!File.Exists(Globals.MainMenu))
            {
                MessageBox.Show("Error finding mainmenu.map!");
                return false;
            }
            else if (!File.Exists(Globals.SingleplayerShared))
            {
                MessageBox.Show("Error finding single_player_shared.map!");
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Internal returns this map's own reader, which wraps the map's stream, so closing it
        /// closes the map. Each other location opens a new read-only reader on the matching shared
        /// map file, which the caller owns and must close.
        /// </summary>
        public BinaryReader OpenMap(RawLocation Type)
        {
            string Path = "";
            if (Type != null)
            {
                if (Type == RawLocation.Internal)
                {
                    return this.br;
                }
                if (Type == RawLocation.Mainmenu)
                {
                    Path = Globals.MainMenu;
                }
                if (Type == RawLocation.Shared)
                {
                    Path = Globals.Shared;
                }
                if (Type == RawLocation.SingleplayerShared)
                {
                    Path = Globals.SingleplayerShared;
                }
            }
            BinaryReader reader = new BinaryReader(new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read));
            return reader;
        }

        /// <summary>
        /// Writes the map into Location as a project folder. This covers a .haloproject list of
        /// saved tags, Tags.list with path.class per tag, and Strings.list with each script
        /// reference. It then writes one .unicode file per language, and each tag's meta and raw
        /// through SaveRecrusive.
        /// </summary>
        public void DecompileMap(string Location)
        {
            StreamWriter p = new StreamWriter(ResolveUnder(Location, "\\" + Header.MapName.Replace("\0", "") + ".haloproject"));
            List<string> Tagsss = new List<string>();

            UpdateProccess("Intializing...");

            StreamWriter tl = new StreamWriter(Location + "\\Tags.list");
            for (int i = 0; i < Index.TagCount; i++)
            {
                tl.WriteLine(Tags[i].Path + "." + Tags[i].Class);
            }
            tl.Close();

            StreamWriter ls = new StreamWriter(Location + "\\Strings.list");
            for (int i = 0; i < ScriptReferences.Count; i++)
            {
                ls.WriteLine(ScriptReferences[i].Reference);
            }
            ls.Close();

            // The nine names follow the order of Unicode.Tables, so table 0 is saved as
            // English.unicode.
            string[] Languages = new string[] { "English", "Japanese", "German", "French", "Spanish", "Italian", "Korean", "Chinese", "Portuguese" };


            Directory.CreateDirectory(Location + "\\Unicode");
            for (int i = 0; i < 9; i++)
            {
                StreamWriter uw = new StreamWriter(Location + "\\Unicode\\" + Languages[i] + ".unicode");
                for (int a = 0; a < Unicode.Tables[i].UnicodeStrings.Count; a++)
                {
                    uw.WriteLine(Unicode.Tables[i].UnicodeStrings[a].Unicode);
                }
                uw.Close();
            }

            for (int i = 0; i < Index.TagCount; i++)
            {
                if (!Tagsss.Contains(Tags[i].Path + "." + Tags[i].Class))
                {
                    // Progress counts from 0, so the last tag shows as TagCount-1 out of TagCount.
                    UpdateProccess("Saving Tag (" + i + "/" + this.Index.TagCount + ")...");
                    SaveRecrusive(p, Tags[i], Location);

                }
            }

            UpdateProccess("Cleaning up Resources...");
            p.Close();
            p.Dispose();
            tl.Dispose();
            ls.Dispose();
            UpdateProccess("Idle...");
        }

        /// <summary>
        /// Splits the tag path at its last backslash into folder and name; for example,
        /// objects\weapons\rifle gives DirIndex 16, folder \objects\weapons\ and name rifle. A path
        /// with no backslash lands in Location's root. The folder is created before '*', '&lt;' and
        /// '&gt;' are replaced. The meta goes to the replaced path, while SaveRaw is given only
        /// Location.
        /// </summary>
        private void SaveRecrusive(StreamWriter sw, Tag Tag, string Location)
        {
            int DirIndex = Tag.Path.LastIndexOf("\\") + 1;
            string DIRR = "\\" + Tag.Path.Substring(0, DirIndex);
            Directory.CreateDirectory(ResolveUnder(Location, DIRR));
            string Name = Tag.Path.Substring(DirIndex, Tag.Path.Length - DirIndex);
            string FullLocation = DIRR + Name;
            FullLocation = FullLocation.Replace('*', '!');
            FullLocation = FullLocation.Replace("<", "_");
            FullLocation = FullLocation.Replace(">", "_");

            TagHandler.MorphMeta(this, Tag, ResolveUnder(Location, FullLocation));
            TagHandler.SaveRaw(this, Tag, Location);

            // The class is written as MorphMeta names the file, with the same characters replaced.
            sw.WriteLine(FullLocation + "." + HaloMap.Tags.FileClass(Tag.Class));
        }

        /// <summary>
        /// Rejects a relative path that leaves Location once normalised. Both paths go through
        /// GetFullPath, and the result must start with the root plus a backslash, compared without
        /// case; for example, \..\x.xml under C:\out resolves to C:\x.xml and throws
        /// InvalidDataException. It returns the plain concatenation, not the normalised path, and
        /// RelativePath must start with a backslash.
        /// </summary>
        private static string ResolveUnder(string Location, string RelativePath)
        {
            string root = Path.GetFullPath(Location + "\\");
            string full = Path.GetFullPath(Location + RelativePath);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Path leaves the output folder: " + RelativePath);
            return Location + RelativePath;
        }
    }
}
