// Stand-in for the Unity engine's mesh list setters, submeshes and blend shapes: real arrays, each
// blend shape a list of frames of vertex deltas; a SkinnedMeshRenderer holds one weight per shape.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Mesh
    {
        List<(string name, List<(float weight, Vector3[] deltas)> frames)> shapes = new List<(string, List<(float, Vector3[])>)>();

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }

        public int blendShapeCount => shapes.Count;
        public int GetBlendShapeFrameCount(int shapeIndex) => shapes[shapeIndex].frames.Count;

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            int i = shapes.FindIndex(s => s.name == shapeName);
            if (i < 0) { shapes.Add((shapeName, new List<(float, Vector3[])>())); i = shapes.Count - 1; }
            shapes[i].frames.Add((frameWeight, (Vector3[])deltaVertices.Clone()));
        }

        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            Vector3[] d = shapes[shapeIndex].frames[frameIndex].deltas;
            System.Array.Copy(d, deltaVertices, System.Math.Min(d.Length, deltaVertices.Length));
        }

        public void MarkDynamic() { }
    }

}
