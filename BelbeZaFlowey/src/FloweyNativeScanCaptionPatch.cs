/*
 * Harmony postfix on HUDManager.UpdateScanNodes that changes the HUD labels of two specially named
 * scan nodes. For FLOWEY_ScanNode it clones the node's second TextMeshPro text into an extra
 * caption placed below it. That caption shows the Korean text when a font can draw it, or the
 * English fallback when none can, and the node is hidden two seconds after it first appears. For
 * FLOWEY_Omega_ScanNode it only relabels the first text. Captions and first-seen times are kept in
 * static dictionaries keyed by instance id and are pruned on every call.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace BelbeZa.Flowey
{
    [HarmonyPatch(typeof(HUDManager), "UpdateScanNodes")]
    internal static class FloweyNativeScanCaptionPatch
    {
        private const string Caption = "친절한 노란꽃입니다 !";
        private const string SafeFallback = "A friendly yellow flower!";
        /// <summary>
        /// The private scanNodes field is read through reflection. If the lookup finds nothing,
        /// Postfix does nothing.
        /// </summary>
        private static readonly FieldInfo ScanNodesField = AccessTools.Field(typeof(HUDManager), "scanNodes");
        /// <summary>
        /// Keyed by the node RectTransform's instance id. The value is the Time.unscaledTime when
        /// that node was first seen.
        /// </summary>
        private static readonly Dictionary<int, float> ScanStartedAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, TextMeshProUGUI> ScanCaptions = new Dictionary<int, TextMeshProUGUI>();
        private static TMP_FontAsset hangulFont;
        /// <summary>
        /// This flag makes the one-time font search run only once per session, even when that
        /// search finds nothing.
        /// </summary>
        private static bool fontSearchComplete;
        private static bool loggedFontMissing;
        private const float ScanDisplaySeconds = 2f;

        /// <summary>
        /// This flag limits logging to the first exception thrown inside Postfix.
        /// </summary>
        private static bool _reportedScanError;

        /// <summary>
        /// A dynamic font is first asked to add the glyphs, so a font whose source face has them
        /// can still pass. Every non-ASCII character of the caption and of the omega label must
        /// then be present; ASCII characters are not checked. Any exception counts as "cannot
        /// render".
        /// </summary>
        private static bool CanRender(TMP_FontAsset font)
        {
            if (font == null) return false;
            try
            {
                if (font.atlasPopulationMode == AtlasPopulationMode.Dynamic)
                    font.TryAddCharacters(Caption + "오메가 플라위", false);
                const string required = Caption + "오메가 플라위";
                for (int i = 0; i < required.Length; i++)
                {
                    char c = required[i];
                    if (c >= 128 && !font.HasCharacter(c)) return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries the original font first, then the cached font, then a single search. A null result
        /// tells callers to fall back to English text.
        /// </summary>
        private static TMP_FontAsset ResolveHangulFont(TMP_FontAsset original)
        {
            if (CanRender(original)) return original;
            if (CanRender(hangulFont)) return hangulFont;
            // After the first search, any later call whose original font fails returns null at
            // once, without searching again.
            if (fontSearchComplete) return null;
            fontSearchComplete = true;

            try
            {
                // FindObjectsOfTypeAll also returns loaded font assets that are not referenced by
                // the scene. The first candidate that passes CanRender is cached and used.
                TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                for (int i = 0; i < fonts.Length; i++)
                {
                    TMP_FontAsset candidate = fonts[i];
                    if (candidate == null || candidate == original || !CanRender(candidate)) continue;
                    hangulFont = candidate;
                    FloweyPlugin.Log.LogInfo("FLOWEY scanner Hangul font: " + candidate.name);
                    return hangulFont;
                }
            }
            catch (System.Exception ex) { FloweyPlugin.Log.LogWarning("FLOWEY scanner TMP font search: " + ex.Message); }

            // Last resort: ask the OS for a CJK-capable font.
            string[] families = { "Malgun Gothic", "맑은 고딕", "Gulim", "Dotum" };
            // Each OS family is tried in turn at size 36. The new TMP asset is set to Dynamic so
            // that CanRender can add glyphs to it, and an asset that still fails is destroyed.
            for (int i = 0; i < families.Length; i++)
            {
                try
                {
                    Font osFont = Font.CreateDynamicFontFromOSFont(families[i], 36);
                    if (osFont == null) continue;
                    TMP_FontAsset asset = TMP_FontAsset.CreateFontAsset(osFont);
                    if (asset == null) continue;
                    asset.atlasPopulationMode = AtlasPopulationMode.Dynamic;
                    if (!CanRender(asset)) { Object.Destroy(asset); continue; }
                    asset.name = "FLOWEY_RuntimeKorean_" + families[i];
                    hangulFont = asset;
                    FloweyPlugin.Log.LogInfo("FLOWEY scanner Hangul loaded from OS: " + families[i]);
                    return hangulFont;
                }
                catch (System.Exception ex) { FloweyPlugin.Log.LogWarning("FLOWEY scanner OS font " + families[i] + ": " + ex.Message); }
            }

            // The missing-font warning is logged only once, no matter how many times the search
            // returns null.
            if (!loggedFontMissing)
            {
                loggedFontMissing = true;
                FloweyPlugin.Log.LogWarning("FLOWEY scanner: no usable Korean font. Showing English fallback instead of squares.");
            }
            return null;
        }

        /// <summary>
        /// Returns the cached caption unless Unity has destroyed it. Otherwise it clones priceText
        /// under the same parent, so the copy inherits its style, and moves it one line down. For
        /// example, a rect height of 20 with fontSize 24 gives a downward offset of max(20, 28.8) =
        /// 28.8 and a height of max(20, 36) = 36.
        /// </summary>
        private static TextMeshProUGUI EnsureCaption(int id, TextMeshProUGUI priceText)
        {
            TextMeshProUGUI caption;
            if (ScanCaptions.TryGetValue(id, out caption) && caption != null) return caption;

            caption = Object.Instantiate(priceText, priceText.transform.parent);
            caption.gameObject.name = "FLOWEY_NativeKoreanDescription";
            caption.raycastTarget = false;
            caption.enableAutoSizing = false;
            caption.enableWordWrapping = false;
            caption.overflowMode = TextOverflowModes.Overflow;
            caption.text = "";

            RectTransform rt = caption.rectTransform;
            RectTransform src = priceText.rectTransform;
            rt.anchorMin = src.anchorMin;
            rt.anchorMax = src.anchorMax;
            rt.pivot = src.pivot;
            rt.anchoredPosition = src.anchoredPosition + new Vector2(0f, -Mathf.Max(src.rect.height, priceText.fontSize * 1.2f));
            rt.sizeDelta = new Vector2(Mathf.Max(src.rect.width, 0f), Mathf.Max(src.rect.height, priceText.fontSize * 1.5f));
            rt.localScale = src.localScale;

            ScanCaptions[id] = caption;
            return caption;
        }

        /// <summary>
        /// Removes the dictionary entry even when the caption object is already gone. The start
        /// time is cleared too, so a node that reappears starts a new two-second timer.
        /// </summary>
        private static void DestroyCaption(int id)
        {
            TextMeshProUGUI caption;
            if (ScanCaptions.TryGetValue(id, out caption))
            {
                if (caption != null) Object.Destroy(caption.gameObject);
                ScanCaptions.Remove(id);
            }
            ScanStartedAt.Remove(id);
        }

        /// <summary>
        /// Priority.Last makes this postfix run after other postfixes on UpdateScanNodes, so its
        /// text changes are applied last.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(HUDManager __instance)
        {
            if (ScanNodesField == null || __instance == null) return;
            try
            {
                IDictionary dict = ScanNodesField.GetValue(__instance) as IDictionary;
                // active collects the ids of FLOWEY_ScanNode entries seen on this call. Any cached
                // id that is not in it is pruned at the end.
                HashSet<int> active = new HashSet<int>();
                // Expired nodes are only collected during the loop, because removing entries from
                // dict while enumerating it would throw.
                List<RectTransform> expired = new List<RectTransform>();
                if (dict != null)
                {
                    foreach (DictionaryEntry entry in dict)
                {
                    ScanNodeProperties props = entry.Value as ScanNodeProperties;
                    RectTransform rt = entry.Key as RectTransform;
                    if (props == null || rt == null || !rt.gameObject.activeInHierarchy || !props.gameObject.activeInHierarchy) continue;

                    bool omega = props.gameObject.name == "FLOWEY_Omega_ScanNode";
                    if (!omega && props.gameObject.name != "FLOWEY_ScanNode") continue;

                    // The omega node is relabeled on every call and gets no timer or extra
                    // caption.
                    if (omega)
                    {
                        TextMeshProUGUI[] omegaTexts = rt.GetComponentsInChildren<TextMeshProUGUI>(true);
                        if (omegaTexts.Length != 0 && omegaTexts[0] != null)
                        {
                            TMP_FontAsset hangul = ResolveHangulFont(omegaTexts[0].font);
                            if (hangul != null) omegaTexts[0].font = hangul;
                            omegaTexts[0].text = hangul != null ? "오메가 플라위" : "OMEGA FLOWEY";
                        }
                        continue;
                    }

                    int id = rt.GetInstanceID();
                    active.Add(id);

                    float startedAt;
                    // The first sighting records the current time. unscaledTime is used so that
                    // time-scale changes do not stretch the delay. For example, a node first seen
                    // at 10.0 shows its caption until a call at 12.0 or later expires it.
                    if (!ScanStartedAt.TryGetValue(id, out startedAt))
                        ScanStartedAt[id] = startedAt = Time.unscaledTime;
                    if (Time.unscaledTime - startedAt >= ScanDisplaySeconds)
                    {
                        expired.Add(rt);
                        continue;
                    }

                    TextMeshProUGUI[] texts = rt.GetComponentsInChildren<TextMeshProUGUI>(true);
                    // The second text is used as the style template, and nodes with fewer than two
                    // texts are skipped.
                    if (texts.Length < 2 || texts[1] == null) continue;

                    TextMeshProUGUI priceText = texts[1];
                    TextMeshProUGUI descriptionText = EnsureCaption(id, priceText);
                    TMP_FontAsset resolved = ResolveHangulFont(priceText.font);
                    // The font and the text are chosen from the same result, so the Korean caption
                    // is never paired with a font that lacks its glyphs.
                    descriptionText.font = resolved != null ? resolved : priceText.font;
                    descriptionText.text = resolved != null ? Caption : SafeFallback;
                    // Style is copied on every call, so later changes to the template carry over
                    // to the caption.
                    descriptionText.fontSize = priceText.fontSize;
                    descriptionText.fontStyle = priceText.fontStyle;
                    descriptionText.color = priceText.color;
                    descriptionText.alignment = priceText.alignment;
                    descriptionText.gameObject.SetActive(true);
                }
                    // Each expired node loses its caption and is removed from the HUD's dictionary
                    // and deactivated. Its timer is cleared as well, so scanning it again shows a
                    // new two-second caption.
                    foreach (RectTransform expiredRt in expired)
                    {
                        if (expiredRt == null) continue;
                        int expiredId = expiredRt.GetInstanceID();
                        DestroyCaption(expiredId);
                        dict.Remove(expiredRt);
                        expiredRt.gameObject.SetActive(false);
                        active.Remove(expiredId);
                    }
                }

                // Stale ids are gathered first because removing keys while enumerating them
                // throws. Ids present in either dictionary but not active this call are destroyed.
                List<int> stale = new List<int>();
                foreach (int key in ScanCaptions.Keys)
                    if (!active.Contains(key)) stale.Add(key);
                foreach (int key in ScanStartedAt.Keys)
                    if (!active.Contains(key) && !stale.Contains(key)) stale.Add(key);
                foreach (int key in stale) DestroyCaption(key);
            }
            catch (System.Exception ex)
            {
                if (!_reportedScanError)
                {
                    _reportedScanError = true;
                    FloweyPlugin.Log.LogWarning("FLOWEY scanner native text: " + ex);
                }
            }
        }
    }
}
