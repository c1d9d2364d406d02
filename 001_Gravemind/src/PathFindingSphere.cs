/*
 * Holds a sphere's node index, radius and centre position.
 */
using Microsoft.DirectX;

namespace HaloMap
{
    public class PathFindingSphere
    {
        public int NodeIndex;
        public float Radius;
        public Vector3 Position = new Vector3();
    }
}
