/*
 * Plain data records for BSP raw data. DetailObject and BSPPermutation each keep where a raw
 * block's offset field sits (RawPointerOffset), the block's offset and sizes, element counts and a
 * list of Resource entries; BSPPermutation adds X, Y, Z, U and V bounds.
 */
using System.Collections.Generic;

namespace HaloMap.BSP
{
    public class DetailObject
    {
        public int VertexCount;
        public int FaceCount;
        public int RawPointerOffset;
        public int RawOffset;
        public int RawSize;
        public int RawHeaderSize;
        public int RawSizeWithoutHeader;
        public DetailObjectRaw Raw = new DetailObjectRaw();
        public List<Resource> Resources = new List<Resource>();
    }

    public class BSPPermutation
    {
        public short VertexCount;
        public short TriangleCount;
        public short PartCount;
        public float XMin, XMax, YMin, YMax, ZMin, ZMax, UMin, UMax, VMin, VMax;
        public int RawPointerOffset;
        public int RawOffset;
        public int RawSize;
        public int RawHeaderSize;
        public int RawWithoutHeader;
        public List<Resource> Resources = new List<Resource>();
    }

    /// <summary>
    /// One 16-byte raw resource entry; Lightmap.Read fills it from bytes 4 to 15 of each entry.
    /// </summary>
    public class Resource
    {
        public short PrimaryLocator;
        public short ChunkSize;
        public int Size;
        public int Offset;
    }
}
