/*
 * Replaces a dead body's visible model with the Frisk body by building a separate rig, skinning
 * the asset to it and hiding the body's own renderers. Initialize chooses the body renderer whose
 * bones match the most FriskVisual name lists and creates one FriskJoint per rig bone from the
 * native bones. It then scales the rig so the asset's height equals ratio times the native bind
 * height, and attaches body and arm renderers. LateUpdate reposes the rig every frame, and a
 * failure in setup or posing restores the hidden renderers and destroys the rig. Bodies whose
 * setup failed are remembered in a static set and never retried.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace FriskBodyMod
{
    /// <summary>
    /// LateUpdate runs after scripts with a lower execution order, so the pose is read after those
    /// scripts have moved the native bones.
    /// </summary>
    [DefaultExecutionOrder(21001)]
    internal sealed class FriskCorpse : MonoBehaviour
    {
        /// <summary>
        /// Shared by every corpse: instance IDs of bodies whose setup failed.
        /// </summary>
        private static readonly HashSet<int> Failed = new HashSet<int>();
        private readonly List<SkinnedMeshRenderer> _hidden = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Original forceRenderingOff values, matched by index to _hidden and restored in Cleanup.
        /// </summary>
        private readonly List<bool> _hiddenForce = new List<bool>();
        private readonly List<Mesh> _ownedMeshes = new List<Mesh>();
        private readonly List<Material> _ownedMaterials = new List<Material>();
        private SkinnedMeshRenderer _source;
        private GameObject _root;
        private Transform[] _rig;
        private Transform[] _native;
        private FriskJoint[] _joints;
        private Quaternion _basis;
        private float _scale;
        private bool _ready;

        internal bool Initialize(DeadBodyInfo body, FriskAsset asset, float ratio)
        {
            int id = body.GetInstanceID();
            // A body that failed once returns false at once, without a second build attempt.
            if (Failed.Contains(id)) return false;
            try
            {
                if (Build(body, asset, ratio)) return true;
                Failed.Add(id);
                Cleanup(); return false;
            }
            catch (System.Exception ex)
            {
                Failed.Add(id);
                FriskPlugin.Log.LogWarning("FRISK_41 corpse setup failed; vanilla body kept: " + ex.Message);
                Cleanup(); return false;
            }
        }

        private bool Build(DeadBodyInfo body, FriskAsset asset, float ratio)
        {
            // Each renderer scores one point per FriskVisual.Names list that finds a bone; a tie
            // keeps the renderer found first, and a score of 0 never wins.
            SkinnedMeshRenderer source = null; int bestScore = 0;
            foreach (SkinnedMeshRenderer renderer in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer == null || renderer.sharedMesh == null || renderer.bones == null) continue;
                int score = 0;
                foreach (string[] names in FriskVisual.Names)
                    if (FriskBones.Find(renderer.bones, names) != null) score++;
                if (score > bestScore) { source = renderer; bestScore = score; }
            }
            // Up to two name lists may go unmatched; with N lists, N - 2 matches are enough.
            if (source == null || bestScore < FriskVisual.Names.Length - 2) return false;
            // Rest, Names, Parents and Ends are indexed in parallel over count entries.
            _source = source; int count = FriskVisual.Rest.Length;
            _native = new Transform[count];
            for (int i = 0; i < count; i++)
                _native[i] = FriskBones.Find(_source.bones, FriskVisual.Names[i]);
            // Pelvis and Head must both resolve; any other native bone may stay null.
            if (_native[FriskVisual.Pelvis] == null || _native[FriskVisual.Head] == null) return false;

            _basis = FriskBones.Basis(_source, body.transform);
            float nativeHeight = BindHeight(_source, _basis);
            // Makes rig height equal native height times ratio; for example, native 2.0 and ratio
            // 0.8 against 1.903997 gives a scale of about 0.840.
            _scale = nativeHeight * ratio / asset.Height;

            _root = new GameObject("Frisk_Corpse");
            _root.transform.localScale = Vector3.one * _scale;
            _rig = new Transform[count];
            for (int i = 0; i < count; i++)
                _rig[i] = new GameObject("FriskCorpseBone_" + FriskVisual.Names[i][0]).transform;
            for (int i = 0; i < count; i++)
            {
                int parent = FriskVisual.Parents[i];
                // All bones exist before parenting, so Parents may name any index; a negative
                // parent hangs the bone directly off the root.
                _rig[i].SetParent(parent < 0 ? _root.transform : _rig[parent], false);
                // Local offset is the bone's rest position minus its parent's, so the bones'
                // positions relative to the root equal FriskVisual.Rest times _scale.
                _rig[i].localPosition = FriskVisual.Rest[i] - (parent < 0 ? Vector3.zero : FriskVisual.Rest[parent]);
                _rig[i].localRotation = Quaternion.identity;
            }

            _joints = new FriskJoint[count];
            for (int i = 0; i < count; i++)
            {
                // Indices 5 and 8 take the palm path. When there is no end bone they use a fixed
                // downward direction whose x sign is mirrored between them.
                bool palm = i == FriskVisual.LHand || i == FriskVisual.RHand;
                int endBone = FriskVisual.Ends[i];
                Vector3 direction;
                // A bone with an end bone aims at that end's rest position; otherwise feet aim
                // forward and other bones aim up.
                if (endBone >= 0) direction = FriskVisual.Rest[endBone] - FriskVisual.Rest[i];
                else if (!palm)
                {
                    switch (i) { case FriskVisual.LFoot: case FriskVisual.RFoot: direction = Vector3.forward; break; default: direction = Vector3.up; break; }
                }
                else direction = new Vector3(i == FriskVisual.LHand ? 0.006f : -0.006f, -0.135f, 0.008f);
                Transform end = endBone >= 0 ? _native[endBone] : null;
                // Feet aim at a native toe bone instead of their Ends entry; Find may return null
                // when neither name exists.
                if (i == FriskVisual.LFoot) end = FriskBones.Find(_source.bones, new string[] { "toe.L", "toes.L" });
                if (i == FriskVisual.RFoot) end = FriskBones.Find(_source.bones, new string[] { "toe.R", "toes.R" });
                _joints[i] = new FriskJoint(_source, _native[i], end, _rig[i], direction, _basis, palm);
            }
            int layer = _source.gameObject.layer;
            // Meshes created here go into _ownedMeshes so that Cleanup destroys them.
            SkinnedMeshRenderer[] bodies = FriskSkinning.BuildBody(asset, _root.transform, _rig, layer, _ownedMeshes);
            if (bodies == null || bodies.Length == 0) return false;
            // The arm renderer is parented under _root, so it is destroyed together with the root.
            asset.Arms.Attach(_root.transform, _rig, layer, false);
            // Hides every renderer under the body, inactive ones included, recording each one's
            // flag first; the Frisk renderers live under a separate root, so they are not caught
            // here.
            foreach (SkinnedMeshRenderer renderer in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer == null) continue;
                _hidden.Add(renderer); _hiddenForce.Add(renderer.forceRenderingOff);
                renderer.forceRenderingOff = true;
            }
            // Posing once right away means the first rendered frame already shows the posed body.
            _ready = true; ApplyPose();
            FriskPlugin.Log.LogInfo("FRISK_41 corpse visual ready: bones=" + bestScore + "/" + count + ", scale=" + _scale.ToString("F3"));
            return true;
        }

        /// <summary>
        /// Projects all eight corners of the shared mesh's bounds onto the basis up axis and takes
        /// their span, scaled by the renderer's lossy y scale. A height outside 0.5 to 4, or NaN,
        /// falls back to 2.
        /// </summary>
        private static float BindHeight(SkinnedMeshRenderer source, Quaternion basis)
        {
            Bounds b = source.sharedMesh.bounds;
            Vector3 up = basis * Vector3.up;
            float minimum = float.MaxValue, maximum = float.MinValue;
            for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
            {
                float h = Vector3.Dot(b.center + Vector3.Scale(b.extents, new Vector3(x, y, z)), up);
                minimum = Mathf.Min(minimum, h); maximum = Mathf.Max(maximum, h);
            }
            float height = (maximum - minimum) * Mathf.Abs(source.transform.lossyScale.y);
            return height < 0.5f || height > 4f || float.IsNaN(height) ? 2f : height;
        }

        private void ApplyPose()
        {
            if (_source == null || _root == null) return;
            _root.transform.rotation = _source.transform.rotation * _basis;
            // Joints are applied in FriskVisual.Order, and a null joint is skipped.
            foreach (int index in FriskVisual.Order) _joints[index]?.Apply(Quaternion.identity);
            Transform pelvis = _native[FriskVisual.Pelvis];
            // Runs after the joints so the offset uses the pelvis position they produced, which
            // snaps the rig pelvis onto the native pelvis.
            if (pelvis != null) _root.transform.position += pelvis.position - _rig[FriskVisual.Pelvis].position;
        }

        private void LateUpdate()
        {
            if (!_ready) return;
            // A pose error stops further updates and restores the vanilla body.
            try { ApplyPose(); } catch (System.Exception ex) { FriskPlugin.Log.LogWarning("FRISK_41 corpse pose error; vanilla body restored: " + ex.Message); _ready = false; Cleanup(); }
        }

        /// <summary>
        /// The root is not a child of this object, so its active state follows this component's
        /// enable state by hand.
        /// </summary>
        private void OnEnable() { if (_root != null) _root.SetActive(true); }
        private void OnDisable() { if (_root != null) _root.SetActive(false); }

        private void OnDestroy() { Cleanup(); }
        /// <summary>
        /// Calling this again does nothing more, because the lists are cleared and _root is nulled,
        /// so OnDestroy after an earlier cleanup is harmless.
        /// </summary>
        private void Cleanup()
        {
            // Restores each renderer's own earlier flag rather than turning rendering back on.
            for (int i = 0; i < _hidden.Count; i++) if (_hidden[i] != null) _hidden[i].forceRenderingOff = _hiddenForce[i];
            _hidden.Clear(); _hiddenForce.Clear();
            if (_root != null) { _root.SetActive(false); Object.Destroy(_root); _root = null; }
            foreach (Mesh mesh in _ownedMeshes) if (mesh != null) Object.Destroy(mesh);
            foreach (Material material in _ownedMaterials) if (material != null) Object.Destroy(material);
            _ownedMeshes.Clear(); _ownedMaterials.Clear();
        }
    }
}
