/*
 * ResourceBlock reads a size and offset from the map's reader, and Vertice holds a vertex's
 * position, normal, tangent, binormal and texture coordinates as floats.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace HaloMap.Decorators
{
    public class ResourceBlock
    {
        public short ChunkSize;
        public short ChunkCount;
        public int Offset;
        public int Size;
        public void Read(Map map)
        {
            // Skips eight bytes from the reader's current position, which must be the start of the
            // block; ChunkSize and ChunkCount are left unset.
            map.br.BaseStream.Position += 8;
            // The size comes before the offset in the stream.
            Size = (map.br.ReadInt32());
            Offset = (map.br.ReadInt32());
        }
    }
    public class Vertice
    {
        public float X;
        public float Y;
        public float Z;
        public float NormalI;
        public float NormalJ;
        public float NormalK;
        public float TangentI;
        public float TangentJ;
        public float TangentK;
        public float BinormalI;
        public float BinormalJ;
        public float BitnormalK;
        public float U;
        public float V;
    }
}
