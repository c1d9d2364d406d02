using System.IO;
using HaloMap.Models;

namespace HaloMap
{
    /// <summary>
    /// Ten floats in this order, as Model reads them through its bounding box reflexive: the
    /// position range, then the texture coordinate range.
    /// </summary>
    public class BoundingBox
    {
        public float XMin;
        public float XMax;
        public float YMin;
        public float YMax;
        public float ZMin;
        public float ZMax;
        public float UMin;
        public float UMax;
        public float VMin;
        public float VMax;

        public void Read(Map map)
        {
            XMin = map.br.ReadSingle();
            XMax = map.br.ReadSingle();
            YMin = map.br.ReadSingle();
            YMax = map.br.ReadSingle();
            ZMin = map.br.ReadSingle();
            ZMax = map.br.ReadSingle();
            UMin = map.br.ReadSingle();
            UMax = map.br.ReadSingle();
            VMin = map.br.ReadSingle();
            VMax = map.br.ReadSingle();
        }
    }

    public class ModelRawData
    {
        public VerticeBlock Vertices;
        public UVData UVData;
        public NormalBlock Normals;
    }

    /// <summary>
    /// One 92-byte section entry: VertexCount at +0; raw offset, raw size, raw header size and size
    /// without header at +56; then the resources reflexive at +72, whose first three 16-byte
    /// entries describe the vertices, texture coordinates and normals in the raw block.
    /// </summary>
    public class ModelMetaBlock
    {
        public int VertexCount;
        public ModelRawData RawData = new ModelRawData();

        public void Read(Map map, BoundingBox bb)
        {
            int Start = (int)map.br.BaseStream.Position;
            VertexCount = map.br.ReadInt32();
            map.br.BaseStream.Position = Start + 56;
            int Offset = map.br.ReadInt32();
            map.br.BaseStream.Position += 4;
            int HeaderSize = map.br.ReadInt32();
            map.br.BaseStream.Position += 4;
            Reflexive Resources = new Reflexive();
            Resources.Read(map, true);
            map.br.BaseStream.Position = Resources.Translation;
            RawData.Vertices = new VerticeBlock(map.br);
            RawData.UVData = new UVData(map.br);
            RawData.Normals = new NormalBlock(map.br);

            // Texture coordinates unpack against the box's U and V ranges.
            BoundingBox uv = new BoundingBox();
            uv.XMin = bb.UMin;
            uv.XMax = bb.UMax;
            uv.YMin = bb.VMin;
            uv.YMax = bb.VMax;
            // The resource offsets count from the end of the raw block's header.
            BinaryReader br = map.OpenMap(HaloMap.RawData.RawLocator(ref Offset));
            RawData.Vertices.Read(br, bb, Offset + HeaderSize, VertexCount);
            RawData.UVData.Read(br, uv, Offset + HeaderSize, VertexCount);
            RawData.Normals.Read(br, Offset + HeaderSize, VertexCount);
            if (br != map.br)
                br.Close();
        }
    }
}

namespace HaloMap.Models
{
    /// <summary>
    /// A 16-byte resource entry: 4 bytes skipped, a short locator, ChunkSize, Size, then Offset
    /// (from the end of the raw header).
    /// </summary>
    public class ModelResourceBlock
    {
        public short ChunkSize;
        public int Size;
        public int Offset;

        public void Read(BinaryReader br)
        {
            br.BaseStream.Position += 6;
            ChunkSize = br.ReadInt16();
            Size = br.ReadInt32();
            Offset = br.ReadInt32();
        }
    }
}
