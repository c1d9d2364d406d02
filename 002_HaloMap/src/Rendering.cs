using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace HaloMap
{
    /// <summary>
    /// The vertex Model.DrawMeshes and Rendering.MakeMesh fill: position, normal, diffuse and
    /// specular colours, one texture coordinate pair.
    /// </summary>
    public struct HaloVertex
    {
        public Vector3 Position;
        public Vector3 Normal;
        public int diffuse;
        public int specular;
        public float Tu0;
        public float Tv0;

        public static readonly VertexFormats FVF = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Diffuse | VertexFormats.Specular | VertexFormats.Texture1;
    }

    public static class Rendering
    {
        /// <summary>
        /// Puts the block's vertices in a vertex buffer of their own and makes a mesh drawing them
        /// as one triangle strip (VertexCount - 2 triangles).
        /// </summary>
        public static Mesh MakeMesh(ref ModelMetaBlock meta, ref Device device)
        {
            VertexBuffer vb = new VertexBuffer(typeof(HaloVertex), meta.VertexCount, device, Usage.WriteOnly, HaloVertex.FVF, Pool.Managed);
            HaloVertex[] verts = (HaloVertex[])vb.Lock(0, LockFlags.None);
            for (int i = 0; i < meta.VertexCount; i++)
            {
                verts[i].Position = meta.RawData.Vertices.Verts[i];
                verts[i].Normal = meta.RawData.Normals.Normals[i];
                verts[i].Tu0 = meta.RawData.UVData.UVs[i].X;
                verts[i].Tv0 = meta.RawData.UVData.UVs[i].Y;
                verts[i].diffuse = 1;
                verts[i].specular = 1;
            }
            vb.Unlock();
            return new Mesh(meta.VertexCount - 2, vb, device);
        }
    }
}
