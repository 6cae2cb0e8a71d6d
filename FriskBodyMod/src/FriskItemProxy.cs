/*
 * Builds and maintains private renderer copies for one held GrabbableObject: a world twin for each
 * mesh renderer and, when a camera is given and the item is not a radar booster, a view twin as
 * well. Create scans the item once, and RefreshParts later adds or drops parts as renderers appear
 * or vanish. Follow, called repeatedly, writes source and bone transforms through the supplied
 * FriskMap instances and copies meshes, blend shapes, materials, property blocks, layers and
 * shadow modes onto the twins. Non-radar sources are hidden through a static, reference-counted
 * mask table shared by all proxies, which ReleaseMask, Dispose and the once-per-frame
 * RestoreDroppedSources sweep undo. TryGetWorldCenter measures the live sources, and
 * CenterWorldCopyOn slides the world twins onto a target centre.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace FriskBodyMod
{
    // Independent item presentations. One proxy gives the physical source and
    // its world and view twins identical mesh/skin/material state, with a
    // corrected observer transform written to each. Radar meshes stay intact
    // here; FriskRadarSurface decides which materials the world twin uses.
    internal sealed class FriskItemProxy : System.IDisposable
    {
        /// <summary>
        /// Per-renderer entry in the shared mask table. Users counts outstanding claims, Original
        /// holds forceRenderingOff as it was before the first claim, and Owner is the item whose
        /// hold state the sweep checks.
        /// </summary>
        sealed class SourceMask
        {
            internal int Users;
            internal bool Original;
            internal GrabbableObject Owner;
        }
        // Multiple proxies on one object, or changing held/inventory
        // visuals while a proxy exists, must not overwrite the value this
        // proxy usurped. The count belongs to the usurped renderer, not
        // to the individual proxy that happened to hide it.
        static readonly Dictionary<Renderer, SourceMask> SourceMasks =
            new Dictionary<Renderer, SourceMask>();

        /// <summary>
        /// Only the first claim records the renderer's state, so every later claim returns that
        /// pre-hide value rather than the forced true. For example, on a visible renderer the first
        /// Claim returns false with Users at 1, and a second Claim also returns false with Users at
        /// 2.
        /// </summary>
        static bool Claim(Renderer source, GrabbableObject owner)
        {
            if (!SourceMasks.TryGetValue(source, out var state))
            {
                state = new SourceMask { Original = source.forceRenderingOff, Owner = owner };
                SourceMasks.Add(source, state);
            }
            state.Users++;
            source.forceRenderingOff = true;
            return state.Original;
        }
        static void ReleaseMask(Renderer source)
        {
            // ReferenceEquals rejects only a real null reference, so a destroyed Unity renderer,
            // which compares equal to null, can still be found and removed. The write below is
            // guarded separately.
            if (ReferenceEquals(source, null) || !SourceMasks.TryGetValue(source, out var state)) return;
            // The last release restores the renderer's original
            // forceRenderingOff value. While another claim remains, the
            // renderer stays hidden.
            state.Users--;
            if (state.Users > 0) return;
            if (source != null) source.forceRenderingOff = state.Original;
            SourceMasks.Remove(source);
        }
        static readonly List<Renderer> ExpiredMasks = new List<Renderer>();
        static int _lastMaskSweepFrame = -1;
        /// <summary>
        /// Runs at most once per frame. Any entry whose owner is destroyed or no longer held is
        /// restored and removed whatever its Users count, so later ReleaseMask calls for that
        /// renderer find nothing and return. Keys are gathered first because a Dictionary cannot be
        /// modified while it is being enumerated.
        /// </summary>
        internal static void RestoreDroppedSources()
        {
            if (_lastMaskSweepFrame == Time.frameCount || SourceMasks.Count == 0) return;
            _lastMaskSweepFrame = Time.frameCount;
            ExpiredMasks.Clear();
            // Items that are no longer held get their original render state
            // back, even if the proxy that hid them was never disposed.
            foreach (var pair in SourceMasks)
            {
                var owner = pair.Value.Owner;
                if (owner != null && (owner.isHeld || owner.playerHeldBy != null))
                    continue;
                if (pair.Key != null)
                    pair.Key.forceRenderingOff = pair.Value.Original;
                ExpiredMasks.Add(pair.Key);
            }
            foreach (var key in ExpiredMasks)
                SourceMasks.Remove(key);
            if (ExpiredMasks.Count != 0)
                FriskPlugin.Log?.LogInfo($"FRISK_39 restored {ExpiredMasks.Count} dropped item renderer(s); no lingering inventory invisibility.");
            ExpiredMasks.Clear();
        }
        /// <summary>
        /// One source renderer with its twins. The bone arrays are index-aligned with the source
        /// bones, the MeshFilter fields are set only for radar and bag items, and Properties is a
        /// reusable buffer for property-block copies.
        /// </summary>
        sealed class Part
        {
            internal Renderer Source, World, View;
            internal MeshFilter SourceMesh;
            internal MeshFilter WorldMesh;
            internal MeshFilter ViewMesh;
            internal FriskRadarSurface RadarSurface;
            internal bool OriginalForceOff;
            internal Transform[] SourceBones;
            internal Transform[] WorldBones, ViewBones;
            internal MaterialPropertyBlock Properties =
                new MaterialPropertyBlock();
        }

        internal readonly GrabbableObject Item;
        readonly GameObject _root;
        readonly List<Part> _parts = new List<Part>();
        readonly List<Renderer> _scan = new List<Renderer>();
        /// <summary>
        /// Auxiliary renderers this proxy hid without making a part. Each entry holds exactly one
        /// claim, which is released on reclassification or in Dispose.
        /// </summary>
        readonly HashSet<Renderer> _hiddenHelpers = new HashSet<Renderer>();
        readonly Dictionary<Renderer, Part> _bySource = new Dictionary<Renderer, Part>();
        readonly bool _radar;
        readonly bool _bag;
        readonly bool _scopeCamera;
        readonly Camera _camera;
        /// <summary>
        /// Frame of the last RefreshParts run. The value -1 means no refresh has happened yet,
        /// which makes Follow refresh.
        /// </summary>
        int _refreshFrame = -1;
        bool _disposed;

        FriskItemProxy(GrabbableObject item, Transform parent, Camera camera)
        {
            Item = item;
            _camera = camera;
            _radar = item is RadarBoosterItem;
            _bag = FriskVisual.IsBeltBag(item);
            // Only bags, radar boosters and shovels, and only when a camera is given, register
            // their twins with FriskItemCameras.
            _scopeCamera = camera != null && (_bag || _radar || item is Shovel);
            // Every twin is created under this root, so destroying it in Dispose removes all of
            // them. Passing false to SetParent keeps the root at the parent's local origin.
            _root = new GameObject("Frisk_ItemVisuals_" + item.name);
            _root.transform.SetParent(parent, false);
        }

        /// <summary>
        /// Disposes the proxy and returns null when the scan found nothing to copy. Radar boosters
        /// and bags are kept even when empty, because later refreshes may add parts. On an
        /// exception the partial proxy is disposed, releasing its claims, before the exception is
        /// rethrown.
        /// </summary>
        internal static FriskItemProxy Create(GrabbableObject item, Transform parent, Camera camera)
        {
            var proxy = new FriskItemProxy(item, parent, camera);
            try
            {
                proxy.RefreshParts();
                if (proxy._parts.Count > 0 || proxy._radar || proxy._bag) return proxy;
                proxy.Dispose();
                return null;
            }
            catch { proxy.Dispose(); throw; }
        }

        void RefreshParts()
        {
            // Follow and TryGetWorldCenter can both call this in one frame; the guard limits the
            // scan to once per frame.
            if (_refreshFrame == Time.frameCount)
                return;
            _refreshFrame = Time.frameCount;
            // Scrap can gain, replace or despawn renderers while held.
            // Drop parts whose source is gone, then copy new parts on first
            // appearance.
            for (int i = _parts.Count - 1; i >= 0; i--)
            {
                var part = _parts[i];
                if (part.Source != null) continue;
                _bySource.Remove(part.Source);
                ReleasePart(part);
                _parts.RemoveAt(i);
            }
            // Passing true includes inactive renderers. The list overload fills _scan, which is
            // cleared after the loop.
            Item.GetComponentsInChildren<Renderer>(true, _scan);
            foreach (var source in _scan)
            {
                if (!(source is MeshRenderer || source is SkinnedMeshRenderer)) continue;
                if (source == null) continue;
                // For bags and radar boosters, a renderer whose nearest GrabbableObject parent is
                // another item belongs to nested content and is skipped.
                if ((_bag || _radar) && source.GetComponentInParent<GrabbableObject>(true) != Item) continue;
                FriskRadarSurface radarSurface = _radar
                    ? FriskRadar.Surface((RadarBoosterItem)Item, source) : null;
                // A radar renderer is a helper when its overall surface role is anything but Body.
                // For bags and shovels, marker renderers are helpers. In all other cases a
                // renderer is a helper only if it is auxiliary.
                bool helper = radarSurface != null
                    ? radarSurface.Overall != FriskRadarSurface.Role.Body
                    : (_bag || Item is Shovel) && FriskRadar.IsMarker(Item, source);
                bool auxiliary = !_radar && FriskScrapVisualFilter.IsAuxiliary(source, Item);
                if (auxiliary)
                {
                    helper = true;
                    // Only the first sighting adds a claim. On later scans the renderer is
                    // re-hidden without a new claim, and only while its mask still exists, since
                    // the sweep may have removed it.
                    if (_hiddenHelpers.Add(source))
                    {
                        Claim(source, Item);
                        FriskPlugin.Log?.LogInfo($"FRISK_39 filtered scrap helper: {Item.name}/{source.name}");
                    }
                    else if (SourceMasks.ContainsKey(source)) source.forceRenderingOff = true;
                }
                else if (_hiddenHelpers.Remove(source))
                {
                    // Reclassified as geometry. Restore the source before
                    // creating its presentation.
                    ReleaseMask(source);
                }
                // A source that already has a part but is now a helper loses its twins and its
                // part claim. An auxiliary source stays hidden under the helper claim that
                // remains.
                if (_bySource.TryGetValue(source, out var existing))
                {
                    if (helper)
                    {
                        ReleasePart(existing);
                        _parts.Remove(existing);
                        _bySource.Remove(source);
                        if (auxiliary && SourceMasks.ContainsKey(source))
                            source.forceRenderingOff = true;
                    }
                    else existing.RadarSurface = radarSurface;
                    continue;
                }
                if (helper) continue;
                var meshFilter = source.GetComponent<MeshFilter>();
                // Renderers with no mesh are skipped, because Copy reads the MeshFilter's
                // sharedMesh directly.
                if (source is MeshRenderer && (meshFilter == null || meshFilter.sharedMesh == null))
                    continue;
                if (source is SkinnedMeshRenderer skinned && skinned.sharedMesh == null)
                    continue;

                // For a non-radar source, Claim returns the state from before any proxy hid it, so
                // Live can tell whether the game itself had already hidden the renderer.
                var part = new Part { Source = source, RadarSurface = radarSurface,
                    // A radar part keeps its own forceRenderingOff state; it is
                    // not claimed by the proxy.
                    OriginalForceOff = _radar ? source.forceRenderingOff : Claim(source, Item) };
                _parts.Add(part);
                _bySource.Add(source, part);
                // Every part gets a world twin. A view twin is created only when a camera exists
                // and the item is not a radar booster.
                part.World = Copy(source, "World", out part.WorldBones);
                if (_camera != null && !_radar)
                    part.View = Copy(source, "View", out part.ViewBones);
                if (source is SkinnedMeshRenderer sourceSkin) part.SourceBones = sourceSkin.bones;
                // Radar and bag twins track the physical mesh as it changes.
                if (_radar || _bag)
                {
                    if (meshFilter != null)
                    {
                        part.SourceMesh = meshFilter;
                        part.WorldMesh = part.World.GetComponent<MeshFilter>();
                        part.ViewMesh = part.View != null ? part.View.GetComponent<MeshFilter>() : null;
                    }
                }
                if (_radar)
                {
                    FriskItemCameras.Add(source, FriskItemCameras.Audience.RadarSource, _camera, part);
                    FriskItemCameras.Add(part.World, FriskItemCameras.Audience.RadarWorld, _camera, part);
                }
                else if (_scopeCamera)
                {
                    FriskItemCameras.Add(part.World, FriskItemCameras.Audience.World, _camera, null);
                    FriskItemCameras.Add(part.View, FriskItemCameras.Audience.View, _camera, null);
                }
                if (!_radar) source.forceRenderingOff = true;
            }
            _scan.Clear();
        }

        /// <summary>
        /// Radar sources were never claimed, so only their camera registration is removed; every
        /// other source releases one claim. Twins are disabled before Destroy because Destroy takes
        /// effect only at the end of the frame.
        /// </summary>
        void ReleasePart(Part part)
        {
            if (_radar) FriskItemCameras.Remove(part.Source, part);
            else ReleaseMask(part.Source);
            foreach (var renderer in new[] { part.World, part.View })
            {
                if (renderer == null) continue;
                FriskItemCameras.Remove(renderer, null);
                renderer.enabled = false;
                UnityEngine.Object.Destroy(renderer.gameObject);
            }
        }

        /// <summary>
        /// A source that was already hidden before its claim, shown by OriginalForceOff, counts as
        /// not live, so its twins stay hidden as well.
        /// </summary>
        static bool Live(Part part)
        {
            return part.Source != null && part.Source.enabled
                && part.Source.gameObject.activeInHierarchy
                && !part.OriginalForceOff;
        }

        // When no part of a bag is live, the part with the largest local
        // bounds is shown instead so the bag does not vanish.
        Part BagFallback()
        {
            // Returns null as soon as any part is live. Otherwise it compares the squared size of
            // each part's localBounds. For example, sizes (1,1,1) and (2,0.5,0.5) give 3 and 4.5,
            // so the second wins. A part whose bounds have zero size is never chosen, because the
            // comparison is strictly greater than 0.
            Part best = null;
            float largest = 0f;
            foreach (var part in _parts)
            {
                if (Live(part)) return null;
                if (part.Source != null)
                {
                    float squaredDiagonal = part.Source.localBounds.size.sqrMagnitude;
                    if (squaredDiagonal > largest) { best = part; largest = squaredDiagonal; }
                }
            }
            return best;
        }

        // World-space centre of the live source renderers.
        internal bool TryGetWorldCenter(out Vector3 center)
        {
            center = Vector3.zero;
            Bounds combined = default; bool any = false;
            // Bag contents change while the bag is held, so the parts are refreshed before
            // measuring.
            if (_bag) RefreshParts();
            var bagFallback = _bag ? BagFallback() : null;
            foreach (var part in _parts)
            {
                if (!Live(part) && part != bagFallback) continue;
                if (part.Source == null) continue;
                Bounds sourceBounds = part.Source.bounds;
                if (_bag && (part.Source is MeshRenderer || part == bagFallback))
                {
                    // For bags, project the full mesh-space AABB through the
                    // renderer transform instead of trusting the renderer's
                    // world bounds.
                    var local = part.Source.localBounds;
                    // The bounds start with zero size at the transformed centre and then take in
                    // all eight corners, centre plus or minus the extents on each axis. This
                    // yields the axis-aligned box around the rotated and scaled mesh box.
                    sourceBounds = new Bounds(
                        part.Source.transform.TransformPoint(local.center),
                        Vector3.zero);
                    for (int x = -1; x <= 1; x += 2)
                        for (int y = -1; y <= 1; y += 2)
                            for (int z = -1; z <= 1; z += 2)
                                sourceBounds.Encapsulate(
                                    part.Source.transform.TransformPoint(
                                        local.center + Vector3.Scale(local.extents,
                                            new Vector3(x, y, z))));
                }
                // Rejects a NaN or infinite centre x, and any size whose squared magnitude is
                // below 0.000001 (a diagonal of 0.001) or above 100 (a diagonal of 10 units).
                if (float.IsNaN(sourceBounds.center.x) || float.IsInfinity(sourceBounds.center.x)
                    || sourceBounds.size.sqrMagnitude < 0.000001f
                    || sourceBounds.size.sqrMagnitude > 100f)
                    continue;
                if (!any) { combined = sourceBounds; any = true; }
                else combined.Encapsulate(sourceBounds);
            }
            if (!any) return false;
            center = combined.center;
            return true;
        }

        // First build the combined bounds of every enabled world twin, then
        // slide all of them by one delta so the combined center is
        // desiredCenter. World rotation/shape is never modified. Broken or
        // degenerate bounds are skipped, and non-bag items move only a
        // limited distance.
        internal void CenterWorldCopyOn(Vector3 desiredCenter)
        {
            // Twins that are disabled or not yet created are left out of both the measurement and
            // the move.
            if (_disposed || _parts.Count == 0) return;
            Bounds combined = default; bool any = false;
            foreach (var part in _parts)
            {
                if (part.World == null || !part.World.enabled) continue;
                Bounds b = part.World.bounds;
                Vector3 size = b.size;
                if (float.IsNaN(b.center.x) || float.IsNaN(b.center.y) || float.IsNaN(b.center.z)
                    || float.IsInfinity(b.center.x) || float.IsInfinity(b.center.y) || float.IsInfinity(b.center.z)
                    || size.sqrMagnitude < 0.0000001f || size.sqrMagnitude > 36f)
                    continue;
                if (!any) { combined = b; any = true; }
                else combined.Encapsulate(b);
            }
            if (!any) return;
            Vector3 delta = desiredCenter - combined.center;
            // 1.44 is 1.2 squared, so a non-bag item is not moved at all when the needed shift
            // exceeds 1.2 units. Bags move any distance. The size limit of 36 above caps each
            // twin's diagonal at 6 units.
            if (!_bag && delta.sqrMagnitude > 1.44f) return;
            foreach (var part in _parts)
            {
                if (part.World == null || !part.World.enabled) continue;
                part.World.transform.position += delta;
            }
        }

        /// <summary>
        /// Returns a disabled twin that Follow later enables. The non-skinned branch reads the
        /// source's MeshFilter, which RefreshParts has already checked exists and holds a mesh.
        /// </summary>
        Renderer Copy(Renderer source, string suffix, out Transform[] bones)
        {
            bones = null;

            var root = new GameObject("Frisk_" + suffix + "_" + source.name);
            root.transform.SetParent(_root.transform, false);
            Renderer copy;
            if (source is SkinnedMeshRenderer skinnedSource)
            {
                // Use a private rig. The original bones belong to the game's
                // own skeleton; aliasing them would alter the first-person
                // held item.
                var skinned = root.AddComponent<SkinnedMeshRenderer>();
                skinned.sharedMesh = skinnedSource.sharedMesh;
                skinned.quality = skinnedSource.quality;
                // Reuse the original mesh's skinned local bounds so the copy
                // is not culled when its root lies outside the mesh.
                skinned.localBounds = skinnedSource.localBounds;
                skinned.updateWhenOffscreen = true;
                // One empty transform is created per source bone, each a direct child of the twin
                // root and matched by index. Follow writes mapped poses into them.
                bones = new Transform[skinnedSource.bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    bones[i] = new GameObject("Frisk_PropBone_" + i).transform;
                    bones[i].SetParent(root.transform, false);
                }
                skinned.bones = bones;
                skinned.rootBone = root.transform;
                copy = skinned;
            }
            else
            {
                var filter = root.AddComponent<MeshFilter>();
                filter.sharedMesh = source.GetComponent<MeshFilter>().sharedMesh;
                copy = root.AddComponent<MeshRenderer>();
            }
            copy.sharedMaterials = source.sharedMaterials;
            copy.enabled = false;
            copy.receiveShadows = source.receiveShadows;
            return copy;
        }

        /// <summary>
        /// Radar boosters and bags refresh on every call, which RefreshParts limits to once per
        /// frame. Other items refresh on the first call and then at most once every 20 frames.
        /// </summary>
        internal void Follow(FriskMap world, FriskMap view, int worldLayer, int viewLayer,
            bool showView, bool holstered = false)
        {
            if (_disposed || Item == null) return;
            if (_radar || _bag || _refreshFrame < 0 || (Time.frameCount - _refreshFrame) >= 20)
                RefreshParts();
            var bagFallback = _bag ? BagFallback() : null;
            foreach (var part in _parts)
            {
                if (part.Source == null)
                {
                    if (part.World != null) part.World.enabled = false;
                    if (part.View != null) part.View.enabled = false;
                    continue;
                }
                // The bag fallback part counts as live so that a bag with no live part still shows
                // one twin.
                bool live = Live(part) || part == bagFallback;
                // Only radar and bag parts have SourceMesh set. Their twins pick up any mesh swap
                // on the source.
                if (part.SourceMesh != null)
                {
                    var sourceMesh = part.SourceMesh.sharedMesh;
                    if (part.WorldMesh != null && part.WorldMesh.sharedMesh != sourceMesh)
                        part.WorldMesh.sharedMesh = sourceMesh;
                    if (part.ViewMesh != null && part.ViewMesh.sharedMesh != sourceMesh)
                        part.ViewMesh.sharedMesh = sourceMesh;
                }
                // The radar source's camera registration and the world twin's owner use the camera
                // only while showView is true, and null otherwise.
                if (_radar)
                {
                    var sourceCamera = showView ? _camera : null;
                    FriskItemCameras.Add(part.Source,
                        FriskItemCameras.Audience.RadarSource, sourceCamera, part);
                    FriskItemCameras.SetWorldOwner(part.World, sourceCamera);
                }
                else if (_scopeCamera)
                    FriskItemCameras.SetWorldOwner(part.World,
                        showView ? _camera : null);
                // The world twin takes its transform through the world map and the view twin
                // through the view map.
                world.Apply(part.Source.transform, part.World.transform);
                if (part.View != null)
                    view.Apply(part.Source.transform, part.View.transform);
                if (part.SourceBones != null)
                {
                    for (int i = 0; i < part.SourceBones.Length; i++)
                    {
                        if (part.SourceBones[i] == null) continue;
                        // Remap each source bone once into the world and view
                        // prop rigs.
                        world.Apply(part.SourceBones[i],
                            part.WorldBones[i]);
                        if (part.ViewBones != null)
                        {
                            view.Apply(part.SourceBones[i],
                                part.ViewBones[i]);
                        }
                    }
                    // SourceBones is set only for skinned sources, and Copy builds skinned twins
                    // for them, so these casts match the renderer types.
                    var skinned = (SkinnedMeshRenderer)part.Source;
                    for (int i = 0; skinned.sharedMesh != null && i < skinned.sharedMesh.blendShapeCount; i++)
                    {
                        float weight = skinned.GetBlendShapeWeight(i);
                        ((SkinnedMeshRenderer)part.World).SetBlendShapeWeight(i, weight);
                        if (part.View != null)
                            ((SkinnedMeshRenderer)part.View).SetBlendShapeWeight(i, weight);
                    }
                }
                // The whole-renderer property block goes to the world twin, and later to the view
                // twin. For radar parts, each material slot's block is copied as well, and empty
                // blocks are cleared by passing null.
                part.Source.GetPropertyBlock(part.Properties);
                part.World.SetPropertyBlock(part.Properties);
                // A radar world twin takes the materials chosen by its RadarSurface. Other world
                // twins, and every view twin, use the source's shared materials.
                Material[] worldMaterials = _radar
                    ? part.RadarSurface.PhysicalMaterials(part.Source)
                    : part.Source.sharedMaterials;
                part.World.sharedMaterials = worldMaterials;
                part.World.gameObject.layer =
                    _radar ? part.Source.gameObject.layer : worldLayer;
                if (_radar)
                {
                    part.World.renderingLayerMask =
                        part.Source.renderingLayerMask;
                    // Copy the per-material property block of every slot.
                    for (int slot = 0; slot < worldMaterials.Length; slot++)
                    {
                        part.Source.GetPropertyBlock(part.Properties, slot);
                        part.World.SetPropertyBlock(
                            part.Properties.isEmpty ? null : part.Properties,
                            slot);
                    }
                }
                // On bags, a TwoSided shadow mode is turned into On. Every other mode is copied
                // unchanged.
                part.World.shadowCastingMode =
                    _bag && part.Source.shadowCastingMode == ShadowCastingMode.TwoSided
                    ? ShadowCastingMode.On
                    : part.Source.shadowCastingMode;
                part.World.enabled = live;
                if (part.View != null)
                {
                    part.View.SetPropertyBlock(part.Properties);
                    part.View.sharedMaterials = part.Source.sharedMaterials;
                    part.View.gameObject.layer = viewLayer;
                    part.View.shadowCastingMode = ShadowCastingMode.Off;
                    // The view twin is shown only when the part is live, the caller asks for the
                    // view and the item is not holstered. It never casts shadows.
                    part.View.enabled = live && showView && !holstered;
                }
                // The source is hidden again on every call while its mask exists, so it stays off
                // even if something else clears forceRenderingOff.
                if (!_radar && SourceMasks.ContainsKey(part.Source)) part.Source.forceRenderingOff = true;
            }
        }

        static void UnclaimHelper(Renderer source) => ReleaseMask(source);
        /// <summary>
        /// Safe to call more than once. Helper claims are released first, then each part's claim
        /// and twins, and last the root is destroyed, which takes effect at the end of the frame.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var source in _hiddenHelpers) UnclaimHelper(source);
            _hiddenHelpers.Clear();
            foreach (var part in _parts) ReleasePart(part);
            _parts.Clear();
            _bySource.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }
    }
}
