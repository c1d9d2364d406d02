/*
 * Holds collision geometry as a vertex list and a list of 16-bit face values, plus one reflexive
 * and two script references.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX;

namespace Gravemind
{
    public class CollisionMesh
    {
        public List<Vector3> Vertices = new List<Vector3>();
        public List<UInt16> Faces = new List<UInt16>();
        public Reflexive BSP = new Reflexive();
        public ScriptReference Piece = new ScriptReference();
        public ScriptReference Permutation = new ScriptReference();
    }
}
