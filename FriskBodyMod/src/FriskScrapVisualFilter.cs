/*
 * Flags a scrap item's renderer as a helper visual by markers in the renderer or parent name, by
 * helper-like material names, and by red translucent colours in its materials or property block;
 * the item's main renderer is never flagged.
 */
using UnityEngine;

namespace FriskBodyMod;

/// <summary>
/// Decides whether a renderer on a scrap item is an auxiliary helper visual
/// (preview, ghost, debug or selection box, or a large translucent red volume)
/// rather than the item's own mesh.
/// </summary>
internal static class FriskScrapVisualFilter
{
    private static bool Red(Color c)
    {
        // Red means a red channel above 0.31 that is at least 30 percent larger than both green
        // and blue: (0.8, 0.2, 0.2) passes, but (0.5, 0.45, 0.1) fails since 0.5 is under 0.585.
        return c.r > 0.31f && c.r > c.g * 1.3f && c.r > c.b * 1.3f;
    }

    private static bool ColorOf(Material mat, out Color c)
    {
        c = Color.white;
        if (mat == null) return false;
        // The first colour property present wins, in this order; a material with none of them
        // reports false with white.
        if (mat.HasProperty("_BaseColor")) { c = mat.GetColor("_BaseColor"); return true; }
        if (mat.HasProperty("_Color")) { c = mat.GetColor("_Color"); return true; }
        if (mat.HasProperty("_TintColor")) { c = mat.GetColor("_TintColor"); return true; }
        return false;
    }

    internal static bool IsAuxiliary(Renderer source, GrabbableObject item)
    {
        if (source == null || item == null) return false;
        if (source == item.mainObjectRenderer) return false;

        // The renderer's name and its parent's name are joined so that a marker on either one
        // matches.
        string text = (source.name ?? string.Empty).ToLowerInvariant();
        Transform parent = source.transform.parent;
        if (parent != null) text += " " + (parent.name ?? string.Empty).ToLowerInvariant();
        string[] directMarkers =
        {
            "preview", "placement", "ghost", "hologram", "debugbox",
            "selectionbox", "boundingbox", "wireframe", "indicatorcube",
            "scanvolume", "triggerbox", "helpervolume", "highlightbox", "outliner"
        };
        foreach (string marker in directMarkers)
            if (text.Contains(marker)) return true;

        bool translucentRed = false;
        bool redHelper = false;
        foreach (Material mat in source.sharedMaterials)
        {
            if (mat == null) continue;
            string materialName = (mat.name ?? string.Empty).ToLowerInvariant();
            string shaderName = mat.shader == null ? "" : (mat.shader.name ?? string.Empty).ToLowerInvariant();
            // Name checks run before the colour lookup, so they apply even to materials without a
            // colour property, while the unlit red box check below does not.
            if (materialName.Contains("ghost") || materialName.Contains("preview") ||
                materialName.Contains("placement") || materialName.Contains("debug") ||
                materialName.Contains("hologram") || materialName.Contains("transparent red"))
                redHelper = true;
            if (!ColorOf(mat, out Color c)) continue;
            // A material counts as transparent by an alpha under 0.95, by a render queue at or
            // beyond the transparent queue, or by a _SurfaceType above 0.5.
            bool transparent = c.a < 0.95f || mat.renderQueue >= (int)UnityEngine.Rendering.RenderQueue.Transparent ||
                (mat.HasProperty("_SurfaceType") && mat.GetFloat("_SurfaceType") > 0.5f);
            if (transparent && Red(c)) translucentRed = true;
            // Only unlit materials named as red boxes count as helpers;
            // other unlit scrap materials do not.
            if (shaderName.Contains("unlit") && materialName.Contains("box") &&
                materialName.Contains("red")) redHelper = true;
        }

        MaterialPropertyBlock block = new MaterialPropertyBlock();
        source.GetPropertyBlock(block);
        // Per-renderer overrides can tint an opaque material; here red counts only when its alpha
        // lies strictly between 0.001 and 0.95.
        if (!block.isEmpty)
        {
            string[] properties = { "_BaseColor", "_Color", "_TintColor" };
            foreach (string property in properties)
            {
                Color c = block.GetColor(property);
                if (Red(c) && c.a > 0.001f && c.a < 0.95f) translucentRed = true;
            }
        }

        Bounds bounds = source.bounds;
        // Size is measured on the renderer's world-space bounds, whose largest axis must be at
        // least 0.2.
        bool largeHelper = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)) >= 0.2f;
        // A helper-named material is enough on its own, but red translucency also needs the large
        // size.
        if (redHelper) return true;
        return translucentRed && largeHelper;
    }
}
