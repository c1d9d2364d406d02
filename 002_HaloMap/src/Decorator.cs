/*
 * Loads a decorator's shader and vertices from the selected tag's meta. The first reflexive's
 * entry holds a tag reference whose shader is built. Four Int32s at meta offset 56 describe the
 * raw data, and RawLocator resolves their Offset by ref along with its location. The reflexive
 * that follows, at offset 72, gives the vertex block, whose vertices are read from the map for
 * that location, 40 bytes past Offset.
 */
using System.Windows.Forms;
namespace HaloMap
{
    public class Decorator
    {
        public int Offset;
        public int Size;
        public int HeaderSize;
        public int DataSize;
        public RawLocation Location;
        public Decorators.VerticeBlock Verts;
        public Shader Shader;
        public TagReference Shad = new TagReference();
        public Decorator(Map map)
        {
            map.br.BaseStream.Position = map.SelectedTag.MetaOffset;
            Reflexive r = new Reflexive();
            r.Read(map, true);
            map.br.BaseStream.Position = r.Translation;
            Shad.Read(map, true);
            Shader = new Shader(map, Shad.Tag);
            map.br.BaseStream.Position = map.SelectedTag.MetaOffset + 56;
            Offset = map.br.ReadInt32();
            Size = map.br.ReadInt32();
            HeaderSize = map.br.ReadInt32();
            DataSize = map.br.ReadInt32();
            Location = RawData.RawLocator(ref Offset);
            Reflexive r2 = new Reflexive();
            r2.Read(map, true);
            if (r2.ChunkCount > 0)
            {
                map.br.BaseStream.Position = r2.Translation;
                Verts = new Decorators.VerticeBlock(map);
                Verts.Read(map.OpenMap(Location), Offset + 40);
            }
        }
    }
}
