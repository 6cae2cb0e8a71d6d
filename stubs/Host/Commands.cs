// The host's part: the typed commands a player gives (see DESIGN.md's list).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

partial class Commands
{
    readonly Dictionary<string, Action<string[]>> table;
    static PlayerControllerB acting;
    static PlayerControllerB Me => acting ?? Scene.LocalPlayer;
    static GrabbableObject Held => Me.currentlyHeldObjectServer;

    public Commands()
    {
        table = new Dictionary<string, Action<string[]>>
        {
            ["wait"] = a => Frames((int)Math.Round(F(a, 1) / StandInLoop.Step)),
            ["frames"] = a => Frames(int.Parse(a[1])),
            ["status"] = a => Status(),
            ["seed"] = a => UnityEngine.Random.InitState(int.Parse(a[1])),
            ["land"] = a => Land(),
            ["leave"] = a => Leave(),
            ["move"] = a => { Me.transform.position = V(a, 1); Me.isInsideFactory = Scene.Interior.Contains(V(a, 1)); },
            ["look"] = a => Look(F(a, 1), F(a, 2)),
            ["spawn-item"] = a => SpawnItem(a),
            ["grab"] = a => Grab(),
            ["use"] = a => { Held?.UseItemOnClient(true); Frames(1); },
            ["hold-use"] = a => HoldUse(F(a, 1)),
            ["click"] = a => { Input.PressMouse(0); Frames(1); },
            ["slot"] = a => { Me.SwitchToSlot(int.Parse(a[1])); Frames(1); },
            ["pocket"] = a => { Me.Pocket(); Frames(1); },
            ["drop"] = a => { Me.Discard(); Frames(1); },
            ["damage"] = a => Me.DamagePlayer(int.Parse(a[1])),
            ["die"] = a => Me.KillPlayer(Vector3.zero),
            ["revive"] = a => Me.Revive(),
            ["scan"] = a => Scan(),
            ["clients"] = a => Clients(int.Parse(a[1])),
            ["recv"] = a => Recv(a),
            ["new-session"] = a => NewSession(),
            ["as"] = a => As(a),
            ["key"] = a => Key(a),
            ["spawn-enemy"] = a => SpawnEnemy(a),
            ["tree"] = a => Tree(string.Join(" ", a.Skip(1))),
            ["emote"] = a => { EmotesAPI.CustomEmotesAPI.PlayEmote(Me.gameObject, a[1] == "stop" ? null : a[1]); Frames(10); },
            ["suit"] = a => Suit(string.Join(" ", a.Skip(1)).Replace('_', ' ')),
            ["save"] = a => Save(),
            ["hit"] = a => Hit(),
        };
    }

    public void Run(string[] words)
    {
        if (!table.TryGetValue(words[0], out var command)) { Console.WriteLine("unknown command"); return; }
        try { command(words); }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) { Console.WriteLine("usage error: " + e.Message); }
    }

    // as ID COMMAND...: a player command done by another peer's player, as the host sees it.
    void As(string[] a)
    {
        acting = StartOfRound.Instance.allPlayerScripts.First(p => p.actualClientId == ulong.Parse(a[1]));
        try { Run(a.Skip(2).ToArray()); }
        finally { acting = null; }
    }

    static float F(string[] a, int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
    static Vector3 V(string[] a, int i) => new Vector3(F(a, i), F(a, i + 1), F(a, i + 2));

    /// <summary>
    /// In Unity the engine runs frames on its own, but here frames run only when a command calls
    /// this, one StandInLoop.Frame after another, all before the command returns.
    /// </summary>
    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) StandInLoop.Frame();
    }

    static void Land()
    {
        var round = StartOfRound.Instance;
        round.inShipPhase = false;
        round.elevatorTransform.position = Vector3.zero;
        RoundManager.Instance.LoadNewLevel(UnityEngine.Random.Range(0, 100000), Scene.Level);
        round.shipHasLanded = true;
        Console.WriteLine($"[game] ship landed on {Scene.Level.PlanetName}");
        Frames(1);
    }

    static void Leave()
    {
        var round = StartOfRound.Instance;
        round.shipIsLeaving = true;
        // The round ends as the ship leaves: what lies outside it stays behind.
        RoundManager.Instance.DespawnPropsAtEndOfRound();
        // The ship lifts off: 30 m up over the second it takes to leave.
        for (int i = 0; i < 60; i++) { round.elevatorTransform.position += Vector3.up * 0.5f; Frames(1); }
        round.shipHasLanded = false;
        round.shipIsLeaving = false;
        round.inShipPhase = true;
        Console.WriteLine("[game] ship left orbit");
    }

    static void Look(float yaw, float pitch)
    {
        Me.transform.rotation = Quaternion.Euler(0, yaw, 0);
        Me.gameplayCamera.transform.localRotation = Quaternion.Euler(pitch, 0, 0);
    }

    static void SpawnItem(string[] a)
    {
        string name = a[1].Replace('_', ' ');
        var item = Resources.FindObjectsOfTypeAll<Item>().FirstOrDefault(i => string.Equals(i.itemName, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(i.name, name, StringComparison.OrdinalIgnoreCase));
        if (item?.spawnPrefab == null) { Console.WriteLine("no item named " + name); return; }
        Vector3 at = a.Length >= 5 ? V(a, 2) : Me.transform.position + Me.transform.forward;
        var spawned = RoundManager.SpawnItem(item, at, false);
        Console.WriteLine($"[game] spawned {item.itemName} (value {spawned.scrapValue}) at {at}");
        Frames(1);
    }

    // spawn-enemy NAME [X Y Z]: through the debug menu's enemy list, or at a point.
    static void SpawnEnemy(string[] a)
    {
        var menu = UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
        if (a.Length < 5) { menu.Debug_SpawnEnemy(a[1].Replace('_', ' ')); Frames(1); return; }
        menu.Debug_SetEnemyDropdownOptions();
        var type = Resources.FindObjectsOfTypeAll<EnemyType>().FirstOrDefault(t => string.Equals(t.enemyName, a[1].Replace('_', ' '), StringComparison.OrdinalIgnoreCase));
        if (type == null) { Console.WriteLine("no enemy named " + a[1]); return; }
        RoundManager.Instance.SpawnEnemyGameObject(V(a, 2), 0f, -1, type);
        Frames(1);
    }

    // suit NAME: put on the rack's suit of that name.
    static void Suit(string name)
    {
        int id = StartOfRound.Instance.unlockablesList.unlockables.FindIndex(u => string.Equals(u.unlockableName, name, StringComparison.OrdinalIgnoreCase));
        if (id < 0) { Console.WriteLine("no suit named " + name); return; }
        Me.currentSuitID = id;
        Console.WriteLine($"[game] {Me.playerUsername} put on {StartOfRound.Instance.unlockablesList.unlockables[id].unlockableName}");
        Frames(20);
    }

    // key NAME [ctrl]: the key (with Ctrl held) down for one frame.
    static void Key(string[] a)
    {
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        keyboard[a[1].ToLowerInvariant()].Press();
        if (a.Length > 2 && a[2] == "ctrl") keyboard["leftctrl"].Press();
        Frames(1);
    }

    // hold-use S: use with the held item, the left button held down for S seconds (and a frame
    // more, so that an S-second hold is complete however the frame times round).
    static void HoldUse(float seconds)
    {
        int frames = (int)Math.Round(seconds / StandInLoop.Step) + 2;
        Held?.UseItemOnClient(true);
        UnityEngine.InputSystem.Mouse.current.leftButton.Hold(frames);
        Frames(frames + 1);
    }

    static void Grab()
    {
        var item = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
            .Where(g => !g.isHeld && g.grabbable && Vector3.Distance(g.transform.position, Me.transform.position) <= Me.grabDistance)
            .OrderBy(g => Vector3.Distance(g.transform.position, Me.transform.position)).FirstOrDefault();
        if (item == null) { Console.WriteLine("nothing in reach"); return; }
        Me.Grab(item);
        Console.WriteLine("[game] grabbed " + item.itemProperties.itemName);
        Frames(1);
    }

    static void Scan()
    {
        Vector3 eye = Me.gameplayCamera.transform.position;
        var nodes = UnityEngine.Object.FindObjectsOfType<ScanNodeProperties>()
            .Select(n => (n, d: Vector3.Distance(n.transform.position, eye)))
            .Where(x => x.d >= x.n.minRange && x.d <= x.n.maxRange).OrderBy(x => x.d).ToArray();
        if (nodes.Length == 0) Console.WriteLine("[scan] nothing");
        // The HUD shows each node on an element: its header, sub text and any caption under them.
        var elements = HUDManager.Instance.PingScan(nodes.Select(x => x.n));
        Frames(1);
        for (int i = 0; i < nodes.Length; i++)
        {
            var texts = elements[i].GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Where(t => t.gameObject.activeInHierarchy).Select(t => t.text);
            Console.WriteLine($"[scan] {string.Join(" | ", texts)} (type {nodes[i].n.nodeType}, {nodes[i].d:F1} m)");
        }
    }

    static void Clients(int count)
    {
        var net = NetworkManager.Singleton;
        for (ulong id = 1; id <= (ulong)count; id++)
        {
            if (net.ConnectedClientsIds.Contains(id)) continue;
            var p = Scene.AddPlayer(StartOfRound.Instance, id, new Vector3(0, 0, 3f * id));
            Console.WriteLine($"[net] client {id} connected ({p.playerUsername} at {p.transform.position})");
            net.ClientConnected(id);
        }
    }

    // recv FROM NAME u64:5 f32:1.5 b:1 ... : a message as if sent by peer FROM.
    static void Recv(string[] a)
    {
        var bytes = new MemoryStream();
        var w = new BinaryWriter(bytes);
        foreach (string v in a.Skip(3))
        {
            string[] kv = v.Split(':');
            switch (kv[0])
            {
                case "u64": w.Write(ulong.Parse(kv[1])); break;
                case "i64": w.Write(long.Parse(kv[1])); break;
                case "u32": w.Write(uint.Parse(kv[1])); break;
                case "i32": w.Write(int.Parse(kv[1])); break;
                case "u16": w.Write(ushort.Parse(kv[1])); break;
                case "u8": w.Write(byte.Parse(kv[1])); break;
                case "b": w.Write(kv[1] == "1" || kv[1] == "true"); break;
                case "f32": w.Write(float.Parse(kv[1], CultureInfo.InvariantCulture)); break;
                case "f64": w.Write(double.Parse(kv[1], CultureInfo.InvariantCulture)); break;
                default: throw new FormatException("unknown value type " + kv[0]);
            }
        }
        if (!NetworkManager.Singleton.CustomMessagingManager.Deliver(ulong.Parse(a[1]), a[2], bytes.ToArray()))
            Console.WriteLine("[net] no handler for " + a[2]);
        Frames(1);
    }

    // new-session: a new lobby: the old session's objects are despawned, the players spawn again
    // and the round starts again.
    static void NewSession()
    {
        var net = NetworkManager.Singleton;
        bool server = net.IsServer;
        net.Shutdown();
        Frames(1);
        if (server) net.StartHost(); else net.StartClient();
        foreach (var p in StartOfRound.Instance.allPlayerScripts) p.NetworkObject.SpawnWithOwnership(p.actualClientId);
        StandInLoop.Send(StartOfRound.Instance, "Start");
        Console.WriteLine("[net] new session started");
        Frames(1);
    }

    // tree NAME: every active object of that name (or name prefix), with its hierarchy, components,
    // active and renderer/collider flags.
    static void Tree(string name)
    {
        var roots = UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name.StartsWith(name, StringComparison.Ordinal)
            && (t.parent == null || !t.parent.name.StartsWith(name, StringComparison.Ordinal))).ToArray();
        if (roots.Length == 0) Console.WriteLine("[tree] no object named " + name);
        foreach (var root in roots) Print(root, 0);
    }

    static void Print(Transform t, int depth)
    {
        // Bare transforms (bones, holders) with nothing below them are left out.
        if (depth > 0 && t.GetComponentsInChildren<Component>(true).All(c => c is Transform)) return;
        var parts = t.gameObject.GetComponents<Component>().Where(c => !(c is Transform)).Select(c =>
            c is Renderer r ? $"{c.GetType().Name}({(r.enabled ? "on" : "off")}{(r.forceRenderingOff ? ",forced off" : "")}{(r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly ? ",shadow only" : "")},{r.SeenBy})"
            : c is Collider col ? $"{c.GetType().Name}({(col.enabled ? "on" : "off")})"
            : c is AudioSource a && a.enabled ? $"AudioSource({(a.isPlaying ? "playing" : "stopped")}{(a.mute ? ",muted" : "")},volume {a.volume:F2},pitch {a.pitch:F2}"
                + (a.spatialBlend > 0 ? $",3D {a.minDistance:F1}-{a.maxDistance:F1} m)" : ")")
            : c is TextMesh text ? $"TextMesh(\"{text.text}\")"
            : c is Behaviour b && !b.enabled ? c.GetType().Name + "(disabled)" : c.GetType().Name);
        string pose = (Quaternion.Angle(t.rotation, Quaternion.identity) > 0.01f ? $" rot {t.eulerAngles}" : "")
            + (t.lossyScale != Vector3.one ? $" scale {t.lossyScale}" : "");
        Console.WriteLine($"[tree] {new string(' ', depth * 2)}{t.name}{(t.gameObject.activeSelf ? "" : " (inactive)")}{(t.gameObject.layer != 0 ? " layer " + t.gameObject.layer : "")} at {t.position}{pose} [{string.Join(", ", parts)}]");
        for (int i = 0; i < t.childCount; i++) Print(t.GetChild(i), depth + 1);
    }

    static void Status()
    {
        var p = Me;
        Console.WriteLine($"player {p.playerUsername} at {p.transform.position} health {p.health} {(p.isPlayerDead ? "dead" : "alive")} speed {p.movementSpeed:F2} weight {p.carryWeight:F3}");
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
