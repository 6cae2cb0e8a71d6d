/*
 * Hides the HUD crosshair by zeroing its scale, and later restores the scale it had before. Find
 * caches the first scene-bound TextMeshProUGUI whose name contains CrossHair, ignoring case, and
 * while none is found it searches again at most every 2 unscaled seconds. Apply records the
 * original scale only on the first hide, so repeated hides keep the first recorded value.
 */
using System;
using TMPro;
using UnityEngine;
using GameNetcodeStuff;
using BepInEx.Logging;

namespace FriskBodyMod
{
    internal static class FriskCrosshairHider
    {
        private static Transform _crosshair;
        private static bool _hidden;
        private static float _searchAt;

        private static Transform Find()
        {
            if (_crosshair != null) return _crosshair;
            // While nothing is found, a full search runs at most once every 2 seconds.
            if (Time.unscaledTime < _searchAt) return null;
            _searchAt = Time.unscaledTime + 2f;
            foreach (TextMeshProUGUI text in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
            {
                // scene.IsValid excludes prefabs and assets, which FindObjectsOfTypeAll also
                // returns.
                if (text == null ||
                    !text.gameObject.scene.IsValid() ||
                    text.name.IndexOf("CrossHair", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                _crosshair = text.transform;
                FriskPlugin.Log?.LogInfo("FRISK crosshair found: " + text.name);
                break;
            }
            
            return _crosshair;
        }

        internal static bool LookingThroughOwnEyes(PlayerControllerB player, bool emoteThirdPerson)
        { return player != null && !emoteThirdPerson; }

        internal static void Apply(bool hide)
        {
            Transform transform = Find();
            if (transform == null) return;
            if (hide)
            {
                if (!_hidden)
                {
                    _originalScale = transform.localScale;
                    _hidden = true;
                }
                transform.localScale = Vector3.zero;
            }
            else if (_hidden)
            {
                // A recorded zero scale would keep the crosshair hidden, so one is used in its
                // place.
                transform.localScale = _originalScale == Vector3.zero ? Vector3.one : _originalScale;
                _hidden = false;
            }
        }
        private static Vector3 _originalScale = Vector3.one;
    }
}
