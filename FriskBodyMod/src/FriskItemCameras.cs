/*
 * Hides or shows registered renderers per camera while each camera renders, then puts them back
 * afterwards. Callers register a renderer with an audience and an optional owner camera. Begin and
 * end hooks from both the scriptable and the built-in render pipeline push and pop cameras on a
 * stack, and each push or pop reapplies the rules for the camera on top. Each rule remembers the
 * renderer's own forceRenderingOff value, which is restored after the last camera of a frame
 * finishes. Nothing takes effect until Start has hooked the events.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace FriskBodyMod;
internal static class FriskItemCameras
{
    internal enum Audience { Map, World, View, Hidden, RadarSource, RadarWorld }
    private sealed class Rule
    {
        internal Audience Show;
        internal Camera Owner;
        /// <summary>
        /// The renderer's own forceRenderingOff value, refreshed whenever the stack is empty as a
        /// camera begins; a renderer that is already forced off stays off for every camera.
        /// </summary>
        internal bool Original;
        /// <summary>
        /// Identifies who added the rule, so a token-matched Remove cannot drop a rule that another
        /// caller has since overwritten.
        /// </summary>
        internal object Token;
    }
    private static readonly System.Collections.Generic.Dictionary<Renderer, Rule> Rules = new System.Collections.Generic.Dictionary<Renderer, Rule>();
    /// <summary>
    /// Cameras currently rendering, innermost on top, so when a camera rendered inside another's
    /// pass ends, the outer camera's view is applied again.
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
        // The original flag is captured only when the renderer is first registered; re-adding it
        // just replaces the audience, owner and token.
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
        // In Unity, `is null` tests the real reference, so a destroyed renderer's entry is still
        // removed, while the overloaded `!= null` below avoids touching the destroyed object.
        if (renderer is null || !Rules.TryGetValue(renderer, out var rule)) return;
        if (token != null && rule.Token != token) return;
        // During rendering the flag may currently be forced, so it is restored now; outside
        // rendering, Restore has already put the original value back.
        if (renderer != null && Cameras.Count > 0) { renderer.forceRenderingOff = rule.Original; }
        Rules.Remove(renderer);
    }
    private static void BeginPipeline(ScriptableRenderContext context, Camera camera) => Begin(camera);
    private static void EndPipeline(ScriptableRenderContext context, Camera camera) => End(camera);
    /// <summary>
    /// The built-in hooks act only when no scriptable pipeline is active, so a camera is never
    /// handled twice.
    /// </summary>
    private static void BeginBuiltin(Camera camera) { if (GraphicsSettings.currentRenderPipeline == null) Begin(camera); }
    private static void EndBuiltin(Camera camera) { if (GraphicsSettings.currentRenderPipeline == null) End(camera); }
    private static void Begin(Camera camera)
    {
        if (camera == null) return;
        // Cameras still on the stack from an earlier frame mean an End was missed; their effects
        // are undone before this frame starts fresh.
        if (_frame != Time.frameCount) { if (Cameras.Count > 0) { Restore(); Cameras.Clear(); } _frame = Time.frameCount; }
        // Originals are snapshotted again only at the outermost camera, when no rule is applied,
        // so changes other code makes to the flag between renders are kept.
        if (Cameras.Count == 0) { foreach (var entry in Rules) if (entry.Key != null) entry.Value.Original = entry.Key.forceRenderingOff; }
        Cameras.Push(camera);
        Apply(camera);
    }
    private static void End(Camera camera)
    {
        // An End for a camera that is not on top is ignored, keeping the stack matched to the
        // Begin calls.
        if (Cameras.Count == 0 || Cameras.Peek() != camera) return;
        Cameras.Pop();
        if (Cameras.Count > 0) Apply(Cameras.Peek());
        else Restore();
    }
    private static void Apply(Camera camera)
    {
        var start = StartOfRound.Instance;
        var map = start != null && start.mapScreen != null && camera == start.mapScreen.mapCamera;
        foreach (var entry in Rules)
        {
            var renderer = entry.Key;
            if (renderer == null) continue;
            var rule = entry.Value;
            // Example: a World rule whose owner is a player's camera is hidden in that camera and
            // shown in every other one, the map included. RadarSource shows in the map and in its
            // owner, and RadarWorld is its exact complement. With a null owner, View never shows
            // and World shows everywhere.
            bool show = rule.Show switch
            {
                Audience.Hidden => false,
                Audience.Map => map,
                Audience.RadarSource => map || camera == rule.Owner,
                Audience.RadarWorld => !map && camera != rule.Owner,
                Audience.View => camera == rule.Owner,
                _ => camera != rule.Owner
            };
            renderer.forceRenderingOff = rule.Original || !show;
        }
        // Slot-level radar overrides are applied after the whole-renderer flags, and depend only
        // on whether this is the map camera.
        FriskRadar.ApplySlots(map);
    }
    private static void Restore()
    {
        FriskRadar.RestoreSlots();
        foreach (var entry in Rules) { if (entry.Key != null) entry.Key.forceRenderingOff = entry.Value.Original; }
    }
}
