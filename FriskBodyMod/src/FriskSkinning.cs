/*
 * Builds the continuous body from the asset's meshes as skinned renderers on a shared bone set,
 * with weights assigned purely from vertex position through FriskSurfaceMath, and makes
 * flat-coloured copies of a material.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FriskBodyMod;

internal static class FriskSkinning
{
    internal static BoneWeight BodyWeight(Vector3 p)
    {
        return FriskSurfaceMath.BodyWeight(p);
    }

    /// <summary>
    /// Continuous skinned body built from the asset's meshes, mirrored on X and Z
    /// and bound to the given bones; every bind pose is taken relative to the root.
    /// </summary>
    internal static SkinnedMeshRenderer[] BuildBody(
        FriskAsset asset, Transform root, Transform[] bones,
        int layer, List<Mesh> owned)
    {
        List<SkinnedMeshRenderer> output = new List<SkinnedMeshRenderer>();
        // Each bind pose maps root space into bone space, taken from the bones' current placement;
        // the body objects sit under root with an identity local transform, so the vertices are
        // read in root space.
        Matrix4x4[] binds = new Matrix4x4[bones.Length];
        for (int i = 0; i < bones.Length; i++)
            binds[i] = bones[i].worldToLocalMatrix * root.localToWorldMatrix;

        for (int g = 0; g < asset.Meshes.Length; g++)
        {
            Mesh source = asset.Meshes[g];
            Vector3[] verts = source.vertices;
            Vector3[] normals = source.normals;
            BoneWeight[] weights = new BoneWeight[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                // Negating X and Z is a half turn about Y, which keeps triangle winding valid;
                // weights are computed from the turned position.
                verts[i] = new Vector3(-verts[i].x, verts[i].y, -verts[i].z);
                normals[i] = new Vector3(-normals[i].x, normals[i].y, -normals[i].z);
                weights[i] = BodyWeight(verts[i]);
            }
            int[] tris = source.triangles;
            List<int> kept = new List<int>();
            // Triangles are tested by their index, t / 3, and the kept list preserves the source
            // order.
            for (int t = 0; t < tris.Length; t += 3)
            {
                // Triangles replaced by the arm geometry are left out.
                if (asset.Arms.Replaces(g, t / 3)) continue;
                kept.Add(tris[t]); kept.Add(tris[t + 1]); kept.Add(tris[t + 2]);
            }
            Mesh product = new Mesh();
            product.name = "Frisk_ContinuousBody_" + g.ToString();
            // 32-bit indices let a body mesh exceed 65,535 vertices.
            product.indexFormat = IndexFormat.UInt32;
            product.vertices = verts; product.normals = normals; product.uv = source.uv;
            product.boneWeights = weights; product.bindposes = binds;
            product.SetTriangles(kept, 0);
            product.RecalculateBounds();
            // Each new mesh is added to owned, so the caller holds it and is left to destroy it.
            owned.Add(product);
            GameObject bodyObject = new GameObject(product.name);
            bodyObject.layer = layer;
            bodyObject.transform.SetParent(root, false);
            SkinnedMeshRenderer renderer = bodyObject.AddComponent<SkinnedMeshRenderer>();
            // rootBone is the first bone, so bones must not be empty.
            renderer.sharedMesh = product; renderer.bones = bones; renderer.rootBone = bones[0];
            renderer.sharedMaterial = asset.Material;
            renderer.quality = SkinQuality.Bone4;
            renderer.updateWhenOffscreen = true;
            renderer.localBounds = new Bounds(Vector3.zero, Vector3.one * 5f);
            renderer.shadowCastingMode = ShadowCastingMode.On;
            output.Add(renderer);
        }
        return output.ToArray();
    }

    internal static Material Solid(Material template, string name, Color color)
    {
        // The copy replaces the base texture with white so that the colour alone shows, and it
        // sets both the _BaseColor and _Color names; only those on the template's shader take
        // effect.
        Material mat = new Material(template);
        mat.name = name;
        if (mat.HasProperty("_BaseColorMap")) mat.SetTexture("_BaseColorMap", Texture2D.whiteTexture);
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", Texture2D.whiteTexture);
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
        return mat;
    }
}
