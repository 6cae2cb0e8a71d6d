// Stand-in for the Unity engine's player loop: runs the message methods (found by name, private ones
// included) of every behaviour, and advances Time by a fixed step per frame. The host calls Frame().
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class StandInLoop
    {
        public const float Step = 1f / 60f;
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Find(Type type, string message)
        {
            if (methods.TryGetValue((type, message), out var m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, message)] = m;
        }

        public static void Send(Component c, string message)
        {
            var m = Find(c.GetType(), message);
            if (m == null) return;
            try
            {
                // A Start that returns an IEnumerator runs as a coroutine.
                if (m.Invoke(c, null) is System.Collections.IEnumerator routine && message == "Start" && c is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            behaviours.Add(mb);
            Send(mb, "Awake");
            if (mb.enabled && !mb.destroyed) Send(mb, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb)) continue;
                if (!behaviours.Contains(mb)) { if (nowActive) Awaken(mb); }
                else if (mb.enabled) Send(mb, nowActive ? "OnEnable" : "OnDisable");
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, nowActive);
        }

        internal static void Destroying(Component c)
        {
            if (!(c is MonoBehaviour mb) || !behaviours.Remove(mb)) return;
            mb.StopAllCoroutines();
            if (mb.isActiveAndEnabled) Send(mb, "OnDisable");
            Send(mb, "OnDestroy");
        }

        static readonly Dictionary<Type, int> order = new Dictionary<Type, int>();
        static int Order(MonoBehaviour b)
        {
            Type t = b.GetType();
            if (!order.TryGetValue(t, out int o)) order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        // Live behaviours, in [DefaultExecutionOrder] order (stable within an order); each one's state is checked
        // as it is reached, so one disabled or destroyed earlier in the same pass is skipped.
        static IEnumerable<MonoBehaviour> Live() => behaviours.ToArray().OrderBy(Order).Where(b => !b.destroyed && b.isActiveAndEnabled);

        // Each enabled camera "renders": its callbacks fire, and the renderers it would draw are noted.
        static void Render()
        {
            var renderers = Object.FindObjectsOfType<Renderer>();
            foreach (var r in renderers) r.seenBy.Clear();
            foreach (var camera in Object.FindObjectsOfType<Camera>())
            {
                if (!camera.isActiveAndEnabled) continue;
                Rendering.RenderPipelineManager.Begin(camera);
                Camera.FirePreCull(camera);
                foreach (var r in renderers)
                    if (r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy && r.shadowCastingMode != Rendering.ShadowCastingMode.ShadowsOnly
                        && (camera.cullingMask & (1 << r.gameObject.layer)) != 0)
                        r.seenBy.Add(camera.name);
                Camera.FirePostRender(camera);
                Rendering.RenderPipelineManager.End(camera);
            }
        }

        public static void Frame()
        {
            Time.Advance(Step);
            foreach (var b in Live()) if (!b.started) { b.started = true; Send(b, "Start"); }
            // No FixedUpdate pass runs here, unlike Unity's fixed-rate physics step.
            foreach (var b in Live()) if (b.started) Send(b, "Update");
            foreach (var agent in Object.FindObjectsOfType<AI.NavMeshAgent>()) agent.Step();
            foreach (var b in behaviours.ToArray()) if (!b.destroyed && b.gameObject.activeInHierarchy) b.StepCoroutines();
            foreach (var b in Live()) if (b.started) Send(b, "LateUpdate");
            Render();
            // OnGUI runs once per frame here, while Unity calls it at least twice a frame, once
            // for each GUI event.
            foreach (var b in Live()) if (b.started) Send(b, "OnGUI");
        }

        public static void Quit()
        {
            foreach (var b in behaviours.ToArray()) Send(b, "OnApplicationQuit");
        }
    }

    public static partial class Time
    {
        public static float time { get; private set; }
        /// <summary>
        /// Every frame lasts exactly Step (1/60 s) here, while Unity's deltaTime is the measured
        /// length of the last frame, scaled by timeScale.
        /// </summary>
        public static float deltaTime => StandInLoop.Step;
        public static float unscaledTime => time;
        /// <summary>
        /// The simulated clock stands in here, so this stands still between frames, unlike Unity,
        /// where it keeps counting real seconds.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; private set; }
        internal static void Advance(float step) { time += step; frameCount++; }
    }

    public enum SystemLanguage { Korean = 23, English = 10, Unknown = 42 }

    public static partial class Application
    {
        /// <summary>
        /// Only Korean or English is ever reported here; Unity reports the operating system's
        /// language from its full list.
        /// </summary>
        public static SystemLanguage systemLanguage =>
            System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ko" ? SystemLanguage.Korean : SystemLanguage.English;
    }

    public static partial class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
        public static void LogException(Exception e) => Console.WriteLine(e);
    }
}
