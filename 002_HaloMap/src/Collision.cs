using System.Collections.Generic;
using Microsoft.DirectX;

namespace HaloMap
{
    /// <summary>
    /// The pathfinding spheres of the selected collision tag: a reflexive at meta +0 of 20-byte
    /// entries (int node index, float radius, float x, y, z). Verts holds their centres, in order.
    /// </summary>
    public class Collision
    {
        public List<PathFindingSphere> Spheres = new List<PathFindingSphere>();
        public List<Vector3> Verts = new List<Vector3>();

        public Collision(Map map)
        {
            map.br.BaseStream.Position = map.SelectedTag.MetaOffset;
            Reflexive r = new Reflexive();
            r.Read(map, true);
            for (int i = 0; i < r.ChunkCount; i++)
            {
                map.br.BaseStream.Position = r.Translation + i * 20;
                PathFindingSphere s = new PathFindingSphere();
                s.NodeIndex = map.br.ReadInt32();
                s.Radius = map.br.ReadSingle();
                s.Position = new Vector3(map.br.ReadSingle(), map.br.ReadSingle(), map.br.ReadSingle());
                Spheres.Add(s);
                Verts.Add(s.Position);
            }
        }
    }
}
