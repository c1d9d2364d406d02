/*
 * Holds decorator vertices read from raw data. The constructor lets ResourceBlock read the block
 * description from the map. Read then seeks to the given base offset plus the block's own Offset
 * and reads Size / 56 vertices of fourteen floats each. Example: a Size of 1120 gives 20 vertices,
 * and any remainder under 56 bytes is skipped.
 */
using System.Collections.Generic;

namespace HaloMap.Decorators
{
    public class VerticeBlock : ResourceBlock
    {
        public List<Vertice> Verts = new List<Vertice>();
        public VerticeBlock(Map map)
        {
            Read(map);
        }
        public void Read(System.IO.BinaryReader br, int Offset)
        {
            br.BaseStream.Position = Offset + this.Offset;
            for (int i = 0; i < Size / 56; i++)
            {
                Vertice Vert = new Vertice();
                Vert.X = br.ReadSingle();//32
                Vert.Y = br.ReadSingle();//36
                Vert.Z = br.ReadSingle();//40
                Vert.NormalI = br.ReadSingle();//44
                Vert.NormalJ = br.ReadSingle();//48
                Vert.NormalK = br.ReadSingle();//52
                Vert.TangentI = br.ReadSingle();//56
                Vert.TangentJ = br.ReadSingle();//60
                Vert.TangentK = br.ReadSingle();//64
                Vert.BinormalI = br.ReadSingle();//68
                Vert.BinormalJ = br.ReadSingle();//72
                Vert.BitnormalK = br.ReadSingle();//76
                Vert.U = br.ReadSingle();//80
                Vert.V = br.ReadSingle();//84
                Verts.Add(Vert);
            }
        }
    }
}
