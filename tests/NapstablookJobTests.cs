/*
 * End-to-end checks of the Napstablook mod, each running the scripted host with a
 * semicolon-separated command list and searching its printed log. DebugKeys writes a config that
 * turns on the F6/F7/F8 keys, which the Crying script needs to spawn the ghost and raise its mood.
 * Network lines are matched by the Net prefix plus a message name and size, and the client-side
 * tests feed hand-built messages to a host started with --client.
 */
using System.IO;
using System.Linq;
using Xunit;

// NapstablookMonster: each job through the host, as a user would see it.
public class NapstablookJobTests
{
    /// <summary>
    /// Prefix of every network message name. A version number follows the name, as in water.2.
    /// </summary>
    const string Net = "raldabex.napsta.";

    // A game folder with the debug mood keys on (F6/F7 mood, F8 spawn).
    static string DebugKeys()
    {
        string game = HostRun.NewGameFolder();
        // Writes only the Testing section. Everything else the ghost reads falls back to its
        // defaults.
        HostRun.WriteConfig(game, "raldabex.NapstablookMonster", "[Testing]\nDebugMoodKeys = true\n");
        return game;
    }

    // Spawned 3 m ahead at an inside node, then mood +75: falling, then crying.
    const string Crying = "land;move 30 0 27;key F8;wait 3;key F6;key F6;key F6;wait 9;";

    [Fact]
    public void Landing_rolls_once_and_spawns_indoors()
    {
        string game = HostRun.NewGameFolder();
        HostRun.WriteConfig(game, "UnderCompany", "[5. Napstablook]\nSpawnChancePercent = 100\n");
        // The umbrella setting of 100 has to be passed on to the ghost's own config, which the
        // first assertion checks.
        string output = HostRun.Run("land;wait 4", game);
        Assert.Contains("raldabex.NapstablookMonster Spawn.LandingChancePercent = 100", output);
        Assert.Contains("Landing Napstablook roll: 48.80 / 100% => selected; pending indoor spawn", output);
        // The pending spawn happens within the 4-second wait, at an indoor position.
        Assert.Contains("Napstablook spawned indoors at (30.00, 0.00, 30.00)", output);
    }

    [Fact]
    public void Test_menu_spawns_the_ghost()
    {
        // The vanilla spawn-enemy command goes through the ghost's own spawn handler, which logs
        // the request and starts the ambient wander sound.
        string output = HostRun.Run("land;wait 1;spawn-enemy Napstablook;wait 3");
        Assert.Contains("Vanilla test-room spawn request received at (0.00, 0.00, 5.00)", output);
        Assert.Contains("[sound] wander on Napstablook_Ambient_State_SFX", output);
    }

    [Fact]
    public void Debug_keys_spawn_ahead_and_change_mood()
    {
        string output = HostRun.Run("land;key F8;wait 3;key F6;key F7;key F6;wait 1;key F6;key F6", DebugKeys());
        Assert.Contains("F8 manual DEV spawn requested at (0.00, 0.00, 3.00)", output);
        // +25 -25 +25 stays under 40; the next +25 reaches the falling threshold.
        Assert.Single(output.Split('\n'), l => l.Contains("[sound] lie_down"));
        // The fall comes with the fourth key (the first after the pause), before the fifth.
        string afterPause = output.Substring(output.IndexOf("> wait 1\n"));
        // Because afterPause begins at the pause, its first key echo is the fourth press and its
        // last is the fifth, and the fall sound must come between them.
        Assert.InRange(afterPause.IndexOf("[sound] lie_down"), afterPause.IndexOf("> key F6"), afterPause.LastIndexOf("> key F6"));
    }

    [Fact]
    public void Crying_drops_puddles_that_reach_clients()
    {
        string output = HostRun.Run("clients 1;" + Crying + "tree Napstablook_Water", DebugKeys());
        Assert.Contains("[sound] crying", output);
        // The single extra client is sent each puddle as one 20-byte water message.
        Assert.Contains("[net] -> 1 " + Net + "water.2 20 bytes", output);
        Assert.Contains("[tree] Napstablook_Water_GLTF(Clone) at", output);
    }

    [Fact]
    public void Puddle_slows_the_local_player_until_they_leave()
    {
        // The puddle message is fed in as if it came from the host. One int and four floats make
        // the same 20 bytes the host sends.
        string output = HostRun.Run("land;wait 0.5;recv 0 " + Net + "water.2 i32:1 f32:0 f32:0 f32:3 f32:1;wait 3;status;move 0 0 10;wait 0.5;status", extraArgs: "--client");
        // Standing in the puddle lowers the speed to 2.53. After moving 10 m away it is back at
        // 4.60.
        Assert.Contains("health 100 alive speed 2.53", output);
        Assert.Contains("at (0.00, 0.00, 10.00) health 100 alive speed 4.60", output);
    }

    [Fact]
    public void Boombox_cheers_the_ghost_and_purifies_its_tears()
    {
        string output = HostRun.Run(Crying + "spawn-item Boombox;grab;use;wait 16", DebugKeys());
        Assert.Contains("[sound] happy on Napstablook_Action_SFX", output);
        // Purification starts after the boombox use and finishes within the 16 seconds waited.
        Assert.Contains("Tear water purification started; puddles evaporate upward in age order.", output);
        Assert.Contains("Tear water fully purified by boombox music.", output);
    }

    [Fact]
    public void Lying_ghost_blocks_and_scans_as_napstablook()
    {
        string output = HostRun.Run("land;move 30 0 25;key F8;wait 3;key F6;key F6;wait 4;tree NAPSTABLOOK_MONSTER_AI;scan", DebugKeys());
        // Only the first tree line for the ghost is checked. While it lies down, its box collider
        // is enabled.
        Assert.Contains("BoxCollider(on)]", output.Split('\n').First(l => l.Contains("[tree] NAPSTABLOOK_MONSTER_AI")));
        // 008's Language = Auto hands English on, on a system that isn't Korean.
        Assert.Contains("[scan] Napstablook | Likes music.", output);
    }

    [Fact]
    public void Host_sends_state_and_resyncs_a_late_client_which_mirrors_it()
    {
        // The client joins only after 11 more seconds, so the state and puddles it receives come
        // from the resync, not from live sends.
        string host = HostRun.Run(Crying + "wait 11;clients 1;wait 0.5;tree Napstablook_Water", DebugKeys());
        // At least three 26-byte state sends go out over the run.
        Assert.True(host.Split('\n').Count(l => l.Contains("[net] -> 1 " + Net + "state.2 26 bytes")) >= 3);
        // On joining, the client gets the state and every puddle at once, before the next frame.
        string[] resync = host.Substring(host.IndexOf("> clients 1\n")).Split("\n> ")[0].Split('\n');
        Assert.Single(resync, l => l == "[net] -> 1 " + Net + "state.2 26 bytes");
        // The host holds three puddles, and the join sends exactly three water messages, one per
        // puddle.
        Assert.Equal(3, host.Split('\n').Count(l => l.StartsWith("[tree] Napstablook_Water_GLTF(Clone)")));
        Assert.Equal(3, resync.Count(l => l == "[net] -> 1 " + Net + "water.2 20 bytes"));
        // Six floats (24 bytes), the byte and the flag make up the same 26 bytes as the host's
        // state message.
        string guest = HostRun.Run("land;wait 0.5;recv 0 " + Net + "state.2 f32:30 f32:0 f32:30 f32:0 u8:4 f32:1 f32:80 b:0;tree NAPSTABLOOK", extraArgs: "--client");
        Assert.Contains("[sound] crying", guest);
        Assert.Contains("[tree] NAPSTABLOOK_MONSTER_AI at (30.00, 0.00, 30.00)", guest);
    }

    [Fact]
    public void Round_end_clears_the_ghost_and_rearms_the_roll()
    {
        // The client must be connected before leaving so that the clear message has someone to go
        // to.
        string output = HostRun.Run("clients 1;land;key F8;wait 3;leave;wait 1;tree NAPSTABLOOK_MONSTER_AI;land", DebugKeys());
        Assert.Contains("[net] -> 1 " + Net + "clear.1 1 bytes", output);
        Assert.Contains("[tree] no object named NAPSTABLOOK_MONSTER_AI", output);
        // The second landing rolls again, so the roll log line appears twice.
        Assert.Equal(2, output.Split('\n').Count(l => l.Contains("Landing Napstablook roll:")));
    }

    [Fact]
    public void Language_setting_reaches_the_ghost_texts()
    {
        string game = DebugKeys();
        // The umbrella Korean setting must reach the ghost's scan text, its logged setting and its
        // own config file.
        HostRun.WriteConfig(game, "UnderCompany", "[1. Language]\nLanguage = Korean\n");
        string output = HostRun.Run("land;key F8;wait 1;scan", game);
        Assert.Contains("[scan] 냅스타블룩 | 음악을 좋아합니다.", output);
        Assert.Contains("raldabex.NapstablookMonster General.Language = Korean", output);
        Assert.Contains("Language = Korean", File.ReadAllText(HostRun.ConfigFile(game, "raldabex.NapstablookMonster")));
    }
}
