/*
 * Plugin entry point that tracks which players wear one named suit and attaches or removes
 * per-player components for them. Every 0.25 s of unscaled time, Update finds that suit's index,
 * adds a FriskVisual to each living, controlled player wearing it and removes it from everyone
 * else. It also gives a matching dead body a FriskCorpse, and both components share one asset
 * loaded lazily from the plugin folder. LateUpdate runs every frame, ticking the radar helper and
 * the dropped-item restore, and enforces nameplate hiding while any player wears the suit. Awake
 * starts the per-camera renderer hooks and reads the config; OnDestroy undoes both.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace FriskBodyMod;
/// <summary>
/// The high execution order makes this component's Update and LateUpdate run after scripts with a
/// lower order in the same frame.
/// </summary>
[BepInEx.BepInPlugin("raldabex.friskbody", "Frisk 3D Suit", "0.7.14")]
[BepInEx.BepInDependency("x753.More_Suits")] [BepInEx.BepInDependency("quackandcheese.mirrordecor", BepInEx.BepInDependency.DependencyFlags.SoftDependency)] [BepInEx.BepInDependency("com.weliveinasociety.CustomEmotesAPI", BepInEx.BepInDependency.DependencyFlags.SoftDependency)][DefaultExecutionOrder(21000)]
public sealed class FriskPlugin : BepInEx.BaseUnityPlugin
{
    internal static BepInEx.Logging.ManualLogSource Log;
    /// <summary>
    /// Values are clamped where they are used, not when they are bound, so out-of-range settings
    /// stay in the file but are limited when applied.
    /// </summary>
    private BepInEx.Configuration.ConfigEntry<float> _height, _itemScale, _viewScale, _viewForward, _bodyCenterX;
    private FriskAsset _asset;
    private float _nextScan;
    /// <summary>
    /// Once set, no further corpse or visual setup is attempted while this plugin instance lives.
    /// </summary>
    private bool _loadFailed;
    /// <summary>
    /// Holds whether the suit was missing at the last scan, so the warning fires on the first
    /// missing scan and again only after the suit has reappeared and gone missing once more.
    /// </summary>
    private bool _reportedMissingSuit;
    /// <summary>
    /// Recomputed on each scan; LateUpdate uses it to gate the nameplate work and to tell the radar
    /// helper to clear.
    /// </summary>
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
        // The interval uses unscaled time, so scanning keeps running even when the time scale is
        // zero.
        if (Time.unscaledTime < _nextScan) return;
        _nextScan = Time.unscaledTime + .25f;
        // Reset before the early return below, so a missing round object also switches off the
        // LateUpdate work.
        _anyFrisk = false;
        var start = StartOfRound.Instance;
        if (start == null || start.allPlayerScripts == null || start.unlockablesList == null || start.unlockablesList.unlockables == null) return;
        int suit = -1;
        for (int i = 0; i < start.unlockablesList.unlockables.Count; i++)
        {
            var unlockable = start.unlockablesList.unlockables[i];
            // Names are trimmed and compared, ignoring case, against two spellings; the first
            // matching index wins and is then compared with each player's currentSuitID.
            string suitName = unlockable == null ? "" : (unlockable.unlockableName ?? "").Trim();
            if (string.Equals(suitName, "Frisk 3D", System.StringComparison.OrdinalIgnoreCase) || string.Equals(suitName, "Frisk 3D suit", System.StringComparison.OrdinalIgnoreCase)) { suit = i; break; }
        }
        if (suit < 0 && !_reportedMissingSuit) Logger.LogWarning("Frisk 3D is missing from the More Suits rack. Check the installed moresuits PNG.");
        _reportedMissingSuit = suit < 0;
        foreach (var p in start.allPlayerScripts)
        {
            if (p == null) continue;
            var visual = p.GetComponent<FriskVisual>();
            // Adds the corpse component at most once per body, because an existing FriskCorpse
            // blocks it; a failure in this block is only logged, so it is retried on the next
            // scan.
            if (suit >= 0 && p.isPlayerDead && p.currentSuitID == suit && p.deadBody != null && p.deadBody.gameObject.activeInHierarchy && p.deadBody.GetComponent<FriskCorpse>() == null && !_loadFailed)
            {
                try
                {
                    if (_asset == null) { var dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location); _asset = FriskAsset.Load(System.IO.Path.Combine(dir, "frisk.fmesh")); }
                    var corpse = p.deadBody.gameObject.AddComponent<FriskCorpse>();
                    // Height is clamped to the range 0.35 to 1.2, so a config value of 2 gives
                    // 1.2; a corpse that fails to initialize has its component removed again.
                    if (!corpse.Initialize(p.deadBody, _asset, Mathf.Clamp(_height.Value, .35f, 1.2f))) Destroy(corpse);
                }
                catch (System.Exception exception) { Logger.LogWarning("FRISK_41 corpse visual skipped (vanilla body kept): " + exception.Message); }
            }
            // A dead player wearing the suit reaches this branch after the corpse step, so their
            // live visual is released.
            if (suit < 0 || p.currentSuitID != suit || !p.isPlayerControlled || p.isPlayerDead || !p.gameObject.activeInHierarchy)
            {
                // Release is called before Destroy on every removal path: here, on setup failure,
                // and in OnDestroy.
                if (visual != null) { visual.Release(); Destroy(visual); }
                continue;
            }
            _anyFrisk = true;
            if (visual == null && !_loadFailed)
            {
                if (_asset == null)
                {
                    try { var dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location); _asset = FriskAsset.Load(System.IO.Path.Combine(dir, "frisk.fmesh")); }
                    catch (System.Exception exception) { _loadFailed = true; Logger.LogError(exception); continue; }
                }
                try
                {
                    visual = p.gameObject.AddComponent<FriskVisual>();
                    // Example: an ArmsAndItemsScale of 0.5 becomes 0.65 and a ForwardOffset of 0.2
                    // becomes 0.15, while the body centre offset is kept within ±0.30.
                    visual.Initialize(p, _asset, Mathf.Clamp(_height.Value, .35f, 1.2f),
                        Mathf.Clamp(_itemScale.Value, .65f, 1.35f), Mathf.Clamp(_viewScale.Value, .65f, 1.10f),
                        Mathf.Clamp(_viewForward.Value, -.05f, .15f), Mathf.Clamp(_bodyCenterX.Value, -.30f, .30f));
                }
                catch (System.Exception exception) { Logger.LogError("FRISK_38 setup failed; restoring native renderers: " + exception); if (visual != null) { visual.Release(); Destroy(visual); } _loadFailed = true; }
            }
        }
    }
    private void LateUpdate()
    {
        // Runs every frame whatever the value of _anyFrisk; passing false makes the radar helper
        // clear its state.
        FriskRadar.Tick(_anyFrisk);
        FriskItemProxy.RestoreDroppedSources();
        if (!_anyFrisk) return;
        var start = StartOfRound.Instance;
        if (start == null || start.allPlayerScripts == null) return;
        foreach (var p in start.allPlayerScripts)
        {
            if (p == null) continue;
            var visual = p.GetComponent<FriskVisual>();
            // Called every frame, on top of the 0.25 s scan, for each player that currently has a
            // visual.
            if (visual != null) visual.EnforceNameplate();
        }
    }
    private void OnDestroy()
    {
        // Finds every FriskVisual in the scene, not only those on players in the list, and
        // releases it.
        foreach (var visual in Object.FindObjectsOfType<FriskVisual>()) { visual.Release(); Destroy(visual); }
        FriskRadar.Clear();
        // Stop runs last: it unhooks the cameras and restores every tracked renderer flag, after
        // the radar helper has already removed its own rules.
        FriskItemCameras.Stop();
    }
}
