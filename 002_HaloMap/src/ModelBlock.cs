/*
 * Holds a model block's offsets, sizes, raw location and resource list, with no behaviour.
 */
using System.Collections.Generic;

using HaloMap.BSP;

namespace HaloMap
{
    public class ModelBlock
    {
        public int Offset;
        public int Size;
        public int HeaderSize;
        public int DataSize;
        public int Pointer;
        public RawLocation RawLocation;
        public List<Resource> Resources = new List<Resource>();
    }
}
