using UnityEngine;

namespace NapstablookMonster
{
    /// <summary>
    /// Builds the runtime materials for the ghost, its puddles and effects. A maker returns null
    /// when no usable shader is loaded, and callers then skip the surface.
    /// </summary>
    internal static class NapstaRuntimeMaterials
    {
        /// <summary>
        /// Flat unlit material. Transparent is the default, because most surfaces here fade
        /// through SetOpacity.
        /// </summary>
        internal static Material Make(string name, Color color, Texture2D tex = null, bool transparent = true)
        {
            Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            if (shader == null) return null;
            Material material = new Material(shader) { name = name };
            Paint(material, color, tex);
            if (transparent) MakeTransparent(material, 0, false);
            return material;
        }

        /// <summary>
        /// Lit material for the GLB surfaces. With Visual/LitShading off it returns the flat
        /// material Make builds, and smoothness, glow, emission and sorting are unused.
        /// </summary>
        internal static Material MakeLit(string name, Color color, Texture2D tex, bool transparent, float smoothness, float glow, Color emission, int depthOffset, bool deferred)
        {
            // An unbound entry (before Awake) counts as on, the config default.
            if (NapstablookPlugin.LitShading != null && !NapstablookPlugin.LitShading.Value) return Make(name, color, tex, transparent);
            Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
            // Without a lit shader the flat look is the next best thing.
            if (shader == null) return Make(name, color, tex, transparent);
            Material material = new Material(shader) { name = name };
            Paint(material, color, tex);
            // HDRP Lit reads _Smoothness and Standard reads _Glossiness.
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", Mathf.Clamp01(smoothness));
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", Mathf.Clamp01(smoothness));
            // The glow is a share of the surface's own colour, added to the file's emissive colour.
            // With glow 0.18 a white cloth emits 0.18 grey, enough to stay visible in dark rooms.
            Color glowColor = new Color(color.r * glow + emission.r, color.g * glow + emission.g, color.b * glow + emission.b, 1f);
            if (glowColor.r > 0f || glowColor.g > 0f || glowColor.b > 0f)
            {
                if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", glowColor);
                if (material.HasProperty("_EmissionColor"))
                {
                    material.SetColor("_EmissionColor", glowColor);
                    material.EnableKeyword("_EMISSION");
                }
            }
            if (transparent) MakeTransparent(material, depthOffset, deferred);
            return material;
        }

        /// <summary>
        /// Sets the alpha of every colour slot the shader has, keeping the colour itself. The
        /// value is absolute, not a multiple of the current alpha.
        /// </summary>
        internal static void SetOpacity(Material material, float alpha01)
        {
            if (material == null) return;
            float alpha = Mathf.Clamp01(alpha01);
            SetAlpha(material, "_BaseColor", alpha);
            SetAlpha(material, "_UnlitColor", alpha);
            SetAlpha(material, "_Color", alpha);
        }

        static void SetAlpha(Material material, string property, float alpha)
        {
            if (!material.HasProperty(property)) return;
            Color color = material.GetColor(property);
            color.a = alpha;
            material.SetColor(property, color);
        }

        /// <summary>
        /// Writes the colour and texture to whichever slots the shader provides: HDRP Lit,
        /// HDRP Unlit and the built-in shaders each use different names.
        /// </summary>
        static void Paint(Material material, Color color, Texture2D tex)
        {
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (tex == null) return;
            if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", tex);
            if (material.HasProperty("_UnlitColorMap")) material.SetTexture("_UnlitColorMap", tex);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", tex);
        }

        /// <summary>
        /// Alpha blending. sortPriority moves the material within the transparent queue (3000):
        /// the cloth at -10 draws before the other character parts at +10. writeDepth lets a
        /// surface hide its own back layers, so a folded cloth shows one layer.
        /// </summary>
        static void MakeTransparent(Material material, int sortPriority, bool writeDepth)
        {
            float depth = writeDepth ? 1f : 0f;
            if (material.HasProperty("_SurfaceType"))
            {
                // HDRP multiplies colour by alpha in the shader, so the source factor is One (1)
                // and the destination OneMinusSrcAlpha (10).
                material.SetFloat("_SurfaceType", 1f);
                material.SetFloat("_BlendMode", 0f);
                material.SetFloat("_SrcBlend", 1f);
                material.SetFloat("_DstBlend", 10f);
                material.SetFloat("_AlphaSrcBlend", 1f);
                material.SetFloat("_AlphaDstBlend", 10f);
                material.SetFloat("_ZWrite", depth);
                material.SetFloat("_TransparentZWrite", depth);
                material.SetFloat("_TransparentDepthPrepassEnable", depth);
                material.SetFloat("_TransparentSortPriority", sortPriority);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.EnableKeyword("_BLENDMODE_ALPHA");
            }
            else if (material.HasProperty("_Mode"))
            {
                // Standard's Fade mode: SrcAlpha (5) over OneMinusSrcAlpha (10). Unlit/Color has
                // no blending and stays opaque.
                material.SetFloat("_Mode", 2f);
                material.SetFloat("_SrcBlend", 5f);
                material.SetFloat("_DstBlend", 10f);
                material.SetFloat("_ZWrite", depth);
                material.EnableKeyword("_ALPHABLEND_ON");
            }
            material.renderQueue = 3000 + sortPriority;
        }
    }
}
