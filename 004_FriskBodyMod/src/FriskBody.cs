using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace FriskBodyMod;
/// <summary>
/// Hides or shows registered renderers per camera while that camera renders, and puts back the
/// forceRenderingOff value each had outside rendering.
/// </summary>
internal static class FriskItemCameras
{
    internal enum Audience { Map, World, View, Hidden, RadarSource, RadarWorld }
    private sealed class Rule
    {
        internal Audience Show;
        internal Camera Owner;
        internal bool Original;
        internal object Token;
    }
    private static readonly System.Collections.Generic.Dictionary<Renderer, Rule> Rules = new System.Collections.Generic.Dictionary<Renderer, Rule>();
    /// <summary>
    /// Cameras currently rendering, innermost on top. When an inner camera ends, the outer camera's
    /// visibility is applied again.
    /// </summary>
    private static readonly System.Collections.Generic.Stack<Camera> Cameras = new System.Collections.Generic.Stack<Camera>();
    private static int _frame = -1;
    internal static void Start()
    {
        RenderPipelineManager.beginCameraRendering += BeginPipeline;
        RenderPipelineManager.endCameraRendering += EndPipeline;
        Camera.onPreCull += BeginBuiltin;
        Camera.onPostRender += EndBuiltin;
    }
    internal static void Stop()
    {
        RenderPipelineManager.beginCameraRendering -= BeginPipeline;
        RenderPipelineManager.endCameraRendering -= EndPipeline;
        Camera.onPreCull -= BeginBuiltin;
        Camera.onPostRender -= EndBuiltin;
        Restore();
        Cameras.Clear();
        Rules.Clear();
    }
    internal static void Add(Renderer renderer, Audience show, Camera owner = null, object token = null)
    {
        if (renderer == null) return;
        // Original is captured only on first registration. Re-adding changes the audience but
        // keeps the captured value.
        if (!Rules.TryGetValue(renderer, out var rule)) { rule = new Rule { Original = renderer.forceRenderingOff }; Rules.Add(renderer, rule); }
        rule.Show = show;
        rule.Owner = owner;
        rule.Token = token;
    }
    internal static void SetWorldOwner(Renderer renderer, Camera camera)
    {
        if (renderer != null && Rules.TryGetValue(renderer, out var rule)) { rule.Owner = camera; }
    }
    internal static void Remove(Renderer renderer, object token = null)
    {
        // `is null` still finds a destroyed renderer, so its stale entry is dropped. The Unity
        // `!=` below skips writing to it.
        if (renderer is null || !Rules.TryGetValue(renderer, out var rule)) return;
        // A remove with a token leaves a rule held under another token alone. A null token removes
        // whatever is there.
        if (token != null && rule.Token != token) return;
        // Outside rendering the renderer already holds its original value, so it is written back
        // only while a camera is mid-render.
        if (renderer != null && Cameras.Count > 0) { renderer.forceRenderingOff = rule.Original; }
        Rules.Remove(renderer);
    }
    private static void BeginPipeline(ScriptableRenderContext context, Camera camera) => Begin(camera);
    private static void EndPipeline(ScriptableRenderContext context, Camera camera) => End(camera);
    /// <summary>
    /// Built-in camera events count only when no scriptable pipeline is active, so a camera is not
    /// begun twice.
    /// </summary>
    private static void BeginBuiltin(Camera camera) { if (GraphicsSettings.currentRenderPipeline == null) Begin(camera); }
    private static void EndBuiltin(Camera camera) { if (GraphicsSettings.currentRenderPipeline == null) End(camera); }
    private static void Begin(Camera camera)
    {
        if (camera == null) return;
        // A stack left from an earlier frame means an end event was missed. Restoring first keeps
        // forced values from being read as originals below.
        if (_frame != Time.frameCount) { if (Cameras.Count > 0) { Restore(); Cameras.Clear(); } _frame = Time.frameCount; }
        // Originals are re-read only when nothing is rendering, because during a render
        // forceRenderingOff holds this class's own value.
        if (Cameras.Count == 0) { foreach (var entry in Rules) if (entry.Key != null) entry.Value.Original = entry.Key.forceRenderingOff; }
        Cameras.Push(camera);
        Apply(camera);
    }
    private static void End(Camera camera)
    {
        // An end for a camera that is not on top is ignored, so it cannot pop another camera's
        // state.
        if (Cameras.Count == 0 || Cameras.Peek() != camera) return;
        Cameras.Pop();
        if (Cameras.Count > 0) Apply(Cameras.Peek());
        else Restore();
    }
    private static void Apply(Camera camera)
    {
        var start = StartOfRound.Instance;
        // Only the ship map's camera counts as the map. With no round or map screen, every camera
        // is a world camera.
        var map = start != null && start.mapScreen != null && camera == start.mapScreen.mapCamera;
        foreach (var entry in Rules)
        {
            var renderer = entry.Key;
            if (renderer == null) continue;
            var rule = entry.Value;
            // Map: map camera only. RadarSource: map camera or owner. RadarWorld: neither. View:
            // owner only. World: all but the owner, the map included. With no owner, View shows
            // nowhere and World shows everywhere.
            bool show = rule.Show switch
            {
                Audience.Hidden => false,
                Audience.Map => map,
                Audience.RadarSource => map || camera == rule.Owner,
                Audience.RadarWorld => !map && camera != rule.Owner,
                Audience.View => camera == rule.Owner,
                _ => camera != rule.Owner
            };
            // A renderer that was already off is never turned on. A rule can only hide more.
            renderer.forceRenderingOff = rule.Original || !show;
        }
        FriskRadar.ApplySlots(map);
    }
    private static void Restore()
    {
        FriskRadar.RestoreSlots();
        foreach (var entry in Rules) { if (entry.Key != null) entry.Key.forceRenderingOff = entry.Value.Original; }
    }
}
internal static class FriskRadar
{
    private static readonly System.Collections.Generic.Dictionary<ulong, Unity.Netcode.NetworkObject> Seen =
        new System.Collections.Generic.Dictionary<ulong, Unity.Netcode.NetworkObject>();
    private static readonly System.Collections.Generic.List<RadarBoosterItem> Boosters =
        new System.Collections.Generic.List<RadarBoosterItem>();
    private static readonly System.Collections.Generic.List<ulong> Gone = new System.Collections.Generic.List<ulong>();
    private static readonly System.Collections.Generic.List<Renderer> Scratch = new System.Collections.Generic.List<Renderer>();
    private static readonly System.Collections.Generic.Dictionary<Renderer, FriskRadarSurface> Surfaces = new System.Collections.Generic.Dictionary<Renderer, FriskRadarSurface>();
    private static readonly System.Collections.Generic.HashSet<Renderer> Current = new System.Collections.Generic.HashSet<Renderer>();
    private static readonly System.Collections.Generic.HashSet<Renderer> Mixed = new System.Collections.Generic.HashSet<Renderer>();
    private static readonly System.Collections.Generic.List<Renderer> Retired = new System.Collections.Generic.List<Renderer>();
    private static readonly object HelperToken = new object();
    private static Unity.Netcode.NetworkManager _manager;

    /// <summary>
    /// A renderer is a marker if it is under the item's radar icon, if an ancestor below the item
    /// root has a marker-like name, or if its layer name starts with MapRadar.
    /// </summary>
    internal static bool IsMarker(GrabbableObject item, Renderer renderer)
    {
        var transform = renderer.transform;
        // A radar icon that is the item root itself is skipped, or every part of the item would
        // count as a marker.
        if (item.radarIcon != null && item.radarIcon != item.transform &&
            (transform == item.radarIcon || transform.IsChildOf(item.radarIcon)))
        { return true; }

        // The walk stops before the item root, so the item's own name never marks all of its
        // parts.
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

        var layerName = LayerMask.LayerToName(renderer.gameObject.layer);
        return layerName != null && layerName.StartsWith("MapRadar", System.StringComparison.OrdinalIgnoreCase);
    }
    internal static FriskRadarSurface Surface(RadarBoosterItem item, Renderer renderer)
    {
        if (!Surfaces.TryGetValue(renderer, out var surface)) { surface = new FriskRadarSurface(); Surfaces.Add(renderer, surface); }
        surface.Refresh(item, renderer);
        return surface;
    }
    private static void Collect(Transform root, RadarBoosterItem item, bool detachedIcon)
    {
        if (root == null) return;
        // Includes inactive children. Scratch is reused and cleared after the loop.
        root.GetComponentsInChildren(true, Scratch);
        foreach (var renderer in Scratch)
        {
            // Current dedupes, so a renderer reached through both the booster and its detached
            // icon is handled once per tick.
            if (renderer == null || !Current.Add(renderer)) continue;
            // Renderers of a nested grabbable object are left to that object. Dropping them from
            // Current retires any surface made for them earlier.
            if (!detachedIcon && renderer.GetComponentInParent<GrabbableObject>(true) != item) { Current.Remove(renderer); continue; }
            var surface = Surface(item, renderer);
            // Everything under a detached radar icon is a map marker, whatever its surface
            // reports.
            var role = detachedIcon ? FriskRadarSurface.Role.Map : surface.Overall;
            surface.Report(renderer, role);
            if (role == FriskRadarSurface.Role.Body) FriskItemCameras.Remove(renderer, HelperToken);
            else FriskItemCameras.Add(renderer, role == FriskRadarSurface.Role.Map ? FriskItemCameras.Audience.Map : FriskItemCameras.Audience.Hidden, null, HelperToken);
            if (surface.Mixed) Mixed.Add(renderer);
        }
        Scratch.Clear();
    }
    internal static void ApplySlots(bool map) { foreach (var renderer in Mixed) if (renderer != null) Surfaces[renderer].Apply(renderer, map); }
    internal static void RestoreSlots() { foreach (var renderer in Mixed) Surfaces[renderer].Restore(renderer); }
    internal static void Tick(bool enabled)
    {
        var manager = Unity.Netcode.NetworkManager.Singleton;
        // When disabled or offline, everything is restored and all caches are dropped.
        if (!enabled || manager == null || !manager.IsListening || manager.SpawnManager == null) { Clear(); return; }
        // A new network manager invalidates cached ids. Boosters that existed before tracking
        // began are found by a scene-wide search that includes inactive objects.
        if (_manager != manager)
        {
            Clear();
            _manager = manager;
            foreach (var booster in Object.FindObjectsOfType<RadarBoosterItem>(true))
                if (booster != null && !Boosters.Contains(booster)) Boosters.Add(booster);
        }
        foreach (var entry in manager.SpawnManager.SpawnedObjects)
        {
            // Only new or replaced network objects are searched for a booster.
            if (Seen.TryGetValue(entry.Key, out var old) && old == entry.Value) continue;
            Seen[entry.Key] = entry.Value;
            var booster = entry.Value == null ? null : entry.Value.GetComponentInChildren<RadarBoosterItem>(true);
            if (booster != null && !Boosters.Contains(booster)) Boosters.Add(booster);
        }
        // Despawned entries are pruned after the loop, since the dictionary cannot change while it
        // is enumerated.
        foreach (var entry in Seen) if (entry.Value == null || !entry.Value.IsSpawned) Gone.Add(entry.Key);
        foreach (var networkId in Gone) Seen.Remove(networkId);
        Gone.Clear();
        // Current and Mixed are rebuilt each tick. Any renderer not collected again is retired
        // below.
        Current.Clear();
        Mixed.Clear();
        for (int i = Boosters.Count - 1; i >= 0; i--)
        {
            var booster = Boosters[i];
            if (booster == null) { Boosters.RemoveAt(i); continue; }
            // An inactive booster is not collected, so its renderers are restored this tick.
            if (!booster.isActiveAndEnabled) continue;
            Collect(booster.transform, booster, false);
            // An icon moved outside the booster's hierarchy is not reached by the first call.
            if (booster.radarIcon != null && !booster.radarIcon.IsChildOf(booster.transform)) Collect(booster.radarIcon, booster, true);
        }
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
/// <summary>
/// Hides one player's name tag and level badges, remembering each part's own state so Restore can
/// put it back.
/// </summary>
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
    private readonly System.Collections.Generic.Dictionary<Renderer, bool> _badges = new System.Collections.Generic.Dictionary<Renderer, bool>();
    private float _badgeScanAt;
    private bool _badgeReported;
    internal FriskNameplate(PlayerControllerB player) { _player = player; }
    private void Track()
    {
        if (_player == null) return;
        // When the player holds a new canvas, billboard, text or alpha group, the old one is
        // restored before the new one's state is captured.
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
            if (_player.playerBetaBadgeMesh != null) yield return _player.playerBetaBadgeMesh;
            foreach (var renderer in _player.GetComponentsInChildren<Renderer>(true))
            {
                var name = renderer.name;
                if (name.IndexOf("Badge", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("LevelSticker", System.StringComparison.OrdinalIgnoreCase) >= 0)
                { yield return renderer; }
            }
        }
        // The scan walks the whole player hierarchy, so it runs at most every 2 seconds of
        // unscaled time.
        if (_player == null || Time.unscaledTime < _badgeScanAt) return;
        _badgeScanAt = Time.unscaledTime + 2f;
        foreach (var renderer in Known())
            if (!_badges.ContainsKey(renderer)) _badges[renderer] = renderer.enabled;
    }
    private void HideBadges()
    {
        TrackBadges();
        foreach (var renderer in _badges.Keys)
            if (renderer != null) renderer.enabled = false;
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
        // Track runs before the writes, so a newly assigned part has its state captured before it
        // is forced off.
        Track();
        if (_canvas != null) _canvas.enabled = false;
        if (_text != null) _text.enabled = false;
        if (_alpha != null) _alpha.alpha = 0f;
        if (_billboard != null) _billboard.gameObject.SetActive(false);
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
    /// Each restore also drops its reference, so a later Hide re-tracks from the player's current
    /// state.
    /// </summary>
    internal void Restore() { RestoreCanvas(); RestoreText(); RestoreAlpha(); RestoreBillboard(); RestoreBadges(); }
}


/// <summary>
/// Execution order 21000 runs this LateUpdate after scripts with the default order, so nameplate
/// and radar changes land after the game's own updates in the frame.
/// </summary>
[BepInEx.BepInPlugin("raldabex.friskbody", "Frisk 3D Suit", "0.7.14")]
[BepInEx.BepInDependency("x753.More_Suits")] [BepInEx.BepInDependency("quackandcheese.mirrordecor", BepInEx.BepInDependency.DependencyFlags.SoftDependency)] [BepInEx.BepInDependency("com.weliveinasociety.CustomEmotesAPI", BepInEx.BepInDependency.DependencyFlags.SoftDependency)][DefaultExecutionOrder(21000)]
public sealed class FriskPlugin : BepInEx.BaseUnityPlugin
{
    internal static BepInEx.Logging.ManualLogSource Log;
    private BepInEx.Configuration.ConfigEntry<float> _height, _itemScale, _viewScale, _viewForward, _bodyCenterX;
    private FriskAsset _asset;
    private float _nextScan;
    private bool _loadFailed;
    private bool _reportedMissingSuit;
    private bool _anyFrisk;
    private void Awake()
    {
        Log = Logger;
        FriskItemCameras.Start();
        _height = Config.Bind("Appearance", "HeightRatio", 0.625f,
            "Visual height only. Collider, camera height, speed and interaction reach stay native.");
        _itemScale = Config.Bind("HeldItems", "WorldItemScaleV3", 1.0f,
            "Multiplies ORIGINAL item world scale and HeightRatio. 1 preserves the grip proportions. Old V2 keys are retired.");
        _viewScale = Config.Bind("FirstPerson", "ArmsAndItemsScale", 0.90f,
            "Arms, fingers and held item are scaled together about the camera; 1 = original view size.");
        _bodyCenterX = Config.Bind("Appearance", "MirrorBodyCenterX_V2", 0.04f,
            "Visual-only player-local body offset. Previous MirrorBodyCenterX (v0.7.3) is intentionally retired, because its sign made reflection alignment worse. Set to 0 to fully disable centering adjustment.");
        _viewForward = Config.Bind("FirstPerson", "ForwardOffset", 0.04f,
            "Moves the complete first-person arms AND item together, in metres. Does not move the gameplay camera.");
        Logger.LogInfo("FRISK_42 v0.7.14: own body is shadow-only in first person (no Frisk head when looking down). FRISK_41: dead body shows the Frisk model instead of the vanilla body. FRISK_39 v0.7.12: FRISK_38 features preserved; fixed item renderer mask lifetime on drop/swap and stale inventory invisibility. Astra rig unchanged.");
    }
    private void Update()
    {
        if (Time.unscaledTime < _nextScan) return;
        _nextScan = Time.unscaledTime + .25f;
        _anyFrisk = false;
        var start = StartOfRound.Instance;
        if (start == null || start.allPlayerScripts == null || start.unlockablesList == null || start.unlockablesList.unlockables == null) return;
        // The suit is matched by trimmed, case-insensitive name. Its index in the unlockables list
        // is what currentSuitID is compared with. -1 removes every visual below.
        int suit = -1;
        for (int i = 0; i < start.unlockablesList.unlockables.Count; i++)
        {
            var u = start.unlockablesList.unlockables[i];
            string n = u == null ? "" : (u.unlockableName ?? "").Trim();
            if (string.Equals(n, "Frisk 3D", System.StringComparison.OrdinalIgnoreCase) || string.Equals(n, "Frisk 3D suit", System.StringComparison.OrdinalIgnoreCase)) { suit = i; break; }
        }
        if (suit < 0 && !_reportedMissingSuit) Logger.LogWarning("Frisk 3D is missing from the More Suits rack. Check the installed moresuits PNG.");
        // Warns once per absence. The flag clears when the suit appears, so a later loss warns
        // again.
        _reportedMissingSuit = suit < 0;
        foreach (var p in start.allPlayerScripts)
        {
            if (p == null) continue;
            var renderer = p.GetComponent<FriskVisual>();
            // A corpse is converted once: an existing FriskCorpse blocks a second one, and a
            // corpse that fails to initialize keeps its vanilla body.
            if (suit >= 0 && p.isPlayerDead && p.currentSuitID == suit && p.deadBody != null && p.deadBody.gameObject.activeInHierarchy && p.deadBody.GetComponent<FriskCorpse>() == null && !_loadFailed)
            {
                try
                {
                    if (_asset == null) { var dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location); _asset = FriskAsset.Load(System.IO.Path.Combine(dir, "frisk.fmesh")); }
                    var body = p.deadBody.gameObject.AddComponent<FriskCorpse>();
                    // Height is clamped to 0.35–1.2, so a HeightRatio of 2 is used as 1.2.
                    if (!body.Initialize(p.deadBody, _asset, Mathf.Clamp(_height.Value, .35f, 1.2f))) Destroy(body);
                }
                catch (System.Exception exception) { Logger.LogWarning("FRISK_41 corpse visual skipped (vanilla body kept): " + exception.Message); }
            }
            // Any player who is not alive, controlled, active and wearing the suit loses the
            // visual.
            if (suit < 0 || p.currentSuitID != suit || !p.isPlayerControlled || p.isPlayerDead || !p.gameObject.activeInHierarchy)
            {
                if (renderer != null) { renderer.Release(); Destroy(renderer); }
                continue;
            }
            _anyFrisk = true;
            // After one load or setup failure, no new visuals are attempted for the rest of this
            // plugin instance.
            if (renderer == null && !_loadFailed)
            {
                if (_asset == null)
                {
                    try { var dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location); _asset = FriskAsset.Load(System.IO.Path.Combine(dir, "frisk.fmesh")); }
                    catch (System.Exception exception) { _loadFailed = true; Logger.LogError(exception); continue; }
                }
                try
                {
                    renderer = p.gameObject.AddComponent<FriskVisual>();
                    renderer.Initialize(p, _asset, Mathf.Clamp(_height.Value, .35f, 1.2f),
                        Mathf.Clamp(_itemScale.Value, .65f, 1.35f), Mathf.Clamp(_viewScale.Value, .65f, 1.10f),
                        Mathf.Clamp(_viewForward.Value, -.05f, .15f), Mathf.Clamp(_bodyCenterX.Value, -.30f, .30f));
                }
                catch (System.Exception exception) { Logger.LogError("FRISK_38 setup failed; restoring native renderers: " + exception); if (renderer != null) { renderer.Release(); Destroy(renderer); } _loadFailed = true; }
            }
        }
    }
    private void LateUpdate()
    {
        // Tick runs even with no Frisk player, so Tick(false) restores every booster renderer.
        FriskRadar.Tick(_anyFrisk);
        FriskItemProxy.RestoreDroppedSources();
        if (!_anyFrisk) return;
        var start = StartOfRound.Instance;
        if (start == null || start.allPlayerScripts == null) return;
        foreach (var p in start.allPlayerScripts)
        {
            if (p == null) continue;
            var v = p.GetComponent<FriskVisual>();
            if (v != null) v.EnforceNameplate();
        }
    }
    private void OnDestroy()
    {
        // Visuals are released first. Radar rules are then cleared, and Stop unsubscribes and
        // restores whatever rules remain.
        foreach (var v in Object.FindObjectsOfType<FriskVisual>()) { v.Release(); Destroy(v); }
        FriskRadar.Clear();
        FriskItemCameras.Stop();
    }
}
