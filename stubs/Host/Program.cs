// The host's part and the program's start (a stand-in for the host game): builds the game's scene,
// starts the network manager, lets the chainloader load every plug-in under BepInEx/plugins, then
// runs frames and reads typed commands from standard input.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

static partial class Program
{
    static int Main(string[] args)
    {
        string exeDir = AppContext.BaseDirectory;
        string gameRoot = Path.GetFullPath(args.FirstOrDefault(a => !a.StartsWith("--")) ?? exeDir);
        bool client = args.Contains("--client");
        Paths.SetPaths(gameRoot, Path.Combine(exeDir, "BepInEx", "plugins"));
        GameNetworkManager.saveFolder = gameRoot;
        Application.persistentDataPath = gameRoot;

        var net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        if (client) net.StartClient(); else net.StartHost();
        Scene.Build(net);
        AudioSource.Started += (source, clip) => Console.WriteLine($"[sound] {clip.name} on {source.gameObject.name}"
            + (source.mute ? " (muted)" : "") + (source.volume != 1f ? $" volume {source.volume:F2}" : "") + (source.pitch != 1f ? $" pitch {source.pitch:F2}" : ""));
        Canvas.Opened += canvas => Console.WriteLine($"[screen] overlay {canvas.gameObject.name}");
        // An IMGUI box counts as opened on the first frame it is drawn after one without it.
        int lastBoxFrame = -2;
        GUI.Boxed += text =>
        {
            if (Time.frameCount > lastBoxFrame + 1) Console.WriteLine("[screen] overlay box: " + text.Split('\n')[0]);
            lastBoxFrame = Time.frameCount;
        };
        Chainloader.Start(Paths.PluginPath);

        var commands = new Commands();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            if (words[0] == "quit") break;
            commands.Run(words);
        }
        StandInLoop.Quit();
        return 0;
    }
}
