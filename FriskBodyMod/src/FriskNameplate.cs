/*
 * Hides one player's username display and level-badge renderers, and puts them back later. Hide
 * can run repeatedly: each call picks up whichever canvas, billboard, text and alpha group the
 * player currently references, records each one's original state the first time it sees it, then
 * forces them off. Badge renderers are searched for again at most every two seconds, and each also
 * keeps its first-seen enabled state. Restore writes every saved state back and forgets the
 * references, so the next Hide captures afresh.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace FriskBodyMod;
internal sealed class FriskNameplate
{
    private readonly PlayerControllerB _player;
    private Canvas _canvas;
    private bool _canvasEnabled;
    private Transform _billboard;
    private bool _billboardActive;
    private TMPro.TextMeshProUGUI _text;
    private bool _textEnabled;
    private CanvasGroup _alpha;
    private float _oldAlpha;
    private bool _reported;
    /// <summary>
    /// Maps each badge renderer to its enabled state when first found; entries are never
    /// overwritten, so repeated hides cannot record false as the original.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Renderer, bool> _badges = new System.Collections.Generic.Dictionary<Renderer, bool>();
    private float _badgeScanAt;
    private bool _badgeReported;
    internal FriskNameplate(PlayerControllerB player) { _player = player; }
    private void Track()
    {
        if (_player == null) return;
        // When the player's reference points at a new object, the previously held one is restored
        // first, so a replaced component is not left hidden; the billboard, text and alpha checks
        // below follow the same pattern.
        if (_player.usernameCanvas != null && _canvas != _player.usernameCanvas) { RestoreCanvas(); _canvas = _player.usernameCanvas; _canvasEnabled = _canvas.enabled; }
        if (_player.usernameBillboard != null && _billboard != _player.usernameBillboard)
        { RestoreBillboard(); _billboard = _player.usernameBillboard; _billboardActive = _billboard.gameObject.activeSelf; }
        if (_player.usernameBillboardText != null && _text != _player.usernameBillboardText) { RestoreText(); _text = _player.usernameBillboardText; _textEnabled = _text.enabled; }
        if (_player.usernameAlpha != null && _alpha != _player.usernameAlpha) { RestoreAlpha(); _alpha = _player.usernameAlpha; _oldAlpha = _alpha.alpha; }
    }
    private void TrackBadges()
    {
        System.Collections.Generic.IEnumerable<Renderer> Known()
        {
            if (_player == null) yield break;
            if (_player.playerBadgeMesh != null)
            {
                var primary = _player.playerBadgeMesh.GetComponent<Renderer>();
                if (primary != null) yield return primary;
            }
            // The second badge field is already a renderer and is yielded as it is.
            if (_player.playerBetaBadgeMesh != null) yield return _player.playerBetaBadgeMesh;
            // Includes inactive children and matches by name substring, so one renderer can be
            // yielded more than once; the ContainsKey check below drops the duplicates.
            foreach (var renderer in _player.GetComponentsInChildren<Renderer>(true))
            {
                var name = renderer.name;
                if (name.IndexOf("Badge", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("LevelSticker", System.StringComparison.OrdinalIgnoreCase) >= 0)
                { yield return renderer; }
            }
        }
        // Limits the hierarchy walk to once per two seconds of unscaled time; a badge added in
        // between is hidden on the first scan after it appears.
        if (_player == null || Time.unscaledTime < _badgeScanAt) return;
        _badgeScanAt = Time.unscaledTime + 2f;
        foreach (var renderer in Known())
            if (!_badges.ContainsKey(renderer)) _badges[renderer] = renderer.enabled;
    }
    private void HideBadges()
    {
        TrackBadges();
        // Every known badge is forced off on each call, including any that were turned back on
        // since the last call.
        foreach (var renderer in _badges.Keys)
            if (renderer != null) renderer.enabled = false;
        // Logs once per Restore cycle, and only after at least one badge has been found.
        if (!_badgeReported && _badges.Count > 0)
        {
            _badgeReported = true;
            FriskPlugin.Log?.LogInfo("FRISK v0.7.12 level badges hidden for " + _player.playerUsername +
                " (" + _badges.Count + " renderers)");
        }
    }
    private void RestoreBadges()
    {
        foreach (var entry in _badges)
            if (entry.Key != null) entry.Key.enabled = entry.Value;
        _badges.Clear();
        _badgeReported = false;
    }
    internal void Hide()
    {
        HideBadges();
        Track();
        if (_canvas != null) _canvas.enabled = false;
        if (_text != null) _text.enabled = false;
        if (_alpha != null) _alpha.alpha = 0f;
        if (_billboard != null) _billboard.gameObject.SetActive(false);
        // Logs once per instance, on the first Hide that found the canvas, text or billboard; the
        // alpha group alone does not count.
        if (!_reported && (_canvas != null || _text != null || _billboard != null))
        {
            _reported = true;
            FriskPlugin.Log?.LogInfo("FRISK_38 nameplate hidden for player " + _player.playerUsername +
                " (canvas=" + (_canvas != null) + ", text=" + (_text != null) + ", billboard=" + (_billboard != null) + ")");
        }
    }
    private void RestoreCanvas() { if (_canvas != null) _canvas.enabled = _canvasEnabled; _canvas = null; }
    private void RestoreBillboard() { if (_billboard != null) _billboard.gameObject.SetActive(_billboardActive); _billboard = null; }
    private void RestoreText() { if (_text != null) _text.enabled = _textEnabled; _text = null; }
    private void RestoreAlpha() { if (_alpha != null) _alpha.alpha = _oldAlpha; _alpha = null; }
    /// <summary>
    /// The restores touch separate objects, so their order does not matter; afterwards every
    /// reference is null and the badge map is empty.
    /// </summary>
    internal void Restore() { RestoreCanvas(); RestoreText(); RestoreAlpha(); RestoreBillboard(); RestoreBadges(); }
}
