/*
 * Tracks radar booster items and sorts their renderers into map-only, hidden or body parts through
 * the per-camera renderer rules. Tick runs from the plugin's LateUpdate: it keeps a booster list
 * built from spawned network objects and walks each active booster's renderers, plus a radar icon
 * parented elsewhere. It registers rules under a private token and retires surfaces whose
 * renderers were not seen during the tick. Renderers whose surface reports mixed roles are tracked
 * separately, so the camera hooks can call ApplySlots and RestoreSlots for each render. Clear
 * undoes every surface and rule and drops all caches.
 */
using UnityEngine;

namespace FriskBodyMod;
internal static class FriskRadar
{
    /// <summary>
    /// Maps each network id to the object last inspected under it, so a spawned object is searched
    /// for a booster only when its id first appears or its object changes.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<ulong, Unity.Netcode.NetworkObject> Seen =
        new System.Collections.Generic.Dictionary<ulong, Unity.Netcode.NetworkObject>();
    private static readonly System.Collections.Generic.List<RadarBoosterItem> Boosters =
        new System.Collections.Generic.List<RadarBoosterItem>();
    /// <summary>
    /// Ids and renderers to drop are buffered in these lists because a dictionary cannot be changed
    /// while it is being enumerated.
    /// </summary>
    private static readonly System.Collections.Generic.List<ulong> Gone = new System.Collections.Generic.List<ulong>();
    private static readonly System.Collections.Generic.List<Renderer> Scratch = new System.Collections.Generic.List<Renderer>();
    private static readonly System.Collections.Generic.Dictionary<Renderer, FriskRadarSurface> Surfaces = new System.Collections.Generic.Dictionary<Renderer, FriskRadarSurface>();
    /// <summary>
    /// Renderers handled this tick; this set also dedupes a renderer reached through two collected
    /// roots.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<Renderer> Current = new System.Collections.Generic.HashSet<Renderer>();
    private static readonly System.Collections.Generic.HashSet<Renderer> Mixed = new System.Collections.Generic.HashSet<Renderer>();
    private static readonly System.Collections.Generic.List<Renderer> Retired = new System.Collections.Generic.List<Renderer>();
    /// <summary>
    /// Passed with every Add and Remove, so only rules this class created are removed; a rule that
    /// another caller re-added carries a different token and survives.
    /// </summary>
    private static readonly object HelperToken = new object();
    private static Unity.Netcode.NetworkManager _manager;

    internal static bool IsMarker(GrabbableObject item, Renderer renderer)
    {
        var transform = renderer.transform;
        // The icon test is skipped when the icon is the item root itself, since every renderer
        // under the item would then match.
        if (item.radarIcon != null && item.radarIcon != item.transform &&
            (transform == item.radarIcon || transform.IsChildOf(item.radarIcon)))
        { return true; }

        // Walks from the renderer up to, but not including, the item root; if the renderer is not
        // under the item, the walk goes all the way to the scene root.
        for (var node = transform; node != null && node != item.transform; node = node.parent)
        {
            var name = node.name;
            if (name.IndexOf("RadarBoosterDot", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("MapDot", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("RadarDot", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("MapIcon", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("RadarMarker", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("RadarIcon", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("MapLabel", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("MapRadar", System.StringComparison.OrdinalIgnoreCase) >= 0)
            { return true; }
        }

        // Falls back to a prefix match on the renderer's layer name.
        var layerName = LayerMask.LayerToName(renderer.gameObject.layer);
        return layerName != null && layerName.StartsWith("MapRadar", System.StringComparison.OrdinalIgnoreCase);
    }
    internal static FriskRadarSurface Surface(RadarBoosterItem item, Renderer renderer)
    {
        // A surface is created once per renderer and refreshed on each call, so one instance keeps
        // that renderer's state across ticks.
        if (!Surfaces.TryGetValue(renderer, out var surface)) { surface = new FriskRadarSurface(); Surfaces.Add(renderer, surface); }
        surface.Refresh(item, renderer);
        return surface;
    }
    private static void Collect(Transform root, RadarBoosterItem item, bool detachedIcon)
    {
        if (root == null) return;
        // Fills the shared Scratch list, inactive children included, instead of allocating a new
        // array per call; the list is cleared at the end.
        root.GetComponentsInChildren(true, Scratch);
        foreach (var renderer in Scratch)
        {
            if (renderer == null || !Current.Add(renderer)) continue;
            // Outside a detached icon, a renderer whose nearest GrabbableObject is another item,
            // such as one nested inside the booster, is dropped and unmarked so another booster's
            // pass can still claim it.
            if (!detachedIcon && renderer.GetComponentInParent<GrabbableObject>(true) != item) { Current.Remove(renderer); continue; }
            var surface = Surface(item, renderer);
            // Every renderer under a detached icon is treated as map-only; otherwise the surface
            // decides the role.
            var role = detachedIcon ? FriskRadarSurface.Role.Map : surface.Overall;
            surface.Report(renderer, role);
            // Body renderers lose any rule this class set earlier; Map renderers are drawn only by
            // the map camera, and every other role by no camera.
            if (role == FriskRadarSurface.Role.Body) FriskItemCameras.Remove(renderer, HelperToken);
            else FriskItemCameras.Add(renderer, role == FriskRadarSurface.Role.Map ? FriskItemCameras.Audience.Map : FriskItemCameras.Audience.Hidden, null, HelperToken);
            // Mixed surfaces keep their whole-renderer rule and also get per-camera slot changes
            // from ApplySlots.
            if (surface.Mixed) Mixed.Add(renderer);
        }
        Scratch.Clear();
    }
    internal static void ApplySlots(bool map) { foreach (var renderer in Mixed) if (renderer != null) Surfaces[renderer].Apply(renderer, map); }
    internal static void RestoreSlots() { foreach (var renderer in Mixed) Surfaces[renderer].Restore(renderer); }
    internal static void Tick(bool enabled)
    {
        var manager = Unity.Netcode.NetworkManager.Singleton;
        // With no enabled caller or no listening network manager, everything is undone, and this
        // happens again on every tick.
        if (!enabled || manager == null || !manager.IsListening || manager.SpawnManager == null) { Clear(); return; }
        // A different manager instance drops all old state and seeds the list with every booster
        // in the scene, inactive ones included.
        if (_manager != manager)
        {
            Clear();
            _manager = manager;
            foreach (var booster in Object.FindObjectsOfType<RadarBoosterItem>(true))
                if (booster != null && !Boosters.Contains(booster)) Boosters.Add(booster);
        }
        foreach (var entry in manager.SpawnManager.SpawnedObjects)
        {
            // An id already seen with the same object is skipped, so the component search runs
            // once per spawned object.
            if (Seen.TryGetValue(entry.Key, out var old) && old == entry.Value) continue;
            Seen[entry.Key] = entry.Value;
            var booster = entry.Value == null ? null : entry.Value.GetComponentInChildren<RadarBoosterItem>(true);
            if (booster != null && !Boosters.Contains(booster)) Boosters.Add(booster);
        }
        // Ids whose object was destroyed or despawned are forgotten, so an object that later
        // appears under a reused id is inspected again.
        foreach (var entry in Seen) if (entry.Value == null || !entry.Value.IsSpawned) Gone.Add(entry.Key);
        foreach (var networkId in Gone) Seen.Remove(networkId);
        Gone.Clear();
        Current.Clear();
        Mixed.Clear();
        // The reverse loop lets destroyed boosters be removed in place; inactive boosters stay in
        // the list but are skipped.
        for (int i = Boosters.Count - 1; i >= 0; i--)
        {
            var booster = Boosters[i];
            if (booster == null) { Boosters.RemoveAt(i); continue; }
            if (!booster.isActiveAndEnabled) continue;
            Collect(booster.transform, booster, false);
            // An icon outside the booster's hierarchy is collected separately, with every renderer
            // under it forced to the map role.
            if (booster.radarIcon != null && !booster.radarIcon.IsChildOf(booster.transform)) Collect(booster.radarIcon, booster, true);
        }
        // Any surface not reached this tick, because its booster is gone or inactive or its
        // renderer moved, is restored and its rule removed.
        foreach (var entry in Surfaces) if (!Current.Contains(entry.Key)) Retired.Add(entry.Key);
        foreach (var renderer in Retired)
        {
            Surfaces[renderer].Restore(renderer);
            FriskItemCameras.Remove(renderer, HelperToken);
            Surfaces.Remove(renderer);
        }
        Retired.Clear();
    }
    internal static void Clear()
    {
        foreach (var entry in Surfaces) { entry.Value.Restore(entry.Key); FriskItemCameras.Remove(entry.Key, HelperToken); }
        Surfaces.Clear();
        Mixed.Clear();
        Current.Clear();
        Seen.Clear();
        Boosters.Clear();
        Gone.Clear();
        Retired.Clear();
        _manager = null;
        FriskRadarSurface.CleanUp();
    }
}
