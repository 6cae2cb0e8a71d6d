// Small working replacement of BepInEx's chainloader: finds [BepInPlugin] classes in the plug-in DLLs under
// a folder, orders them by their dependencies, skips one whose hard dependency is missing, and adds each
// to one manager GameObject so its Awake runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        internal static PluginInfo Loading;

        // An assembly the host itself references loads once, from the host's own folder.
        static Assembly Load(AssemblyName name, string dll)
        {
            try { return Assembly.Load(name); }
            catch (System.IO.FileNotFoundException) { return Assembly.LoadFrom(dll); }
        }

        public static void Start(string pluginFolder)
        {
            var found = new Dictionary<string, PluginInfo>();
            foreach (string dll in Directory.GetFiles(pluginFolder, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                var name = AssemblyName.GetAssemblyName(dll);
                Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name) ?? Load(name, dll);
                foreach (Type t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    // When two plugins share a GUID, this stub keeps the first one found in
                    // ordinal path order and drops the other silently; BepInEx keeps the higher
                    // version and logs a warning about the skipped one.
                    if (meta == null || found.ContainsKey(meta.GUID)) continue;
                    found[meta.GUID] = new PluginInfo { Metadata = meta, Type = t, Location = dll,
                        Dependencies = t.GetCustomAttributes<BepInDependency>().ToArray() };
                }
            }
            Log.LogInfo($"{found.Count} plugins to load");

            var order = new List<PluginInfo>();
            var visiting = new HashSet<string>();
            void Visit(PluginInfo p)
            {
                if (order.Contains(p) || !visiting.Add(p.Metadata.GUID)) return;
                foreach (var d in p.Dependencies)
                    if (found.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
                order.Add(p);
            }
            foreach (var p in found.Values.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal)) Visit(p);

            ManagerObject = new GameObject("BepInEx_Manager");
            foreach (var p in order)
            {
                // Only the presence of a hard dependency is checked here; BepInEx also refuses a
                // plugin whose dependency is loaded at a version below the MinimumVersion it
                // requires.
                var missing = p.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                    && !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError($"Could not load [{p.Metadata.Name} {p.Metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{p.Metadata.Name} {p.Metadata.Version}]");
                PluginInfos[p.Metadata.GUID] = p;
                Loading = p;
                try { p.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(p.Type); }
                catch (Exception e) { PluginInfos.Remove(p.Metadata.GUID); Log.LogError($"Error loading [{p.Metadata.Name}]: {e}"); }
                finally { Loading = null; }
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}
