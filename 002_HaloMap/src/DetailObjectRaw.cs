using System.Collections.Generic;
using Microsoft.DirectX;

namespace HaloMap.BSP
{
    /// <summary>
    /// A detail object's geometry. The bounds come from its meta (Bsp.Read); the rest is read
    /// from its raw block by Bsp.LoadBSP and written back by Bsp.ExportBSP.
    /// </summary>
    public class DetailObjectRaw
    {
        public float MinX;
        public float MaxX;
        public float MinY;
        public float MaxY;
        public float MinZ;
        public float MaxZ;
        public int IndiceCount;
        public int VerticeCount;
        public DetailObjectMesh Mesh = new DetailObjectMesh();
        public DetailObjectIndices Indices = new DetailObjectIndices();
        public DetailObjectVertices Vertices = new DetailObjectVertices();
        public DetailObjectUVs UVData = new DetailObjectUVs();
        public DetailObjectNormals Normals = new DetailObjectNormals();
    }

    /// <summary>
    /// The parts: entry n of each list belongs to part n.
    /// </summary>
    public class DetailObjectMesh
    {
        public List<short> ShaderNumber = new List<short>();
        public List<short> IndiceStart = new List<short>();
        public List<short> IndiceCount = new List<short>();
    }

    public class DetailObjectIndices
    {
        public List<ushort> Indice = new List<ushort>();
    }

    public class DetailObjectVertices
    {
        public List<Vector3> Vertice = new List<Vector3>();
    }

    public class DetailObjectUVs
    {
        public List<Vector2> UVs = new List<Vector2>();
    }

    public class DetailObjectNormals
    {
        public List<Vector3> Normals = new List<Vector3>();
        public List<Vector3> Binormals = new List<Vector3>();
        public List<Vector3> Tangents = new List<Vector3>();
    }
}
