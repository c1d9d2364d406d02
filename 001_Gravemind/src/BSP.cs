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
    }

    /// <summary>
    /// Uses the same four raw ints and resource list as the lightmap blocks, plus counts.
    /// </summary>
    public class BSPPermutation
    {
        public short VertexCount;
        public short TriangleCount;
        public short PartCount;
        public int RawPointerOffset;
        public int RawOffset;
        public int RawSize;
        public int RawHeaderSize;
        public int RawWithoutHeader;
        public List<Resource> Resources = new List<Resource>();
    }

    /// <summary>
    /// Read from a 16-byte entry starting at its fifth byte, in field order.
    /// </summary>
    public class Resource
    {
        public short PrimaryLocator;
        public short SecondaryLocator;
        public int ResourceSize;
        public int ResourceOffset;
    }
}
