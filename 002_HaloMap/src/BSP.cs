/*
 * Reads a BSP tag's block lists out of a map, saves or loads detail object geometry in a packed
 * binary layout, and writes vertices to OBJ text. Model resource blocks read vertices, bone
 * weights, UVs and normals in a similar packed form. Read must run first: it walks four
 * reflexive-indexed lists at fixed offsets into the tag's meta and fills the public lists that
 * ExportBSP, LoadBSP and Extract then use. Positions are packed against a bounding box by
 * CompressVertice and DecompressVertice, and each normal into one int by CompressNormal and
 * DecompressNormal. Each reader sets the shared map.br position itself before reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using Microsoft.DirectX;
using HaloMap.Models;
using HaloMap.BSP;
using System.Drawing;
using System.Drawing.Imaging;

namespace HaloMap
{
    /// <summary>
    /// Holds the lists Read fills. None is cleared, so reading a second time adds to the entries
    /// already there.
    /// </summary>
    public class Bsp
    {
        public Lightmap Lightmap = new Lightmap();
        public int Magic;

        /// <summary>
        /// Filled by Read from the tag; LoadBSP later fills each entry's Raw geometry.
        /// </summary>
        public List<DetailObject> DetailObjects = new List<DetailObject>();
        public List<BSPPermutation> Permutations = new List<BSPPermutation>();
        public List<WaterDefinition> WaterDefinitions = new List<WaterDefinition>();
        public List<Decorator> Decorators = new List<Decorator>();

        /// <summary>
        /// The tag passed to the last Read.
        /// </summary>
        public Tag tag;

        /// <summary>
        /// Each list follows one pattern: seek to a fixed offset in the tag's meta, read a
        /// reflexive giving a count and a Translation address, then seek to Translation plus entry
        /// index times entry size. Entry sizes are 176 for detail objects, 200 for permutations,
        /// 172 for water and 48 for decorators.
        /// </summary>
        public void Read(Map map, Tag Tag)
        {
            tag = Tag;

            // Detail objects: the reflexive sits 156 bytes into the meta. Blocks is reused for the
            // later lists, and each list re-reads it before its loop.
            map.br.BaseStream.Position = Tag.MetaOffset + 156;
            Reflexive Blocks = new Reflexive();
            Blocks.Read(map, true);
            for (int i = 0; i < Blocks.ChunkCount; i++)
            {
                DetailObject d = new DetailObject();
                // For entry 2 this seeks to Translation + 352.
                map.br.BaseStream.Position = Blocks.Translation + (i * 176);
                d.VertexCount = map.br.ReadInt32();
                d.FaceCount = map.br.ReadInt32();
                map.br.BaseStream.Position += 0x20;
                // Stores the map position of the raw offset field, 0x28 into the entry, not the
                // offset value itself.
                d.RawPointerOffset = (int)map.br.BaseStream.Position;
                d.RawOffset = map.br.ReadInt32();
                d.RawSize = map.br.ReadInt32();
                d.RawHeaderSize = map.br.ReadInt32();
                d.RawSizeWithoutHeader = map.br.ReadInt32();
                // The resource reflexive is read straight after the four raw ints, 0x38 into the
                // entry, so these reads must stay in this order.
                Reflexive Resources = new Reflexive();
                Resources.Read(map, true);
                // Jumps to 0x54 for the six bounds floats, which the vertex packing in ExportBSP
                // and LoadBSP uses as the min and max per axis.
                map.br.BaseStream.Position = Blocks.Translation + (i * 176) + 0x54;
                d.Raw.MinX = map.br.ReadSingle();
                d.Raw.MaxX = map.br.ReadSingle();
                d.Raw.MinY = map.br.ReadSingle();
                d.Raw.MaxY = map.br.ReadSingle();
                d.Raw.MinZ = map.br.ReadSingle();
                d.Raw.MaxZ = map.br.ReadSingle();
                for (int a = 0; a < Resources.ChunkCount; a++)
                {
                    HaloMap.BSP.Resource r = new HaloMap.BSP.Resource();
                    // Resource entries are 0x10 bytes apart. The first 4 bytes of each are
                    // skipped.
                    map.br.BaseStream.Position = Resources.Translation + (a * 0x10) + 0x4;
                    r.PrimaryLocator = map.br.ReadInt16();
                    r.ChunkSize = map.br.ReadInt16();
                    r.Size = map.br.ReadInt32();
                    r.Offset = map.br.ReadInt32();
                    d.Resources.Add(r);
                }
                DetailObjects.Add(d);
            }
            // Permutations: reflexive at meta offset 312, with 200-byte entries.
            map.br.BaseStream.Position = Tag.MetaOffset + 312;
            Blocks.Read(map, true);
            for (int i = 0; i < Blocks.ChunkCount; i++)
            {
                BSPPermutation bsp = new BSPPermutation();
                map.br.BaseStream.Position = Blocks.Translation + (i * 200);
                // Three 16-bit counts at the start of the entry.
                bsp.VertexCount = map.br.ReadInt16();
                bsp.TriangleCount = map.br.ReadInt16();
                bsp.PartCount = map.br.ReadInt16();
                map.br.BaseStream.Position = Blocks.Translation + 24 + (i * 200);
                Reflexive Reflexive1 = new Reflexive();
                Reflexive1.Read(map, true);
                // Reads the chunks in turn from where the reflexive points. Each chunk
                // overwrites the same fields, so the last chunk's bounds are the ones kept, and
                // none are read when the count is zero.
                for (int n = 0; n < Reflexive1.ChunkCount; n++)
                {
                    map.br.BaseStream.Position = Reflexive1.Translation + n * 40;
                    bsp.XMin = map.br.ReadSingle();
                    bsp.XMax = map.br.ReadSingle();
                    bsp.YMin = map.br.ReadSingle();
                    bsp.YMax = map.br.ReadSingle();
                    bsp.ZMin = map.br.ReadSingle();
                    bsp.ZMax = map.br.ReadSingle();
                    bsp.UMin = map.br.ReadSingle();
                    bsp.UMax = map.br.ReadSingle();
                    bsp.VMin = map.br.ReadSingle();
                    bsp.VMax = map.br.ReadSingle();
                }
                // Raw fields sit 40 bytes into the entry, and the resource reflexive follows them
                // at 56.
                map.br.BaseStream.Position = Blocks.Translation + 40 + (i * 200);
                bsp.RawPointerOffset = (int)map.br.BaseStream.Position;
                bsp.RawOffset = map.br.ReadInt32();
                bsp.RawSize = map.br.ReadInt32();
                bsp.RawHeaderSize = map.br.ReadInt32();
                bsp.RawWithoutHeader = map.br.ReadInt32();
                Reflexive Reflexive2 = new Reflexive();
                Reflexive2.Read(map, true);
                for (int a = 0; a < Reflexive2.ChunkCount; a++)
                {
                    HaloMap.BSP.Resource r = new HaloMap.BSP.Resource();
                    // Permutation and water resource entries are 0x10 bytes apart, as for detail
                    // objects.
                    map.br.BaseStream.Position = Reflexive2.Translation + (a * 0x10) + 0x4;
                    r.PrimaryLocator = map.br.ReadInt16();
                    r.ChunkSize = map.br.ReadInt16();
                    r.Size = map.br.ReadInt32();
                    r.Offset = map.br.ReadInt32();
                    bsp.Resources.Add(r);
                }
                Permutations.Add(bsp);
            }
            // Water definitions at meta offset 532. The shader reference comes first, then 8
            // skipped bytes, then the raw fields and the resource reflexive, all read in sequence
            // from the entry start.
            map.br.BaseStream.Position = Tag.MetaOffset + 532;
            Blocks.Read(map, true);
            for(int i = 0; i < Blocks.ChunkCount; i++)
            {
                WaterDefinition wd = new WaterDefinition();
                map.br.BaseStream.Position = Blocks.Translation + (172 * i);
                wd.Shader.Read(map, true);
                map.br.BaseStream.Position += 8;
                wd.RawPointerOffset = (int)map.br.BaseStream.Position;
                wd.RawOffset = map.br.ReadInt32();
                wd.RawSize = map.br.ReadInt32();
                wd.RawHeaderSize = map.br.ReadInt32();
                wd.RawWithoutHeader = map.br.ReadInt32();
                Reflexive Reflexive2 = new Reflexive();
                Reflexive2.Read(map, true);
                for (int a = 0; a < Reflexive2.ChunkCount; a++)
                {
                    HaloMap.BSP.Resource r = new HaloMap.BSP.Resource();
                    map.br.BaseStream.Position = Reflexive2.Translation + (a * 0x10) + 0x4;
                    r.PrimaryLocator = map.br.ReadInt16();
                    r.ChunkSize = map.br.ReadInt16();
                    r.Size = map.br.ReadInt32();
                    r.Offset = map.br.ReadInt32();
                    wd.Resources.Add(r);
                }
                WaterDefinitions.Add(wd);
            }
            // Decorators at meta offset 564. Only the cache block reflexive, 0x10 into each
            // 48-byte entry, is read. Each cache block is 44 bytes, with its four raw ints at the
            // start.
            map.br.BaseStream.Position = Tag.MetaOffset + 564;
            Blocks.Read(map, true);
            for (int i = 0; i < Blocks.ChunkCount; i++)
            {
                Decorator d = new Decorator();
                map.br.BaseStream.Position = Blocks.Translation + (i * 48) + 0x10;
                Reflexive Reflexive2 = new Reflexive();
                Reflexive2.Read(map, true);
                for (int a = 0; a < Reflexive2.ChunkCount; a++)
                {
                    CacheBlock cb = new CacheBlock();
                    map.br.BaseStream.Position = Reflexive2.Translation + (a * 44);
                    cb.RawPointerOffset = (int)map.br.BaseStream.Position;
                    cb.RawOffset = map.br.ReadInt32();
                    cb.RawSize = map.br.ReadInt32();
                    cb.RawHeaderSize = map.br.ReadInt32();
                    cb.RawWithoutHeader = map.br.ReadInt32();
                    d.CacheBlocks.Add(cb);
                }
                Decorators.Add(d);
            }
        }
        /// <summary>
        /// Writes one .raw and one .meta file per detail object into the DetailObjects subfolder,
        /// and each permutation's raw into the Permutations subfolder, making both.
        /// FileMode.Create overwrites existing files.
        /// </summary>
        public void ExportBSP(Map map, string Path)
        {
            Directory.CreateDirectory(Path + "\\DetailObjects");
            Directory.CreateDirectory(Path + "\\Permutations");

            for (int i = 0; i < DetailObjects.Count; i++ )
            {
                // Writes in order: a header int, the raw size without header, 0x70 zero bytes, a
                // marker int and a zero int. Then come the part triples, indices, vertices, UVs
                // and normals, with a marker after each list and a second marker before the
                // vertices.
                BinaryWriter bw = new BinaryWriter(new FileStream(Path + "\\DetailObjects\\" + "Block[" + i.ToString() + "].raw", FileMode.Create, FileAccess.Write, FileShare.Write));
                // If writing fails, the finally closes whichever writer bw refers to at that
                // moment.
                try
                {
                bw.Write((int)0x626C6B68);
                bw.Write(DetailObjects[i].RawSizeWithoutHeader);
                bw.Write(new byte[(0x70)]);
                bw.Write((int)0x72737263);
                bw.Write((int)0);
                // The loops run over Raw.IndiceCount and Raw.VerticeCount, so Raw must be filled,
                // as LoadBSP does, before export. The part loop also uses IndiceCount.
                for(int a = 0; a < DetailObjects[i].Raw.IndiceCount; a++)
                {
                    bw.Write(DetailObjects[i].Raw.Mesh.ShaderNumber[a]);
                    bw.Write(DetailObjects[i].Raw.Mesh.IndiceStart[a]);
                    bw.Write(DetailObjects[i].Raw.Mesh.IndiceCount[a]);
                }
                bw.Write((int)0x72737263);
                for (int a = 0; a < DetailObjects[i].Raw.IndiceCount; a++)
                {
                    bw.Write(DetailObjects[i].Raw.Indices.Indice[a]);
                }
                bw.Write((int)0x72737263);
                bw.Write((int)0x72737263);
                for (int a = 0; a < DetailObjects[i].Raw.VerticeCount; a++)
                {
                    // Each axis is packed against that object's own bounds, giving floats in
                    // -32768..32767 when the coordinate lies inside them.
                    bw.Write(CompressVertice(DetailObjects[i].Raw.Vertices.Vertice[a].X, DetailObjects[i].Raw.MinX, DetailObjects[i].Raw.MaxX));
                    bw.Write(CompressVertice(DetailObjects[i].Raw.Vertices.Vertice[a].Y, DetailObjects[i].Raw.MinY, DetailObjects[i].Raw.MaxY));
                    bw.Write(CompressVertice(DetailObjects[i].Raw.Vertices.Vertice[a].Z, DetailObjects[i].Raw.MinZ, DetailObjects[i].Raw.MaxZ));
                }
                bw.Write((int)0x72737263);
                for (int a = 0; a < DetailObjects[i].Raw.VerticeCount; a++)
                {
                    // UVs use a fixed -1..1 range: 0 packs to -0.5 and 1 packs to 32767.
                    bw.Write(CompressVertice(DetailObjects[i].Raw.UVData.UVs[a].X, -1.0F, 1.0F));
                    bw.Write(CompressVertice(DetailObjects[i].Raw.UVData.UVs[a].Y, -1.0F, 1.0F));
                }
                bw.Write((int)0x72737263);
                for (int a = 0; a < DetailObjects[i].Raw.VerticeCount; a++)
                {
                    // One int per vector, in normal, binormal, tangent order.
                    bw.Write(CompressNormal(DetailObjects[i].Raw.Normals.Normals[a]));
                    bw.Write(CompressNormal(DetailObjects[i].Raw.Normals.Binormals[a]));
                    bw.Write(CompressNormal(DetailObjects[i].Raw.Normals.Tangents[a]));
                }
                bw.Write((int)0x72737263);
                bw.Close();
                // The meta file gets each resource's four fields back to back, with no count or
                // header.
                bw = new BinaryWriter(new FileStream(Path + "\\DetailObjects\\" + "Block[" + i.ToString() + "].meta", FileMode.Create, FileAccess.Write, FileShare.Write));
                for(int a = 0; a < DetailObjects[i].Resources.Count; a++)
                {
                    bw.Write(DetailObjects[i].Resources[a].PrimaryLocator);
                    bw.Write(DetailObjects[i].Resources[a].ChunkSize);
                    bw.Write(DetailObjects[i].Resources[a].Size);
                    bw.Write(DetailObjects[i].Resources[a].Offset);
                }
                bw.Close();
                }
                finally { bw.Close(); }
            }
            for (int i = 0; i < Permutations.Count; i++)
            {
                // Permutations are copied as raw bytes with no header or markers: RawSize bytes
                // from the resolved offset.
                BinaryWriter bw = new BinaryWriter(new FileStream(Path + "\\Permutations\\" + "Block[" + i.ToString() + "].raw", FileMode.Create, FileAccess.Write, FileShare.Write));
                // The raw as the map stores it, from this map or the one its offset names.
                int Offset = Permutations[i].RawOffset;
                BinaryReader br = map.OpenMap(RawData.RawLocator(ref Offset));
                br.BaseStream.Position = Offset;
                bw.Write(br.ReadBytes(Permutations[i].RawSize));
                // The map's own reader is left open; only a reader opened for another map is
                // closed.
                if (br != map.br)
                    br.Close();
                bw.Close();
            }
            Tag t = map.GetSky();

        }
        /// <summary>
        /// Reads detail object Index's raw block, laid out as ExportBSP writes it, into its Raw. The
        /// counts come from its meta: FaceCount index entries (and as many parts), VertexCount
        /// vertices.
        /// </summary>
        public void LoadBSP(Map map, int Index)
        {
            // Index must be within DetailObjects, and Read must have run so the counts, bounds and
            // RawOffset are set.
            DetailObject d = DetailObjects[Index];
            int Offset = d.RawOffset;
            // As in ExportBSP, RawLocator may change Offset to a position in the map that OpenMap
            // returns.
            BinaryReader br = map.OpenMap(RawData.RawLocator(ref Offset));
            // Skips the header int, the size, the 0x70 zero bytes, a marker and the zero int.
            br.BaseStream.Position = Offset + 8 + 0x70 + 8;
            // The lists are made anew, so loading again does not add the geometry twice.
            d.Raw.Mesh = new DetailObjectMesh(); d.Raw.Indices = new DetailObjectIndices(); d.Raw.Vertices = new DetailObjectVertices();
            d.Raw.UVData = new DetailObjectUVs(); d.Raw.Normals = new DetailObjectNormals();
            d.Raw.IndiceCount = d.FaceCount;
            d.Raw.VerticeCount = d.VertexCount;
            for (int a = 0; a < d.Raw.IndiceCount; a++)
            {
                d.Raw.Mesh.ShaderNumber.Add(br.ReadInt16());
                d.Raw.Mesh.IndiceStart.Add(br.ReadInt16());
                d.Raw.Mesh.IndiceCount.Add(br.ReadInt16());
            }
            // Skips the marker after the parts.
            br.BaseStream.Position += 4;
            for (int a = 0; a < d.Raw.IndiceCount; a++)
            {
                d.Raw.Indices.Indice.Add(br.ReadUInt16());
            }
            // Skips the two markers before the vertices.
            br.BaseStream.Position += 8;
            for (int a = 0; a < d.Raw.VerticeCount; a++)
            {
                // A stored -32768 unpacks to MinX, and 32767 unpacks to MaxX.
                float X = DecompressVertice(br.ReadSingle(), d.Raw.MinX, d.Raw.MaxX);
                float Y = DecompressVertice(br.ReadSingle(), d.Raw.MinY, d.Raw.MaxY);
                float Z = DecompressVertice(br.ReadSingle(), d.Raw.MinZ, d.Raw.MaxZ);
                d.Raw.Vertices.Vertice.Add(new Vector3(X, Y, Z));
            }
            br.BaseStream.Position += 4;
            for (int a = 0; a < d.Raw.VerticeCount; a++)
            {
                // The same -1..1 range ExportBSP packs with.
                Vector2 uv = new Vector2();
                uv.X = DecompressVertice(br.ReadSingle(), -1.0F, 1.0F);
                uv.Y = DecompressVertice(br.ReadSingle(), -1.0F, 1.0F);
                d.Raw.UVData.UVs.Add(uv);
            }
            br.BaseStream.Position += 4;
            for (int a = 0; a < d.Raw.VerticeCount; a++)
            {
                // The order matches the triple ExportBSP writes.
                d.Raw.Normals.Normals.Add(DecompressNormal(br.ReadInt32()));
                d.Raw.Normals.Binormals.Add(DecompressNormal(br.ReadInt32()));
                d.Raw.Normals.Tangents.Add(DecompressNormal(br.ReadInt32()));
            }
            // Closed only when it is not the map's own reader.
            if (br != map.br)
                br.Close();
        }
        /// <summary>
        /// Writes only "v" and "vn" lines to OBJ text. No faces or texture coordinates are written.
        /// Numbers are written in the invariant culture, with a point as the decimal separator.
        /// </summary>
        public void Extract(Map map, string Path)
        {
            // Each object gets its own DetailObject[i].obj file in Path, overwritten if present.
            // The vertices come from Raw, so LoadBSP must have filled them.
            for (int i = 0; i < DetailObjects.Count; i++)
            {
                StreamWriter f = new StreamWriter(Path + "\\" + "DetailObject[" + i.ToString() + "].obj");
                for (int a = 0; a < DetailObjects[i].Raw.Vertices.Vertice.Count; a++)
                {
                    f.WriteLine("v " + DetailObjects[i].Raw.Vertices.Vertice[a].X.ToString(CultureInfo.InvariantCulture) + " " + DetailObjects[i].Raw.Vertices.Vertice[a].Y.ToString(CultureInfo.InvariantCulture) + " " + DetailObjects[i].Raw.Vertices.Vertice[a].Z.ToString(CultureInfo.InvariantCulture));
                }
                // Normals are written after all vertices, one vn line per normal.
                for (int a = 0; a < DetailObjects[i].Raw.Normals.Normals.Count; a++)
                {
                    f.WriteLine("vn " + DetailObjects[i].Raw.Normals.Normals[a].X.ToString(CultureInfo.InvariantCulture) + " " + DetailObjects[i].Raw.Normals.Normals[a].Y.ToString(CultureInfo.InvariantCulture) + " " + DetailObjects[i].Raw.Normals.Normals[a].Z.ToString(CultureInfo.InvariantCulture));
                }
                f.Close();
            }
        }
        /// <summary>
        /// Unpacks the layout CompressNormal builds: bits 0-9 hold the X magnitude, bit 10 the X
        /// sign, bits 11-20 Y, bit 21 the Y sign, bits 22-30 Z and bit 31 the Z sign. A set sign
        /// bit subtracts 1 from the 0..1 magnitude. For example, X bits 511 with the sign set give
        /// 511/1023 - 1, about -0.5005.
        /// </summary>
        public static Vector3 DecompressNormal(int compressednormal)
        {
            byte XNegativeBit = (byte)((compressednormal >> 10) & 1);
            byte YNegativeBit = (byte)((compressednormal >> 21) & 1);
            // Shifting a negative int right by 31 gives -1, and the & 1 turns that into 1.
            byte ZNegativeBit = (byte)((compressednormal >> 31) & 1);

            float Xvalue = (compressednormal & 0x3ff);
            Xvalue = Xvalue / 1023;
            float Yvalue = (compressednormal >> 11) & 0x3ff;
            Yvalue = Yvalue / 1023;
            float Zvalue = (compressednormal >> 22) & 0x1ff;
            Zvalue = Zvalue / 511;
            Zvalue = ZNegativeBit == 1 ? Zvalue - 1 : Zvalue;
            Yvalue = YNegativeBit == 1 ? Yvalue - 1 : Yvalue;
            Xvalue = XNegativeBit == 1 ? Xvalue - 1 : Xvalue;

            Vector3 vector = new Vector3(Xvalue, Yvalue, Zvalue);
            return vector;
        }
        /// <summary>
        /// Reverses the byte order, so 0x11223344 becomes 0x44332211. The last term masks after
        /// shifting, so a set top bit does not spread into the result.
        /// </summary>
        private static int INT_little_endian_TO_big_endian(int i)
        {
            return ((i&0xFF)<<24)+((i&0xFF00)<<8)+((i&0xFF0000)>>8)+((i>>24)&0xFF);
        }
        /// <summary>
        /// A negative component is stored as 1 plus its value, with the sign bit set. For X, -0.5
        /// becomes 0.5, then (int)(0.5 * 1023) = 511. Z has only 9 bits, so it is scaled by 511.
        /// Components are truncated, not rounded.
        /// </summary>
        public static int CompressNormal(Vector3 normal)
        {
            int XNegativeBit = normal.X < 0 ? 1 : 0;
            int YNegativeBit = normal.Y < 0 ? 1 : 0;
            int ZNegativeBit = normal.Z < 0 ? 1 : 0;

            normal.X = normal.X < 0 ? 1 - -normal.X : normal.X;
            normal.Y = normal.Y < 0 ? 1 - -normal.Y : normal.Y;
            normal.Z = normal.Z < 0 ? 1 - -normal.Z : normal.Z;

            int Xvalue = (int)(normal.X * 1023);
            int Yvalue = (int)(normal.Y * 1023);
            int Zvalue = (int)(normal.Z * 511);
            // The fields do not overlap, so OR-ing them gives the packed int.
            int CompressedNormal = (ZNegativeBit << 31) | (Zvalue << 22) | (YNegativeBit << 21) | (Yvalue << 11) | (XNegativeBit << 10) | Xvalue;
            return CompressedNormal;
        }
        /// <summary>
        /// Maps -32768..32767 linearly to min..max. A stored -0.5 with min 0 and max 10 gives
        /// 32767.5/65535 * 10 = 5.
        /// </summary>
        public static float DecompressVertice(float input, float min, float max)
        {
            float value = (input + 32768) / 65535f;
            float output = (value * (max - min)) + min;
            return output;
        }
        /// <summary>
        /// Inverse of DecompressVertice: 5 in 0..10 gives 0.5 * 65535 - 32768 = -0.5. When max
        /// equals min, the float division is by zero and gives infinity or NaN instead of throwing.
        /// </summary>
        public static float CompressVertice(float input, float min, float max)
        {
            float value = input - min;
            value /= (max - min);
            value *= 65535;
            value -= 32768;
            return value;
        }
    }
}
namespace HaloMap.Models
{
    /// <summary>
    /// BoneIndex and Weight are parallel: the weight at a position belongs to the bone index at the
    /// same position.
    /// </summary>
    public class BoneInfo
    {
        public List<int> BoneIndex = new List<int>();
        public List<float> Weight = new List<float>();
    }

    /// <summary>
    /// Unpacks a block's positions and per-vertex bone data. Bones gets one entry per vertex only
    /// for ChunkSize 0x6, 0x8 and 0xC. 0x7 and other values add none, so Bones can then be shorter
    /// than Verts.
    /// </summary>
    public class VerticeBlock : ModelResourceBlock
    {
        public List<Vector3> Verts = new List<Vector3>();
        public List<BoneInfo> Bones = new List<BoneInfo>();

        /// <summary>
        /// Calls the one-argument Read inherited from ModelResourceBlock. The four-argument
        /// overload uses this.Offset and this.ChunkSize afterwards.
        /// </summary>
        public VerticeBlock(BinaryReader br)
        {
            Read(br);
        }
        public void Read(BinaryReader br, BoundingBox bb, int Offset, int VertCount)
        {
            // Offset is the base that the block's own Offset is relative to. Vertices are read
            // back to back: after the three floats, only the bone bytes named by ChunkSize are
            // consumed, none for 0x6 and 0x7, one for 0xC and two for 0x8.
            br.BaseStream.Position = Offset + this.Offset;
            for (int i = 0; i < VertCount; i++)
            {
                Vector3 v = new Vector3();

                v.X = Model.DecompressVertice(br.ReadSingle(), bb.XMin, bb.XMax);
                v.Y = Model.DecompressVertice(br.ReadSingle(), bb.YMin, bb.YMax);
                v.Z = Model.DecompressVertice(br.ReadSingle(), bb.ZMin, bb.ZMax);
                Verts.Add(v);
                switch (this.ChunkSize)
                {
                    // No bone data is read, and every vertex gets bone 0 at full weight.
                    case 0x6:
                        BoneInfo n = new BoneInfo();
                        n.BoneIndex.Add(0);
                        n.Weight.Add(1.0f);
                        Bones.Add(n);
                        break;
                    // Stride 0x8 has two bone index bytes. A second index of 0 adds one BoneInfo
                    // with the first index; otherwise the vertex's one BoneInfo holds both.
                    case 0x8:
                        BoneInfo n2 = new BoneInfo();
                        n2.BoneIndex.Add((int)br.ReadByte());
                        n2.Weight.Add(1.0f);
                        byte BoneIndex2 = br.ReadByte();
                        if (BoneIndex2 == 0)
                        {
                            Bones.Add(n2);
                        }
                        else
                        {
                            n2.BoneIndex.Add(BoneIndex2);
                            n2.Weight.Add(1.0f);

                            n2.Weight[0] = 1.0f;
                            Bones.Add(n2);
                        }
                        break;
                    // One bone index byte, with weight 0.99.
                    case 0xC:
                        BoneInfo n5 = new BoneInfo();
                        n5.BoneIndex.Add((int)br.ReadByte());
                        n5.Weight.Add(0.99F);
                        Bones.Add(n5);
                        break;
                    case 0x7:

                        break;
                }
            }
        }
    }

    /// <summary>
    /// Unpacks UVs against the X and Y bounds of bb and wraps each into the 0..1 range.
    /// </summary>
    public class UVData : ModelResourceBlock
    {
        public List<Vector2> UVs = new List<Vector2>();
        public UVData(BinaryReader br)
        {
            Read(br);
        }
        public void Read(BinaryReader br, BoundingBox bb, int Offset, int VertCount)
        {
            br.BaseStream.Position = Offset + this.Offset;
            for(int i = 0; i < VertCount; i++)
            {
                Vector2 x = new Vector2();
                // The % keeps only the fractional part, and the sign of the result follows the
                // sign of the unpacked value; a negative fraction is wrapped into 0..1.
                x.X = (Model.DecompressVertice(br.ReadSingle(), bb.XMin, bb.XMax) % 1);
                // For example, -0.25 becomes 0.75, and 1.25 is already 0.25 after the %. Exactly
                // 1.0 becomes 0.
                if (x.X < 0)
                {
                    x.X = 1 + x.X;
                }
                x.Y = (Model.DecompressVertice(br.ReadSingle(), bb.YMin, bb.YMax) % 1);
                if (x.Y < 0)
                {
                    x.Y = 1 + x.Y;
                }
                UVs.Add(x);
            }
        }
    }

    /// <summary>
    /// Reads three packed ints per vertex, normal then binormal then tangent, so each vertex takes
    /// 12 bytes and the three lists stay the same length.
    /// </summary>
    public class NormalBlock : ModelResourceBlock
    {
        public List<Vector3> Normals = new List<Vector3>();
        public List<Vector3> Binormals = new List<Vector3>();
        public List<Vector3> Tangents = new List<Vector3>();

        /// <summary>
        /// As in VerticeBlock, the base one-argument Read runs first so that this.Offset is
        /// available to the overload below.
        /// </summary>
        public NormalBlock(BinaryReader br)
        {
            Read(br);
        }
        public void Read(BinaryReader br, int Offset, int VertCount)
        {
            br.BaseStream.Position = Offset + this.Offset;
            for (int i = 0; i < VertCount; i++)
            {
                Normals.Add(Model.DecompressNormal(br.ReadInt32()));
                Binormals.Add(Model.DecompressNormal(br.ReadInt32()));
                Tangents.Add(Model.DecompressNormal(br.ReadInt32()));
            }
        }
    }

}
