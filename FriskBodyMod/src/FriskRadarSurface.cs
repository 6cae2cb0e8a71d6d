/*
 * Sorts a radar booster's renderers, and each material slot within them, into body, map or helper
 * roles, and swaps per-slot material arrays so one renderer can show only some slots. Refresh runs
 * at most once per frame for each instance. It first calls Restore to put native materials back,
 * then classifies by hierarchy, layer and mesh names, mesh and submesh bounds, and material names,
 * shaders, transparency and tint colours. When slots disagree, Apply installs either the body-only
 * or the non-helper array, and every excluded slot gets one shared material whose passes are all
 * switched off. The static scratch list and property blocks are shared by every instance, and
 * CleanUp destroys the shared material.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace FriskBodyMod;

internal sealed class FriskRadarSurface
{
    /// <summary>
    /// Scratch list reused by Refresh, Restore and NoDraw to read a renderer's shared materials
    /// without allocating; its contents belong to whichever call filled it last.
    /// </summary>
    private static readonly List<Material> Materials = new();
    /// <summary>
    /// Renderer-wide block, filled in Refresh before any Slot call, so a block override of a tint
    /// wins over the material's own colour.
    /// </summary>
    private static readonly MaterialPropertyBlock SharedBlock = new();
    /// <summary>
    /// Per-slot block, refilled for each slot index just before Slot reads it.
    /// </summary>
    private static readonly MaterialPropertyBlock SlotBlock = new();
    /// <summary>
    /// Colour properties checked by Slot in this order; the last entry, the emissive colour, is
    /// left out of the alpha-based transparency test.
    /// </summary>
    private static readonly int[] Tints =
    {
        Shader.PropertyToID("_BaseColor"), Shader.PropertyToID("_UnlitColor"),
        Shader.PropertyToID("_Color"), Shader.PropertyToID("_TintColor"),
        Shader.PropertyToID("_EmissiveColor")
    };

    internal enum Role { Body, Map, Helper }
    internal Role Overall;
    /// <summary>
    /// True only after a Refresh found slots with more than one role; Apply and PhysicalMaterials
    /// use the per-slot arrays only then.
    /// </summary>
    internal bool Mixed { get; private set; }
    /// <summary>
    /// _native holds the classified slots, _ordinary keeps only body slots, _ship keeps body and
    /// map slots; _applied is whichever of _ordinary or _ship is currently on the renderer, or
    /// null.
    /// </summary>
    private Material[] _native, _ordinary, _ship, _applied;
    /// <summary>
    /// Time.frameCount of the last Refresh; -1 means never refreshed, so the first call always
    /// runs.
    /// </summary>
    internal int Frame = -1;
    /// <summary>
    /// Last role and mixed state written to the log, so Report logs only on a change.
    /// </summary>
    private bool _reported, _reportedMixed;
    private Role _reportedRole;
    /// <summary>
    /// One no-draw material shared by every instance, created lazily by NoDraw.
    /// </summary>
    private static Material _noDraw;

    /// <summary>
    /// Case-insensitive substring test; a null text never matches.
    /// </summary>
    private static bool Contains(string text, string token) =>
        text is not null && text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
    private static bool HelperName(string name) =>
        Contains(name, "ScanNode") || Contains(name, "Scan Node") || Contains(name, "ScanVolume") ||
        Contains(name, "Trigger") || Contains(name, "Collider") || Contains(name, "Collision") ||
        Contains(name, "Occlusion") || Contains(name, "Debug") || Contains(name, "Gizmo") ||
        Contains(name, "Placement") || Contains(name, "Bounds") || Contains(name, "BoundBox") ||
        Contains(name, "BoundingBox") || Contains(name, "Volume") || Contains(name, "Projector") ||
        Contains(name, "Projection") || Contains(name, "Wireframe") || Contains(name, "Preview") ||
        Contains(name, "Helper");
    private static bool MapName(string name) =>
        Contains(name, "MapDot") || Contains(name, "MapIcon") || Contains(name, "RadarBoosterDot") ||
        Contains(name, "RadarMarker") || Contains(name, "MapRadar");

    internal void Refresh(RadarBoosterItem item, Renderer renderer)
    {
        // Later calls in the same frame keep the earlier result.
        if (Frame == Time.frameCount) return;
        // Puts the native materials back first, so the GetSharedMaterials call below classifies
        // the real slots rather than the no-draw substitutes from the previous Apply.
        if (_applied is not null) Restore(renderer);
        Frame = Time.frameCount; Mixed = false;
        if (FriskRadar.IsMarker(item, renderer)) { Overall = Role.Map; return; }
        var trigger = false;
        // Walks from the renderer up to, but not including, the item's own transform; any
        // helper-like component, name or layer on the way makes the whole renderer a helper, while
        // a trigger collider only feeds the size-based tests in Slot.
        for (var transform = renderer.transform; transform != null && transform != item.transform; transform = transform.parent)
        {
            var layerName = LayerMask.LayerToName(transform.gameObject.layer);
            if (transform.GetComponent<ScanNodeProperties>() != null || HelperName(transform.name) ||
                Contains(layerName, "ScanNode") || Contains(layerName, "Trigger") ||
                Contains(layerName, "NotRendered") || Contains(layerName, "Gizmo") ||
                Contains(layerName, "Debug") || Contains(layerName, "Collider")) { Overall = Role.Helper; return; }
            var component = transform.GetComponent<Collider>(); trigger |= component != null && component.isTrigger;
        }
        var filter = renderer.GetComponent<MeshFilter>();
        // Mesh filter first, skinned mesh otherwise; with neither, the size flags stay false.
        var mesh = filter != null ? filter.sharedMesh : (renderer as SkinnedMeshRenderer)?.sharedMesh;
        var primitive = false; var broad = false; var flat = false;
        if (mesh != null)
        {
            // Size of the mesh bounds scaled by the renderer's lossy scale.
            var size = Vector3.Scale(mesh.bounds.size, renderer.transform.lossyScale);
            var dx = Mathf.Abs(size.x); var dy = Mathf.Abs(size.y); var dz = Mathf.Abs(size.z);
            var max = Mathf.Max(dx, Mathf.Max(dy, dz)); var min = Mathf.Min(dx, Mathf.Min(dy, dz));
            // dx+dy+dz-max-min is the middle extent, so broad needs the longest side at least .22
            // and the middle one at least .15; e.g. size (.4, .02, .3) gives max .4, middle .3,
            // min .02, so broad, and flat since .02 < .4*.16 = .064.
            broad = max >= .22f && dx + dy + dz - max - min >= .15f;
            flat = broad && min < max * .16f;
            var name = mesh.name ?? "";
            // Primitive means at most 32 vertices or one of these primitive mesh names.
            primitive = mesh.vertexCount <= 32 || name.Equals("Cube", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Quad", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Cylinder", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Plane", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Sphere", StringComparison.OrdinalIgnoreCase);
            // A helper-like mesh name settles the renderer's role before any material is read.
            if (HelperName(name)) { Overall = Role.Helper; return; }
        }
        Materials.Clear();
        renderer.GetSharedMaterials(Materials);
        var count = Materials.Count;
        // A renderer with no material slots is treated as body and keeps Mixed false.
        if (count == 0) { Overall = Role.Body; return; }
        // The three slot arrays are reallocated only when the slot count changes; otherwise they
        // are overwritten in place, so an array earlier returned by PhysicalMaterials changes too.
        if (_native is null || _native.Length != count)
        {
            _native = new Material[count]; _ordinary = new Material[count]; _ship = new Material[count];
        }
        renderer.GetPropertyBlock(SharedBlock);
        var body = false; var map = false; var helper = false;
        for (var index = 0; index < count; index++)
        {
            var material = Materials[index];
            renderer.GetPropertyBlock(SlotBlock, index);
            var slotBroad = broad; var slotFlat = flat; var slotPrimitive = primitive;
            // With several submeshes, slot index matches submesh index, so each slot is sized by
            // its own submesh; a near-zero submesh size keeps the whole-mesh values. Here
            // primitive means at most 36 indices, that is 12 triangles.
            if (mesh != null && mesh.subMeshCount > 1 && index < mesh.subMeshCount)
            {
                var sub = mesh.GetSubMesh(index); var size = Vector3.Scale(sub.bounds.size, renderer.transform.lossyScale);
                if (size.sqrMagnitude > 1e-6f)
                {
                    var dx = Mathf.Abs(size.x); var dy = Mathf.Abs(size.y); var dz = Mathf.Abs(size.z);
                    var max = Mathf.Max(dx, Mathf.Max(dy, dz)); var min = Mathf.Min(dx, Mathf.Min(dy, dz));
                    slotBroad = max >= .22f && dx + dy + dz - max - min >= .15f;
                    slotFlat = slotBroad && min < max * .16f;
                    slotPrimitive = sub.indexCount <= 36;
                }
            }
            var role = Slot(material, trigger, slotBroad, slotFlat, slotPrimitive);
            _native[index] = material; body |= role == Role.Body; map |= role == Role.Map; helper |= role == Role.Helper;
            // Excluded slots stay null here until the padding pass below.
            _ordinary[index] = role == Role.Body ? material : null; _ship[index] = role != Role.Helper ? material : null;
        }
        // Body outranks map, which outranks helper, when choosing the renderer's single overall
        // role.
        Overall = body ? Role.Body : map ? Role.Map : Role.Helper;
        // Mixed when at least two of the three roles occur among the slots.
        Mixed = body && map || body && helper || map && helper;
        if (!Mixed) return;
        // Excluded slots get the no-draw material rather than null, so the array length still
        // matches the slot count; slots whose native material was null stay null.
        var omitted = NoDraw();
        for (var index = 0; index < count; index++)
        {
            if (_ordinary[index] == null && _native[index] != null) _ordinary[index] = omitted;
            if (_ship[index] == null && _native[index] != null) _ship[index] = omitted;
        }
    }

    /// <summary>
    /// Chooses a role for one material slot: names first, then transparency and tint colours
    /// combined with the size flags. Example: a flat slot tinted (0.1, 0.4, 0.7) passes the floor
    /// test (blue above .52, green above .21, red below both .406 and .28) and becomes map; a broad
    /// primitive tinted (0.8, 0.3, 0.3) is emissive and becomes helper.
    /// </summary>
    private static Role Slot(Material m, bool trigger, bool broad, bool flat, bool primitive)
    {
        // An empty slot counts as body, so it never makes the renderer a helper on its own.
        if (m == null) return Role.Body;
        if (MapName(m.name)) return Role.Map;
        if (HelperName(m.name) || HelperName(m.shader.name)) return Role.Helper;
        // Transparent if the render queue, a surface-type property above .5, a blend keyword or
        // the RenderType tag says so; a tint alpha below .97 also counts, further down.
        var transparent = m.renderQueue >= (int)RenderQueue.Transparent ||
            (m.HasProperty("_SurfaceType") && m.GetFloat("_SurfaceType") > .5f) ||
            (m.HasProperty("_Surface") && m.GetFloat("_Surface") > .5f) ||
            m.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT") || m.IsKeywordEnabled("_ALPHABLEND_ON") ||
            Contains(m.GetTag("RenderType", false, ""), "Transparent");
        var emissive = false; var floor = false;
        for (var i = 0; i < Tints.Length; i++)
        {
            var id = Tints[i]; Color color;
            // Per-slot block values win over renderer-wide block values, which win over the
            // material's own property; a colour absent everywhere is skipped.
            if (SlotBlock.HasColor(id)) color = SlotBlock.GetColor(id);
            else if (SlotBlock.HasVector(id)) color = SlotBlock.GetVector(id);
            else if (SharedBlock.HasColor(id)) color = SharedBlock.GetColor(id);
            else if (SharedBlock.HasVector(id)) color = SharedBlock.GetVector(id);
            else if (m.HasProperty(id)) color = m.GetColor(id); else continue;
            if (i != Tints.Length - 1) transparent |= color.a < .97f;
            emissive |= color.r > .22f && color.r > color.g * 1.55f && color.r > color.b * 1.45f;
            floor |= color.b > .52f && color.g > .21f && color.r < color.b * .58f && color.r < color.g * .7f;
        }
        // Flat blue-green slots read as map before any helper test; every helper case needs a
        // broad slot plus a second cue.
        if (flat && floor) return Role.Map;
        if (broad && trigger && primitive) return Role.Helper;
        if (broad && transparent && (primitive || trigger || emissive)) return Role.Helper;
        if (broad && emissive && (primitive || trigger)) return Role.Helper;
        return Role.Body;
    }

    /// <summary>
    /// Builds, once, a material with every pass disabled and a depth test that never passes, so a
    /// slot given it draws nothing; if neither named shader exists, it borrows the shader of the
    /// first non-null material in the scratch list, which holds the renderer being refreshed.
    /// </summary>
    private static Material NoDraw()
    {
        if (_noDraw != null) return _noDraw;
        var shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Hidden/Internal-Colored");
        if (shader == null) foreach (var material in Materials) if (material != null) { shader = material.shader; break; }
        _noDraw = new Material(shader) { name = "Frisk_Radar_OmittedSlot", hideFlags = HideFlags.HideAndDontSave };
        var tag = new ShaderTagId("LightMode");
        // Disables each pass by its LightMode tag value, then SRPDefaultUnlit and Always, which
        // cover passes without that tag.
        for (var pass = 0; pass < _noDraw.passCount; pass++)
        {
            var mode = shader.FindPassTagValue(pass, tag).name;
            if (!string.IsNullOrEmpty(mode)) _noDraw.SetShaderPassEnabled(mode, false);
        }
        _noDraw.SetShaderPassEnabled("SRPDefaultUnlit", false); _noDraw.SetShaderPassEnabled("Always", false);
        if (_noDraw.HasProperty("_ZTest")) _noDraw.SetFloat("_ZTest", (float)CompareFunction.Never);
        if (_noDraw.HasProperty("_ZWrite")) _noDraw.SetFloat("_ZWrite", 0);
        return _noDraw;
    }

    /// <summary>
    /// Body-only slots when mixed, else the renderer's current materials; the mixed array is this
    /// instance's own buffer, rewritten by the next Refresh.
    /// </summary>
    internal Material[] PhysicalMaterials(Renderer source) => Mixed ? _ordinary : source.sharedMaterials;
    internal void Apply(Renderer source, bool map)
    {
        if (!Mixed) return;
        var target = map ? _ship : _ordinary;
        // Assigns only when switching arrays; Refresh always leaves _applied null through Restore,
        // so refreshed contents are assigned again.
        if (_applied != target) { source.sharedMaterials = target; _applied = target; }
    }
    internal void Restore(Renderer source)
    {
        if (_applied is null) return;
        if (source != null)
        {
            // If the renderer still shows exactly the applied array, the native one goes back.
            // Otherwise something else changed the materials, and only slots still holding the
            // no-draw material in both arrays return to native, keeping the other changes.
            source.GetSharedMaterials(Materials);
            var unchanged = Materials.Count == _applied.Length;
            for (var i = 0; unchanged && i < Materials.Count; i++) unchanged = Materials[i] == _applied[i];
            if (unchanged) source.sharedMaterials = _native;
            else
            {
                var compatibleChange = false;
                for (var i = 0; i < Materials.Count && i < _applied.Length; i++)
                    if (_applied[i] == _noDraw && Materials[i] == _noDraw) { Materials[i] = _native[i]; compatibleChange = true; }
                if (compatibleChange) source.sharedMaterials = Materials.ToArray();
            }
        }
        // Cleared even when the renderer is gone, so the next Apply assigns afresh.
        _applied = null;
    }
    internal void Report(Renderer source, Role role)
    {
        // Logs only when the role or mixed state differs from the last report, and only for
        // non-body or mixed renderers.
        if (_reported && role == _reportedRole && Mixed == _reportedMixed) return;
        _reported = true; _reportedRole = role; _reportedMixed = Mixed;
        if (role != Role.Body || Mixed) FriskPlugin.Log.LogInfo("FRISK_36 radar: " + source.name + " [" + LayerMask.LayerToName(source.gameObject.layer) + "] " + role + (Mixed ? " (separate material slots)" : ""));
    }
    internal static void CleanUp()
    {
        // The next NoDraw call after this builds a new material.
        if (_noDraw != null) UnityEngine.Object.Destroy(_noDraw);
        _noDraw = null;
    }
}
