/*
 * Builds a separate skinned renderer that draws the arm or hand triangles of a source skinned mesh
 * and poses them with its own proxy bones. Create reads the source mesh and scores every vertex by
 * how much of its weight sits on bones under the chosen hand or hands. It then sorts the triangles
 * into one skin submesh, or into skin, sleeve and sleeve-band submeshes. The private constructor
 * wraps a copy of that mesh in a hidden renderer with one proxy per source bone. Follow must be
 * called to move the container and proxies through a FriskMap and to show the renderer, and
 * Dispose destroys the container and the copied mesh.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace FriskBodyMod;

/// <summary>Copy of a source skinned mesh's arm or hand triangles, driven by
/// proxy bones that follow the source bones through a map.</summary>
internal sealed class FriskNativeSkin : IDisposable
{
    private readonly SkinnedMeshRenderer _source;
    /// <summary>
    /// Index-aligned with _bones: proxy i stands in for source bone i, so the bone weights and bind
    /// poses copied from the source mesh stay valid for the proxies.
    /// </summary>
    private readonly Transform[] _sourceBones;
    private readonly Transform[] _bones;
    private readonly GameObject _container;
    private readonly Mesh _mesh;
    internal readonly SkinnedMeshRenderer Renderer;

    private FriskNativeSkin(
        SkinnedMeshRenderer source, Transform parent, Mesh mesh, Material[] materials,
        int layer)
    {
        _source = source; _mesh = mesh;
        _container = new GameObject(mesh.name);
        _container.transform.SetParent(parent, false);
        _container.layer = layer;
        Renderer = _container.AddComponent<SkinnedMeshRenderer>();
        Renderer.sharedMesh = mesh;
        Renderer.sharedMaterials = materials;
        Renderer.quality = SkinQuality.Bone4;
        Renderer.updateWhenOffscreen = true;
        Renderer.localBounds = new Bounds(Vector3.zero, Vector3.one * 20f);
        _sourceBones = source.bones;
        _bones = new Transform[_sourceBones.Length];
        for (int i = 0; i < _bones.Length; i++)
        {
            GameObject bone = new GameObject("FriskSkinBone_" + i.ToString());
            bone.transform.SetParent(_container.transform, false);
            _bones[i] = bone.transform;
        }
        // Proxies sit directly under the container with no hierarchy of their own; Follow places
        // each one in world space, so their nesting does not matter.
        Renderer.bones = _bones;
        Renderer.rootBone = _container.transform;
        // The renderer stays hidden until Follow is called with visible set.
        Renderer.enabled = false;
    }

    internal static FriskNativeSkin Create(
        SkinnedMeshRenderer source, Transform parent, Transform handOnly, Material skin,
        Material blue, Material pink, int layer)
    {
        if (source == null || source.sharedMesh == null) return null;
        Mesh mesh = source.sharedMesh;
        // A mesh without CPU read access cannot give its vertices or weights, so a substitute from
        // FriskReferenceArms.BuildFor is used instead and destroyed on each exit path below.
        bool temporary = !mesh.isReadable;
        if (temporary) mesh = FriskReferenceArms.BuildFor(source);
        if (mesh == null) return null;
        BoneWeight[] weights = mesh.boneWeights;
        Transform[] bones = source.bones;
        // Weights must cover every vertex and bind poses must match the bone array one to one,
        // since the index loops below and the proxy bones rely on both.
        if (weights.Length != mesh.vertexCount || mesh.bindposes.Length != bones.Length)
        {
            if (temporary) UnityEngine.Object.Destroy(mesh);
            return null;
        }
        Transform left = FriskBones.Find(bones, "hand.L", "LeftHand");
        Transform right = FriskBones.Find(bones, "hand.R", "RightHand");
        // allowed marks bones under handOnly, or, when handOnly is null, under either hand bone; a
        // hand bone that was not found matches nothing, because Within never matches a null
        // ancestor.
        bool[] allowed = new bool[bones.Length];
        for (int i = 0; i < bones.Length; i++)
            allowed[i] = handOnly != null ? FriskBones.Within(bones[i], handOnly) :
                (FriskBones.Within(bones[i], left) || FriskBones.Within(bones[i], right));
        // score is a vertex's weight on allowed bones, for example 0.7 when 0.7 sits on a hand
        // bone and 0.3 on the forearm.
        float[] score = new float[weights.Length];
        for (int i = 0; i < weights.Length; i++)
        {
            BoneWeight w = weights[i];
            score[i] = (allowed[w.boneIndex0] ? w.weight0 : 0f) + (allowed[w.boneIndex1] ? w.weight1 : 0f) +
                (allowed[w.boneIndex2] ? w.weight2 : 0f) + (allowed[w.boneIndex3] ? w.weight3 : 0f);
        }
        Vector3[] vertices = mesh.vertices;
        int[] triangles = mesh.triangles;
        System.Collections.Generic.List<int>[] groups =
        {
            new System.Collections.Generic.List<int>(),
            new System.Collections.Generic.List<int>(),
            new System.Collections.Generic.List<int>()
        };
        Vector3 leftShoulder = Vector3.zero, rightShoulder = Vector3.zero, leftWrist = Vector3.zero, rightWrist = Vector3.zero;
        // Inverse bind poses give each bone's bind-time origin in mesh space, the same space as
        // the vertices; a bone that cannot be bound leaves its point at the origin.
        if (FriskBones.Bind(source, FriskBones.Find(bones, "arm.L_upper"), out Matrix4x4 bind)) leftShoulder = bind.MultiplyPoint3x4(Vector3.zero);
        if (FriskBones.Bind(source, FriskBones.Find(bones, "arm.R_upper"), out bind)) rightShoulder = bind.MultiplyPoint3x4(Vector3.zero);
        if (FriskBones.Bind(source, left, out bind)) leftWrist = bind.MultiplyPoint3x4(Vector3.zero);
        if (FriskBones.Bind(source, right, out bind)) rightWrist = bind.MultiplyPoint3x4(Vector3.zero);
        for (int t = 0; t < triangles.Length; t += 3)
        {
            int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
            // A triangle's arm value is the mean of its three vertex scores.
            float arm = (score[a] + score[b] + score[c]) / 3f;
            // In hand-only mode, triangles below 0.35 are dropped and every kept triangle goes to
            // submesh 0.
            if (handOnly != null && arm < 0.35f) continue;
            int material = 0;
            // Sleeve triangles are split by their position along the
            // shoulder-to-wrist axis: two bands get the third material.
            if (handOnly == null && arm < 0.5f)
            {
                // In full-arms mode no triangle is dropped: those with an arm value of 0.5 or more
                // stay skin, and the rest are sleeve. The side is chosen by whichever wrist lies
                // nearer the centroid.
                Vector3 centroid = (vertices[a] + vertices[b] + vertices[c]) / 3f;
                bool leftTriangle = (centroid - leftWrist).sqrMagnitude < (centroid - rightWrist).sqrMagnitude;
                Vector3 shoulder = leftTriangle ? leftShoulder : rightShoulder;
                Vector3 wrist = leftTriangle ? leftWrist : rightWrist;
                Vector3 axis = wrist - shoulder;
                // along is the centroid's projection onto the shoulder-to-wrist axis as a
                // fraction, 0 at the shoulder and 1 at the wrist; a centroid at 0.38 falls in the
                // first band and gets material 2, and one at 0.5 gets material 1. A near-zero axis
                // gives 0.
                float along = axis.sqrMagnitude > 0.0000001f ? Vector3.Dot(centroid - shoulder, axis) / axis.sqrMagnitude : 0f;
                if ((along > 0.32f && along < 0.44f) || (along > 0.62f && along < 0.74f)) material = 2;
                else material = 1;
            }
            groups[material].Add(a); groups[material].Add(b); groups[material].Add(c);
        }
        // Without any skin triangles no skin is created.
        if (groups[0].Count == 0) { if (temporary) UnityEngine.Object.Destroy(mesh); return null; }
        // The copy keeps the source's vertices, weights and bind poses; only its submeshes are
        // replaced, and the new instance owns it and destroys it in Dispose.
        Mesh skinMesh = UnityEngine.Object.Instantiate<Mesh>(mesh);
        if (temporary) UnityEngine.Object.Destroy(mesh);
        skinMesh.name = handOnly == null ? "Frisk_AnimatedViewArms" : "Frisk_Animated_" + handOnly.name;
        // Hand-only mode uses one submesh, since groups 1 and 2 stay empty there; the material
        // array below is ordered to match the submesh indices.
        skinMesh.subMeshCount = handOnly == null ? 3 : 1;
        for (int i = 0; i < skinMesh.subMeshCount; i++) skinMesh.SetTriangles(groups[i], i);
        Material[] materials = handOnly == null ? new[] { skin, blue, pink } : new[] { skin };
        return new FriskNativeSkin(source, parent, skinMesh, materials, layer);
    }

    internal void Follow(FriskMap map, int layer, bool visible, bool shadows)
    {
        if (_source == null || Renderer == null) return;
        // The container follows the source renderer's transform and each proxy follows its source
        // bone through the same map, so the whole copy is moved, turned and scaled as one; a null
        // source bone leaves its proxy where it was.
        map.Apply(_source.transform, _container.transform);
        for (int i = 0; i < _bones.Length; i++)
            if (_sourceBones[i] != null) map.Apply(_sourceBones[i], _bones[i]);
        // Layer, visibility and shadow casting are reapplied on every call.
        Renderer.gameObject.layer = layer;
        Renderer.enabled = visible;
        Renderer.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
    }

    public void Dispose()
    {
        if (Renderer != null) Renderer.enabled = false;
        // Destroying the container also removes the proxy bones under it.
        if (_container != null) UnityEngine.Object.Destroy(_container);
        if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
    }
}
