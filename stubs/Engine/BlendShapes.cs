// Stand-in for the Unity engine's mesh list setters, submeshes and blend shapes: real arrays, each
// blend shape a list of frames of vertex deltas; a SkinnedMeshRenderer holds one weight per shape.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Mesh
    {
        List<int[]> submeshes = new List<int[]>();
        List<(string name, List<(float weight, Vector3[] deltas)> frames)> shapes = new List<(string, List<(float, Vector3[])>)>();

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }

        public int subMeshCount
        {
            get => System.Math.Max(1, submeshes.Count);
            set { while (submeshes.Count < value) submeshes.Add(new int[0]); if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value); }
        }

        // The mesh's triangles are its submeshes' together.
        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            if (submeshes.Count <= submesh) subMeshCount = submesh + 1;
            submeshes[submesh] = inTriangles.ToArray();
            triangles = submeshes.SelectMany(s => s).ToArray();
        }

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

    public partial class SkinnedMeshRenderer
    {
        Dictionary<int, float> blendWeights = new Dictionary<int, float>();
        public void SetBlendShapeWeight(int index, float value) => blendWeights[index] = value;
    }
}
