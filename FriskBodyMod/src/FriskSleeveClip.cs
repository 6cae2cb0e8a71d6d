/*
 * Builds a copy of a skinned mesh in which each triangle whose three vertices are all mostly
 * arm-weighted is clipped against the horizontal plane at CuffHeight, keeping only the part at or
 * above it, while every other triangle is copied unchanged. Clipping appends new vertices on the
 * plane, interpolating position, normal, UV and bone weights. An edge cache lets neighbouring
 * triangles reuse those vertices, so the cut edge stays connected. The results are read from the
 * public lists and Submeshes once the constructor returns.
 */
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace FriskBodyMod;

/// <summary>
/// A torso mesh with its arm sleeves clipped away at a horizontal plane,
/// leaving the rest of the surface intact and UV-identical.
/// </summary>
internal sealed class FriskSleeveClip
{
    internal readonly List<Vector3> Positions;
    internal readonly List<Vector3> Normals;
    internal readonly List<Vector2> UV;
    internal readonly List<BoneWeight> Weights;
    internal readonly int[][] Submeshes;
    /// <summary>
    /// Maps an ordered vertex-index pair to the vertex created where that edge crosses the plane.
    /// </summary>
    private readonly Dictionary<ulong, int> _edges = new Dictionary<ulong, int>();

    internal FriskSleeveClip(Vector3[] positions, Vector3[] normals, Vector2[] uv, BoneWeight[] weights, int[][] submeshes)
    {
        Positions = new List<Vector3>(positions);
        Normals = new List<Vector3>(normals);
        UV = new List<Vector2>(uv);
        Weights = new List<BoneWeight>(weights);
        Submeshes = new int[submeshes.Length][];
        var poly = new int[4];
        var tri = new int[3];
        for (var s = 0; s < submeshes.Length; s++)
        {
            var dst = new List<int>();
            var src = submeshes[s];
            for (var t = 0; t < src.Length; t += 3)
            {
                int ia = src[t], ib = src[t + 1], ic = src[t + 2];
                // Any vertex with an arm weight of 0.5 or less keeps the whole triangle untouched.
                if (!(FriskSurfaceMath.ArmWeight(weights[ia]) > 0.5f) ||
                    !(FriskSurfaceMath.ArmWeight(weights[ib]) > 0.5f) ||
                    !(FriskSurfaceMath.ArmWeight(weights[ic]) > 0.5f))
                {
                    dst.Add(ia); dst.Add(ib); dst.Add(ic);
                    continue;
                }

                // Sutherland-Hodgman against y >= cut: keep the part of the
                // triangle up the body, ending exactly on the plane.
                tri[0] = ia; tri[1] = ib; tri[2] = ic;
                var count = 0;
                for (var e = 0; e < 3; e++)
                {
                    int a = tri[e], b = tri[(e + 1) % 3];
                    var aIn = Positions[a].y >= FriskSurfaceMath.CuffHeight;
                    var bIn = Positions[b].y >= FriskSurfaceMath.CuffHeight;
                    if (aIn) poly[count++] = a;
                    // A triangle cut by one plane gives at most four polygon points, which fits
                    // poly.
                    if (aIn != bIn) poly[count++] = Crossing(a, b);
                }
                // Fan triangulation: zero points (all below) drops the triangle, three points give
                // one triangle and four give two.
                for (var i = 1; i + 1 < count; i++)
                {
                    var p0 = Positions[poly[0]];
                    var area = Vector3.Cross(Positions[poly[i]] - p0, Positions[poly[i + 1]] - p0);
                    // Skips slivers, such as when a crossing reuses a vertex already on the plane.
                    if (area.sqrMagnitude < 1e-20f) continue;
                    dst.Add(poly[0]); dst.Add(poly[i]); dst.Add(poly[i + 1]);
                }
            }
            Submeshes[s] = dst.ToArray();
        }
    }

    private int Crossing(int a, int b)
    {
        // Sorting makes both triangles sharing an edge produce the same key and the same
        // interpolation.
        if (a > b) { var swap = a; a = b; b = swap; }
        if (Positions[a].y == FriskSurfaceMath.CuffHeight) return a;
        if (Positions[b].y == FriskSurfaceMath.CuffHeight) return b;
        var key = ((ulong)(uint)a << 32) | (uint)b;
        if (_edges.TryGetValue(key, out var existing)) return existing;
        // Example: a.y 0.9, b.y 1.1 and a cut at 1.0 give t 0.5; the heights differ because only
        // one endpoint is at or above the cut.
        var t = (FriskSurfaceMath.CuffHeight - Positions[a].y) / (Positions[b].y - Positions[a].y);
        var position = Vector3.Lerp(Positions[a], Positions[b], t);
        // Snaps y to the plane so rounding in Lerp cannot leave it slightly below the cut.
        position.y = FriskSurfaceMath.CuffHeight;
        var index = Positions.Count;
        Positions.Add(position);
        Normals.Add(Vector3.Lerp(Normals[a], Normals[b], t).normalized);
        UV.Add(Vector2.Lerp(UV[a], UV[b], t));
        Weights.Add(FriskSurfaceMath.Blend(Weights[a], Weights[b], t));
        _edges.Add(key, index);
        return index;
    }
}
