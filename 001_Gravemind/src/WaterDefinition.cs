/*
 * Holds a water definition's shader reference, the position and sizes of its raw block, and its
 * resource entries.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace HaloMap.BSP
{
    public class WaterDefinition
    {
        public TagReference Shader = new TagReference();
        public int RawPointerOffset;
        public int RawOffset;
        public int RawSize;
        public int RawHeaderSize;
        public int RawWithoutHeader;
        public List<Resource> Resources = new List<Resource>();
    }
}
