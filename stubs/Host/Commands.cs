// The host's part: the typed commands a player gives (see DESIGN.md's list).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

class Commands
{
    readonly Dictionary<string, Action<string[]>> table;

    public Commands()
    {
        table = new Dictionary<string, Action<string[]>>
        {
            ["wait"] = a => Frames((int)Math.Round(F(a, 1) / StandInLoop.Step)),
            ["frames"] = a => Frames(int.Parse(a[1])),
            ["status"] = a => Status(),
        };
    }

    public void Run(string[] words)
    {
        if (!table.TryGetValue(words[0], out var command)) { Console.WriteLine("unknown command"); return; }
        try { command(words); }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) { Console.WriteLine("usage error: " + e.Message); }
    }

    static float F(string[] a, int i) => float.Parse(a[i], CultureInfo.InvariantCulture);

    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) StandInLoop.Frame();
    }

    static void Status()
    {
        var p = Scene.LocalPlayer;
        Console.WriteLine($"player {p.playerUsername} at {p.transform.position} health {p.health} {(p.isPlayerDead ? "dead" : "alive")}");
        Console.WriteLine("held: " + Describe(p.currentlyHeldObjectServer));
        Console.WriteLine("slots: " + string.Join(" ", p.ItemSlots.Select((g, i) => $"[{i}{(i == p.currentItemSlot ? "*" : "")} {Describe(g)}]")));
        var items = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => !g.isHeld)
            .OrderBy(g => Vector3.Distance(g.transform.position, p.transform.position)).Take(8).ToArray();
        Console.WriteLine("nearby items: " + (items.Length == 0 ? "none" : string.Join(", ", items.Select(g =>
            $"{Describe(g)} at {g.transform.position}"))));
        var enemies = UnityEngine.Object.FindObjectsOfType<EnemyAI>();
        Console.WriteLine("enemies: " + (enemies.Length == 0 ? "none" : string.Join(", ", enemies.Select(e =>
            $"{e.enemyType?.enemyName ?? e.name} state {e.currentBehaviourStateIndex}{(e.isEnemyDead ? " dead" : "")} at {e.transform.position}"))));
    }

    static string Describe(GrabbableObject g) =>
        g == null ? "-" : $"{g.itemProperties?.itemName ?? g.name} (value {g.scrapValue})";
}
