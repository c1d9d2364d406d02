/*
 * Reads a model's bounding box and sections from the selected tag and draws them with Direct3D.
 * The constructor follows the reflexive at meta offset 20 to the bounding box, and the one at 36
 * to 92-byte section entries, each read with that box. DrawMeshes copies every section's
 * positions, UVs and normals into one vertex buffer and draws a mesh per section from it. The
 * static helpers convert 16-bit vertex values and packed 32-bit normals.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;
namespace HaloMap
{
    public class Model
    {
        public BoundingBox BoundingBox = new BoundingBox();
        public List<ModelMetaBlock> Model1 = new List<ModelMetaBlock>();
        public Model(Map map)
        {
            map.br.BaseStream.Position = map.SelectedTag.MetaOffset + 20;
            Reflexive r = new Reflexive();
            r.Read(map,true);
            map.br.BaseStream.Position = r.Translation;
            BoundingBox.Read(map);
            map.br.BaseStream.Position = map.SelectedTag.MetaOffset + 36;
            Reflexive r2 = new Reflexive();
            r2.Read(map,true);
            for (int i = 0; i < r2.ChunkCount; i++)
            {
                map.br.BaseStream.Position = r2.Translation + i * 92;
                ModelMetaBlock del = new ModelMetaBlock();
                del.Read(map,BoundingBox);
                Model1.Add(del);
            }
        }
        public void DrawMeshes(ref Device device)
        {
            // VertCount sums the vertices read for each section to size the shared buffer.
            int VertCount = 0;
            int x = 0;
            for (; x < Model1.Count; x++)
                VertCount += Model1[x].RawData.Vertices.Verts.Count;
            Mesh[] mOut = new Mesh[Model1.Count];
            VertexBuffer VBuffer = new VertexBuffer(typeof(HaloVertex),
            VertCount,
            device,
            Usage.WriteOnly,
            HaloVertex.FVF,
            Pool.Managed);
            // Lock returns the buffer as a HaloVertex array; writes go straight into it until
            // Unlock.
            HaloVertex[] vBuffer = (HaloVertex[])VBuffer.Lock(0, LockFlags.None);
            device.VertexFormat = HaloVertex.FVF;
            // Each section's vertices follow the previous section's in the shared buffer.
            int Start = 0;
            for (int i = 0; i < Model1.Count; i++)
            {
                x = 0;
                for (; (x < Model1[i].VertexCount); x++)
                {
                    vBuffer[Start + x].Position = new Microsoft.DirectX.Vector3(Model1[i].RawData.Vertices.Verts[x].X, Model1[i].RawData.Vertices.Verts[x].Y, Model1[i].RawData.Vertices.Verts[x].Z);
                    vBuffer[Start + x].Tu0 = Model1[i].RawData.UVData.UVs[x].X;
                    vBuffer[Start + x].Tv0 = Model1[i].RawData.UVData.UVs[x].Y;
                    vBuffer[Start + x].Normal = new Microsoft.DirectX.Vector3(Model1[i].RawData.Normals.Normals[x].X, Model1[i].RawData.Normals.Normals[x].Y, Model1[i].RawData.Normals.Normals[x].Z);
                    vBuffer[Start + x].specular =1;
                    vBuffer[Start + x].diffuse =1;
                }
                // Here x equals the section's VertexCount, so the next section starts right after
                // it. Example: sections of 100 and 50 vertices put the second one at 100.
                Start += x;
                ModelMetaBlock meta = Model1[i];
                mOut[i] = Rendering.MakeMesh(ref meta,ref device);
            }
            VBuffer.Unlock();
            device.RenderState.FillMode = FillMode.Solid;
            device.SetStreamSource(0, VBuffer, 0);
            x = 0;
            // Each section's mesh holds its faces in its own subset 0. The meshes and the buffer
            // are made afresh on every call, so each is released once drawn.
            for (; x < Model1.Count; x++)
            {
                mOut[x].DrawSubset(0);
                mOut[x].Dispose();
            }
            VBuffer.Dispose();
        }
        /// <summary>
        /// Maps a signed 16-bit value onto [min, max]: -32768 gives min and 32767 gives max.
        /// Example: with min -2 and max 2, an input of 0 gives 32768 / 65535 * 4 - 2, about
        /// 0.00003.
        /// </summary>
        public static float DecompressVertice(float input, float min, float max)
        {
            float normalized = (input + 32768) / 65535;
            float output = normalized * (max - min) + min;
            return output;
        }
        /// <summary>
        /// Inverse of DecompressVertice: min gives -32768 and max gives 32767, with no rounding or
        /// clamping. If max equals min, the division yields NaN or infinity.
        /// </summary>
        public static float CompressVertice(float input, float min, float max)
        {
            float output = (65535 * ((input - min) / (max - min))) - 32768;
            return output;
        }
        /// <summary>
        /// Bits 0-9, 11-20 and 22-30 hold the x, y and z magnitudes, with z using 9 bits. Bits 10,
        /// 21 and 31 flag a component stored as 1 + value, which then has 1 subtracted. Example: an
        /// x field of 767 with its flag set gives 767 / 1023 - 1, about -0.25.
        /// </summary>
        public static Microsoft.DirectX.Vector3 DecompressNormal(Int32 compressednormal)
        {
            byte i = (byte)((compressednormal >> 10) & 0x01);
            byte j = (byte)((compressednormal >> 21) & 0x01);
            byte k = (byte)((compressednormal >> 31) & 0x01);

            float x = (compressednormal & 0x3ff);
            x /= 1023f;
            float y = ((compressednormal >> 11) & 0x3ff);
            y /= 1023f;
            float z = ((compressednormal >> 22) & 0x1ff);
            z /= 511f;
            z = k == 1 ? z - 1 : z;
            y = j == 1 ? y - 1 : y;
            x = i == 1 ? x - 1 : x;
            Microsoft.DirectX.Vector3 test = new Microsoft.DirectX.Vector3(x, y, z);
            return test;
        }
        /// <summary>
        /// Reverses the byte order, so 0x11223344 becomes 0x44332211. The masks keep the four parts
        /// from overlapping, so adding them equals OR-ing them.
        /// </summary>
        static int INT_little_endian_TO_big_endian(int i)
        {
            return
                ((i & 0x000000ff) << 24) +
                ((i & 0x0000ff00) << 8) +
                ((i & 0x00ff0000) >> 8) +
                ((i >> 24) & 0x000000ff);
        }
        /// <summary>
        /// Inverse of DecompressNormal: a negative component c is stored as 1 + c with its flag
        /// set, then scaled by 1023 (z by 511) and truncated. Example: X = -0.25 stores 767 with
        /// flag 1. Components must lie in [-1, 1], or their fields spill into the neighbouring
        /// bits.
        /// </summary>
        public static Int32 CompressNormal(Microsoft.DirectX.Vector3 normal)
        {
            int isnegativeX = normal.X < 0f ? 1 : 0;
            int isnegativeY = normal.Y < 0f ? 1 : 0;
            int isnegativeZ = normal.Z < 0f ? 1 : 0;
            normal.X = normal.X < 0f ? 1f - -normal.X : normal.X;
            normal.Y = normal.Y < 0f ? 1f - -normal.Y : normal.Y;
            normal.Z = normal.Z < 0f ? 1f - -normal.Z : normal.Z;
            int intnormalx = (int)(normal.X * 1023f);
            int intnormaly = (int)(normal.Y * 1023f);
            int intnormalz = (int)(normal.Z * 511f);
            int output = (isnegativeZ << 31) | (intnormalz << 22) | (isnegativeY << 21) | (intnormaly << 11) | (isnegativeX << 10) | (intnormalx);
            return output;
        }
    }
}
