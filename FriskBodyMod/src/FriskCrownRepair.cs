/*
 * Repaints the top of each body mesh with a single hair texel by moving the UVs of crown triangles
 * to HairUV. A triangle counts as crown when its average y exceeds 0.62, its lowest corner exceeds
 * 0.56, and its centroid lies within 0.59 of the axis in both x and z. A vertex also used by a
 * non-crown triangle is duplicated, so that neighbour keeps its UV, while positions and normals
 * are copied unchanged. Meshes are edited in place, and one total is logged at the end.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FriskBodyMod
{
    internal static class FriskCrownRepair
    {
        private static readonly Vector2 HairUV = new Vector2(0.230957031f, 0.901855469f);
        internal static void Apply(Mesh[] meshes)
        {
            if (meshes == null) return;
            int repaired = 0;
            foreach (Mesh mesh in meshes)
            {
                if (mesh == null) continue;
                Vector3[] vertices = mesh.vertices; Vector3[] normals = mesh.normals;
                Vector2[] uvs = mesh.uv; int[] triangles = mesh.triangles;
                // A mesh whose attribute arrays differ in length is skipped unchanged.
                if (vertices.Length != uvs.Length || vertices.Length != normals.Length) continue;
                int triangleCount = triangles.Length / 3;
                bool[] isCrown = new bool[triangleCount];
                bool[] nonCrownVertex = new bool[vertices.Length];
                int changed = 0;
                for (int t = 0; t < triangleCount; t++)
                {
                    int a = triangles[t * 3], b = triangles[t * 3 + 1], c = triangles[t * 3 + 2];
                    Vector3 pa = vertices[a], pb = vertices[b], pc = vertices[c];
                    float average = (pa.y + pb.y + pc.y) / 3f;
                    float lowest = Mathf.Min(pa.y, Mathf.Min(pb.y, pc.y));
                    float averageX = (pa.x + pb.x + pc.x) / 3f, averageZ = (pa.z + pb.z + pc.z) / 3f;
                    // Example: corners at y 0.60, 0.65 and 0.70 average 0.65 with a lowest of
                    // 0.60, so they qualify when the centroid's x and z are both under 0.59 in
                    // magnitude.
                    bool crown = average > 0.62f && lowest > 0.56f && Mathf.Abs(averageX) < 0.59f && Mathf.Abs(averageZ) < 0.59f;
                    isCrown[t] = crown; if (crown) changed++;
                    else { nonCrownVertex[a] = true; nonCrownVertex[b] = true; nonCrownVertex[c] = true; }
                }
                if (changed == 0) continue;
                List<Vector3> newVertices = new List<Vector3>(vertices), newNormals = new List<Vector3>(normals);
                List<Vector2> newUVs = new List<Vector2>(uvs);
                // Maps an original vertex to its single HairUV copy, so every crown triangle
                // sharing it reuses one new vertex.
                Dictionary<int, int> duplicate = new Dictionary<int, int>();
                for (int t = 0; t < triangleCount; t++)
                {
                    if (!isCrown[t]) continue;
                    for (int corner = 0; corner < 3; corner++)
                    {
                        int triangleIndex = t * 3 + corner, oldVertex = triangles[triangleIndex];
                        // nonCrownVertex is set for any vertex that a non-crown triangle also uses.
                        // Such a vertex gets one shared copy carrying HairUV, so its other
                        // triangles keep their original UV. A vertex used only by crown triangles
                        // has its UV overwritten in place.
                        if (nonCrownVertex[oldVertex])
                        {
                            int newVertex;
                            if (!duplicate.TryGetValue(oldVertex, out newVertex))
                            {
                                newVertex = newVertices.Count; newVertices.Add(vertices[oldVertex]);
                                newNormals.Add(normals[oldVertex]); newUVs.Add(HairUV); duplicate.Add(oldVertex, newVertex);
                            }
                            triangles[triangleIndex] = newVertex;
                        }
                        else newUVs[oldVertex] = HairUV;
                    }
                }
                // Duplicates can push the vertex count past 65535, so the index format is
                // recomputed before assignment.
                mesh.indexFormat = newVertices.Count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
                // Vertices are assigned before triangles so that every new index already refers to
                // an existing vertex.
                mesh.vertices = newVertices.ToArray(); mesh.normals = newNormals.ToArray(); mesh.uv = newUVs.ToArray();
                mesh.triangles = triangles; mesh.RecalculateBounds(); repaired += changed;
            }
            FriskPlugin.Log?.LogInfo("FRISK_38 crown UV cleanup: " + repaired + " upper-hair triangles remapped to clean brown. Original geometry/rig preserved.");
        }
    }
}
