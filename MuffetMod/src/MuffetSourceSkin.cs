/*
 * Deforms a copy of a skinned mesh on the CPU and shows it through this object's MeshFilter,
 * leaving the source mesh as it is. Configure stores the mesh, the bones and their names.
 * EnsureReady then builds the caches on first use and, when the stored bones are missing or
 * outside the parent animator, finds them again by name. SetFaceMorph stores blend-shape weights;
 * LateUpdate adds those shape deltas to the bind vertices and then skins them. The number of
 * skinning passes per second drops as the local player gets farther away.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

namespace MuffetMod;

/// <summary>
/// Runtime CPU skin.  A copy of the original mesh is deformed from the parent
/// animator's bones using the original bind poses and bone weights, with the
/// original face morph shapes applied before skinning.
/// </summary>
[DefaultExecutionOrder(800)]
public sealed class MuffetSourceSkin : MonoBehaviour
{
    /// <summary>
    /// Stays zero until EnsureReady succeeds, because shapeWeights is only allocated there.
    /// </summary>
    public int FaceMorphCount => shapeWeights == null ? 0 : shapeWeights.Length;

    public void SetFaceMorph(int index, float strength)
    {
        // Calls EnsureReady itself, so it works even before Start. An out-of-range index, or a
        // setup that is not ready, is silently ignored.
        if (!EnsureReady() || shapeWeights == null || index < 0 || index >= shapeWeights.Length) return;
        float clamped = Mathf.Clamp01(strength);
        // A change smaller than 0.0001, such as 0.5 to 0.50005, is dropped so the morph is not
        // rebuilt for nothing.
        if (Mathf.Abs(shapeWeights[index] - clamped) < 0.0001f) return;
        shapeWeights[index] = clamped;
        morphDirty = true;
    }


    [SerializeField] private Mesh original;
    [SerializeField] private Transform[] bones;
    /// <summary>
    /// Kept next to bones so the transforms can be found again by name if the references go stale.
    /// </summary>
    [SerializeField] private string[] boneNames;

    private Mesh output;
    private MeshFilter filter;
    private Vector3[] bindVertices;
    private Vector3[] bindNormals;
    private Vector3[] deformedVertices;
    private Vector3[] deformedNormals;
    private BoneWeight[] weights;
    private Matrix4x4[] bindPoses;
    private Matrix4x4[] skinning;
    private Vector3[][] shapeDeltas;
    private float[] shapeWeights;
    private Vector3[] morphedVertices;
    /// <summary>
    /// Union of the vertex indices moved by any shape; the morph rebuild visits only these.
    /// </summary>
    private int[] affectedMorphVertices;
    private bool morphDirty;
    /// <summary>
    /// Starts far in the past so the first LateUpdate passes the rate check at once.
    /// </summary>
    private float lastSkinAt = -100.0f;
    private bool ready;
    /// <summary>
    /// Its parity decides whether normals are skinned on a pass.
    /// </summary>
    private int skinFrame;
    private bool wroteLog;

    /// <summary>
    /// A null bone is recorded with an empty name, which later makes rebinding fail. Clearing ready
    /// forces the next EnsureReady to rebuild every cache.
    /// </summary>
    internal void Configure(Mesh originalMesh, Transform[] sourceBones)
    {
        original = originalMesh;
        bones = sourceBones;
        boneNames = new string[bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            boneNames[i] = bones[i] == null ? string.Empty : bones[i].name;
        }
        ready = false;
    }

    private void Start()
    {
        EnsureReady();
    }

    private bool EnsureReady()
    {
        if (ready) return true;
        if (original == null) return false;
        filter = GetComponent<MeshFilter>();
        if (filter == null) return false;

        MuffetGltfAnimator animator = GetComponentInParent<MuffetGltfAnimator>();
        if (animator == null) return false;
        bool bindingsStale = bones == null || boneNames == null || bones.Length != boneNames.Length;
        if (!bindingsStale)
        {
            for (int i = 0; i < bones.Length; i++)
            {
                // The bindings are stale if any bone is gone or no longer sits under the
                // animator's transform.
                if (bones[i] == null || !bones[i].IsChildOf(animator.transform))
                {
                    bindingsStale = true;
                    break;
                }
            }
        }
        if (bindingsStale)
        {
            if (boneNames == null) return false;
            Dictionary<string, Transform> map = new Dictionary<string, Transform>(StringComparer.Ordinal);
            Transform[] allBones = animator.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < allBones.Length; i++)
            {
                // Includes inactive transforms. When two transforms share a name, the first one
                // found is kept.
                if (!map.ContainsKey(allBones[i].name)) map.Add(allBones[i].name, allBones[i]);
            }
            Transform[] fresh = new Transform[boneNames.Length];
            for (int i = 0; i < fresh.Length; i++)
            {
                // One unresolved name aborts the whole setup. bones stays unchanged and the rebind
                // is retried on the next call.
                if (string.IsNullOrEmpty(boneNames[i]) || !map.TryGetValue(boneNames[i], out fresh[i])) return false;
            }
            bones = fresh;
        }

        bindVertices = original.vertices;
        bindNormals = original.normals;
        weights = original.boneWeights;
        bindPoses = original.bindposes;
        // Skinning indexes weights and bind poses in parallel with vertices and bones, so their
        // counts must match.
        if (bindVertices == null || bindVertices.Length == 0 || weights.Length != bindVertices.Length ||
            bones.Length != bindPoses.Length)
        {
            return false;
        }

        deformedVertices = new Vector3[bindVertices.Length];
        // Normals are skinned only when the mesh has one normal per vertex.
        deformedNormals = bindNormals != null && bindNormals.Length == bindVertices.Length
            ? new Vector3[bindVertices.Length]
            : null;
        skinning = new Matrix4x4[bones.Length];

        morphedVertices = new Vector3[bindVertices.Length];
        shapeDeltas = new Vector3[original.blendShapeCount][];
        shapeWeights = new float[original.blendShapeCount];
        HashSet<int> affected = new HashSet<int>();
        for (int shape = 0; shape < shapeDeltas.Length; shape++)
        {
            Vector3[] dv = new Vector3[bindVertices.Length];
            Vector3[] dn = new Vector3[bindVertices.Length];
            Vector3[] dt = new Vector3[bindVertices.Length];
            // Only frame 0 of each shape is read. A shape with no frames keeps a null delta array,
            // and the morph loop skips it.
            if (original.GetBlendShapeFrameCount(shape) > 0)
            {
                original.GetBlendShapeFrameVertices(shape, 0, dv, dn, dt);
                shapeDeltas[shape] = dv;
                for (int vertex = 0; vertex < dv.Length; vertex++)
                {
                    // A squared length of 1e-10 means a move of about 1e-5 units counts as
                    // affected.
                    if (dv[vertex].sqrMagnitude > 0.0000000001f) affected.Add(vertex);
                }
            }
        }
        affectedMorphVertices = new int[affected.Count];
        affected.CopyTo(affectedMorphVertices);
        Array.Copy(bindVertices, morphedVertices, bindVertices.Length);
        morphDirty = true;
        MuffetPlugin.Log.LogInfo(
            "[MuffetGLB] Original single-piece skin: face morphs=" + shapeDeltas.Length +
            " affected vertices=" + affectedMorphVertices.Length + "; GLB blink and 50-degree head-look shapes enabled.");

        // The copy is deformed, so the original mesh stays untouched. A copy from an earlier setup
        // is destroyed first.
        if (output != null) Destroy(output);
        output = Instantiate(original);
        output.name = "Muffet_Original_GLBSkin_OnePiece_Runtime";
        output.MarkDynamic();
        // The bounds are not recomputed per pass, so each axis is padded by 6 units to keep posed
        // vertices from being culled.
        output.bounds = new Bounds(
            original.bounds.center,
            original.bounds.size + new Vector3(6.0f, 6.0f, 6.0f));
        filter.sharedMesh = output;
        ready = true;
        if (!wroteLog)
        {
            wroteLog = true;
            MuffetPlugin.Log.LogInfo(
                "[MuffetGLB] Source-skin runtime attached; original vertices=" + bindVertices.Length +
                " bones=" + bones.Length + " renderers=1; source geometry intact.");
        }
        return true;
    }

    /// <summary>
    /// A vertex with weight0 of at least 0.9999 uses one matrix. Otherwise the results are summed
    /// by weight: with weights 0.75 and 0.25 the point is 0.75·A(v) + 0.25·B(v).
    /// </summary>
    private static Vector3 SkinPoint(BoneWeight w, Vector3 v, Matrix4x4[] matrix)
    {
        if (w.weight0 >= 0.9999f) return matrix[w.boneIndex0].MultiplyPoint3x4(v);
        Vector3 p = Vector3.zero;
        if (w.weight0 > 0.0f) p += matrix[w.boneIndex0].MultiplyPoint3x4(v) * w.weight0;
        if (w.weight1 > 0.0f) p += matrix[w.boneIndex1].MultiplyPoint3x4(v) * w.weight1;
        if (w.weight2 > 0.0f) p += matrix[w.boneIndex2].MultiplyPoint3x4(v) * w.weight2;
        if (w.weight3 > 0.0f) p += matrix[w.boneIndex3].MultiplyPoint3x4(v) * w.weight3;
        return p;
    }

    /// <summary>
    /// MultiplyVector ignores translation. The result is renormalized and falls back to the bind
    /// normal when the blended vector is near zero.
    /// </summary>
    private static Vector3 SkinNormal(BoneWeight w, Vector3 n, Matrix4x4[] matrix)
    {
        if (w.weight0 >= 0.9999f) return matrix[w.boneIndex0].MultiplyVector(n).normalized;
        Vector3 r = Vector3.zero;
        if (w.weight0 > 0.0f) r += matrix[w.boneIndex0].MultiplyVector(n) * w.weight0;
        if (w.weight1 > 0.0f) r += matrix[w.boneIndex1].MultiplyVector(n) * w.weight1;
        if (w.weight2 > 0.0f) r += matrix[w.boneIndex2].MultiplyVector(n) * w.weight2;
        if (w.weight3 > 0.0f) r += matrix[w.boneIndex3].MultiplyVector(n) * w.weight3;
        return r.sqrMagnitude > 0.000000000001f ? r.normalized : n;
    }

    private void LateUpdate()
    {
        if (!EnsureReady()) return;
        // With no local player the rate stays at 24 Hz. Beyond 20 units (400 squared) it is 6 Hz,
        // and beyond 10 units it is 12 Hz. At 15 units the squared distance is 225, so a pass runs
        // about every 0.083 s.
        float budgetHz = 24.0f;
        GameNetworkManager network = GameNetworkManager.Instance;
        PlayerControllerB local = network == null ? null : network.localPlayerController;
        if (local != null)
        {
            Vector3 offset = transform.position - local.transform.position;
            float distanceSqr = offset.sqrMagnitude;
            if (distanceSqr > 400.0f) budgetHz = 6.0f;
            else if (distanceSqr > 100.0f) budgetHz = 12.0f;
        }
        if (Time.time - lastSkinAt < 1.0f / budgetHz) return;
        lastSkinAt = Time.time;
        // Normals are refreshed on odd passes only, the first pass included, so they update at
        // half the vertex rate.
        bool updateVisibleNormals = (++skinFrame % 2) == 1;

        if (morphDirty)
        {
            // The rebuild starts from the bind vertices, so weights are never compounded: two
            // shapes at 0.5 each add exactly half of each delta.
            Array.Copy(bindVertices, morphedVertices, bindVertices.Length);
            for (int shape = 0; shape < shapeWeights.Length; shape++)
            {
                float strength = shapeWeights[shape];
                Vector3[] deltas = shapeDeltas[shape];
                if (strength <= 0.0001f || deltas == null) continue;
                // The shared affected list is used for every shape; vertices this shape does not
                // move have zero delta and add nothing.
                int[] touched = affectedMorphVertices;
                for (int j = 0; j < touched.Length; j++)
                {
                    int vertex = touched[j];
                    morphedVertices[vertex] += deltas[vertex] * strength;
                }
            }
            morphDirty = false;
        }

        Matrix4x4 worldToLocal = transform.worldToLocalMatrix;
        for (int i = 0; i < bones.Length; i++)
        {
            // A destroyed bone ends the pass before any vertices are written, so the mesh keeps
            // its last pose.
            if (bones[i] == null) return;
            // Bind pose into bone space, bone into world space, world into this object's local
            // space, so the vertices land in the renderer's own frame.
            skinning[i] = worldToLocal * bones[i].localToWorldMatrix * bindPoses[i];
        }
        for (int i = 0; i < bindVertices.Length; i++)
        {
            deformedVertices[i] = SkinPoint(weights[i], morphedVertices[i], skinning);
            if (updateVisibleNormals && deformedNormals != null)
            {
                deformedNormals[i] = SkinNormal(weights[i], bindNormals[i], skinning);
            }
        }
        output.vertices = deformedVertices;
        if (updateVisibleNormals && deformedNormals != null) output.normals = deformedNormals;
    }

    private void OnDestroy()
    {
        // Only the runtime copy is destroyed; the source mesh is never modified.
        if (output != null) Destroy(output);
    }
}
