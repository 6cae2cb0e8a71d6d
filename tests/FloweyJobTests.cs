/*
 * Drives the FLOWEY scrap through HostRun.Run, which takes a semicolon-separated command script
 * and returns the run's text output, and checks that output for the log, sound, scan, tree and
 * network lines each feature should produce. The script fragments build on one another: Near
 * spawns the flower at (0, 0, 2), Talk clicks through the dialogue from there, and ToBloom waits
 * out the rest up to the Omega bloom. Line and Music pull single lines and audio fields out of the
 * output, so an assertion can target one object's state. Guest-side tests pass --client and feed
 * the host's messages in with recv.
 */
using System.IO;
using System.Linq;
using Xunit;

// BelbeZaFlowey (FLOWEY and its session fix): each job through the host, as a user would see it.
public class FloweyJobTests
{
    /// <summary>
    /// Scripts are joined by plain concatenation, so each fragment ends with its own semicolon.
    /// ToBloom's waits add up to 4 + 11 + 12 + 8 = 35 s after Talk. The shovel test cuts Near back
    /// off ToBloom by its length, so its own spawn and grab can go in first.
    /// </summary>
    const string Near = "spawn-item FLOWEY 0 0 2;";
    // Sixteen clicks advance lines 1-16; the last line then types itself out.
    static readonly string Talk = Near + "wait 0.5;" + string.Concat(Enumerable.Repeat("click;", 16));
    // The whole talk, the 10 s countdown and the evil monologue, up to the bloom's release.
    static readonly string ToBloom = Talk + "wait 4;wait 11;wait 12;wait 8;";

    /// <summary>
    /// First throws InvalidOperationException when no line has the prefix, so a missing line fails
    /// the test with that exception rather than with an assertion message. Only the earliest
    /// matching line is returned.
    /// </summary>
    static string Line(string output, string start) => output.Split('\n').First(l => l.StartsWith(start));

    // The flower's music source as `tree` shows it (its first AudioSource).
    static string Music(string treeLine)
    {
        // Takes the text from "AudioSource(" up to and including the first ")" after it, hence the
        // +1. If the line has no AudioSource, at is -1 and IndexOf throws, failing the test.
        int at = treeLine.IndexOf("AudioSource(");
        return treeLine.Substring(at, treeLine.IndexOf(')', at) - at + 1);
    }

    /// <summary>
    /// The 2.2 s wait after the scan outlasts the two-second caption, so the off-the-HUD line must
    /// already be in the output.
    /// </summary>
    [Fact]
    public void Scrap_spawns_with_its_soil_and_scans_with_a_caption_for_two_seconds()
    {
        string output = HostRun.Run("land;status;move 31.6 0 29.6;scan;wait 2.2");
        Assert.Contains("FLOWEY soil placed at original spawn: (31.63, 0.01, 31.18)", output);
        Assert.Contains("FLOWEY (value 193) at (31.63, 0.00, 31.18)", output);
        Assert.Contains("[scan] FLOWEY | Value: $193 | A friendly yellow flower! (type 2", output);
        Assert.Contains("[scan] FLOWEY off the HUD", output);
    }

    /// <summary>
    /// Each assertion includes the "&gt; command" echo and a newline, so the BGM line must come
    /// right after use or click, not merely somewhere in the run.
    /// </summary>
    [Fact]
    public void Music_loops_and_a_left_click_while_holding_toggles_it()
    {
        string output = HostRun.Run("spawn-item FLOWEY 0 0 1;grab;use;wait 0.2;click");
        Assert.Contains("[sound] FLOWEY_Your_Best_Friend on BelbeZa_FLOWEY_Item(Clone) volume 0.50", output);
        Assert.Contains("> use\n[Info   :FLOWEY] FLOWEY BGM OFF (LMB)", output);
        Assert.Contains("> click\n[Info   :FLOWEY] FLOWEY BGM ON (LMB)", output);
    }

    /// <summary>
    /// The indexes follow the three tree commands in order: facing the player at (4, 0, 4), then
    /// held, then dropped.
    /// </summary>
    [Fact]
    public void Flower_turns_to_the_nearest_player_and_poses_when_held_and_dropped()
    {
        string output = HostRun.Run("spawn-item FLOWEY 0 0 4;move 4 0 4;wait 2;tree FLOWEY_Flower;move 0 0 2;grab;tree FLOWEY_Flower;drop;tree FLOWEY_Flower");
        var flowers = output.Split('\n').Where(l => l.StartsWith("[tree] FLOWEY_Flower at")).ToArray();
        Assert.Contains(", 270.", flowers[0]);
        Assert.Contains("scale (0.61, 0.61, 0.61)", flowers[1]);
        Assert.DoesNotContain("scale", flowers[2]);
    }

    [Fact]
    public void Dialogue_types_with_blips_and_clicks_advance_it_until_a_pickup_ends_it()
    {
        string output = HostRun.Run(Near + "wait 1;" + string.Concat(Enumerable.Repeat("click;wait 0.5;", 6)) + "wait 1;"
            + string.Concat(Enumerable.Repeat("click;", 9)) + "wait 5;grab;drop;click");
        Assert.Contains("FLOWEY: dialogue started", output);
        Assert.Contains("[sound] FLOWEY_Your_Best_Friend on BelbeZa_FLOWEY_Item(Clone) volume 0.95", output);
        Assert.Contains("FLOWEY dialogue: host advanced to 7 / 21", output);
        Assert.Contains("volume 0.95 pitch 0.89", output);
        Assert.Contains("FLOWEY dialogue slip corrected: 식인꽃을 -> 플라위를 (0.7 seconds)", output);
        Assert.DoesNotContain("host advanced to 17 / 21", output.Substring(output.IndexOf("> grab")));
        // A click from 4 m, outside the bubble's 3 m, opens the talk on its first line.
        Assert.Contains("FLOWEY dialogue: host advanced to 1 / 21", HostRun.Run("spawn-item FLOWEY 0 0 4;wait 0.5;click"));
    }

    [Fact]
    public void Walking_away_before_the_end_resets_the_talk()
    {
        string output = HostRun.Run(Near + "wait 0.5;click;click;move 0 0 -8;wait 1;move 0 0 0;wait 0.5;click");
        Assert.Equal(2, output.Split('\n').Count(l => l.Contains("FLOWEY: dialogue started")));
        Assert.Equal(2, output.Split('\n').Count(l => l.Contains("host advanced to 2 / 21")));
    }

    /// <summary>
    /// Six seconds after Talk the countdown is running, so the first tree line must show a lowered
    /// pitch. After the pickup the pitch is back to 1.00 and the sad mouth is inactive. The guest
    /// receives two state messages for flower 3: the first leaves its music at pitch 0.76, and the
    /// second, with zeroed counters, brings it back to 1.00.
    /// </summary>
    [Fact]
    public void Threat_countdown_frowns_and_slows_the_music_until_a_pickup()
    {
        string output = HostRun.Run(Talk + "wait 6;tree BelbeZa_FLOWEY_Item;grab;tree BelbeZa_FLOWEY_Item");
        Assert.DoesNotContain("pitch 1.00", Music(Line(output, "[tree] BelbeZa_FLOWEY_Item")));
        Assert.Contains("[tree]       FLOWEY_Separate_SadMouth_3D at", output);
        string after = output.Substring(output.IndexOf("> grab"));
        Assert.Contains("AudioSource(playing,volume 0.50,pitch 1.00,", after);
        Assert.Contains("FLOWEY_Separate_SadMouth_3D (inactive)", after);
        // A guest's music follows the host's countdown down and back when the threat is undone.
        string guest = HostRun.Run("wait 0.2;" + Near + "recv 0 hihi.flowey.dialog.state.v1 u64:3 u32:1 i32:16 i32:3 u8:5 f32:0.3;tree BelbeZa_FLOWEY_Item;"
            + "recv 0 hihi.flowey.dialog.state.v1 u64:3 u32:2 i32:0 i32:0 u8:16 f32:0;tree BelbeZa_FLOWEY_Item", extraArgs: "--client");
        var music = guest.Split('\n').Where(l => l.StartsWith("[tree] BelbeZa_FLOWEY_Item")).Select(Music).ToArray();
        Assert.Contains("pitch 0.76", music[0]);
        Assert.StartsWith("AudioSource(playing,volume 0.50,pitch 1.00,", music[1]);
    }

    /// <summary>
    /// Twenty seconds after Talk runs past the 10 s countdown into the evil stage. There the grab
    /// finds nothing in reach.
    /// </summary>
    [Fact]
    public void Sinister_stage_swaps_the_flower_speaks_evil_lines_and_laughs()
    {
        string output = HostRun.Run(Talk + "wait 20;grab;wait 5");
        Assert.Contains("original BGM silenced; evil flower + trembling speech + user evil voice start together", output);
        Assert.Contains("FLOWEY evil monologue auto line 21/21", output);
        Assert.Contains("FLOWEY: playing supplied evil laugh for 0.10s", output);
        Assert.Contains("nothing in reach", output);
    }

    /// <summary>
    /// The bloom is spawned at the flower's spot (0, 0, 2) but is listed at the origin by status,
    /// and the anchored Line check shows the flower is gone from the nearby items.
    /// </summary>
    [Fact]
    public void Omega_bloom_rises_where_the_flower_stood_and_chases()
    {
        string output = HostRun.Run(ToBloom + "status");
        Assert.Contains("[game] spawned enemy Cadaver Bloom at (0.00, 0.00, 2.00)", output);
        Assert.Contains("FLOWEY -> OMEGA: flower sinks underground for 2.85s then Omega rises for 4s", output);
        Assert.Contains("FLOWEY -> OMEGA growth complete; nearby-player chase activated", output);
        Assert.Contains("enemies: Cadaver Bloom state 1 at (0.00, 0.00, 0.00)", output);
        Assert.DoesNotContain("FLOWEY (value", Line(output, "nearby items:"));
    }

    /// <summary>
    /// The 0.4 s spacing is longer than the 0.30 s stagger each hit reports, so all ten land. The
    /// final 6 s wait passes the 5 s corpse delay.
    /// </summary>
    [Fact]
    public void Omega_takes_ten_shovel_hits_after_emerging_and_leaves_a_silent_corpse()
    {
        string hits = string.Concat(Enumerable.Repeat("hit;wait 0.4;", 10));
        string output = HostRun.Run(Near + "spawn-item Shovel 0 0 0.5;grab;" + ToBloom.Substring(Near.Length) + hits + "wait 6");
        Assert.Contains("FLOWEY Omega shovel hit (1 damage): 1/10 (0.30s stagger)", output);
        Assert.Contains("FLOWEY Omega shovel hit (1 damage): 10/10 (fatal)", output);
        Assert.Contains("FLOWEY Omega: silent limp corpse after 5 seconds", output);
    }

    /// <summary>
    /// As a guest, the bloom is spawned locally and the host's variant message for network id 3
    /// attaches the Omega look. The scan, rig and corpse lines must come from relayed data alone,
    /// with server=False.
    /// </summary>
    [Fact]
    public void Guest_attaches_the_omega_variant_and_plays_relayed_sounds()
    {
        string output = HostRun.Run("wait 0.2;spawn-enemy Cadaver_Bloom 0 0 4;recv 0 hihi.flowey.omega.variant.v2 u64:3 u64:99 u8:0 f32:2;wait 1.5;scan;"
            + "recv 0 hihi.flowey.omega.sfx.v1 u64:3 u8:3;wait 6", extraArgs: "--client");
        Assert.Contains("FLOWEY OMEGA variant attached (network id=3, server=False)", output);
        Assert.Contains("FLOWEY Omega LIVE 47-bone rig ready: 1 skinned renderers, 7 playable animations", output);
        Assert.Contains("[scan] Omega Flowey", output);
        Assert.Contains("FLOWEY Omega: silent limp corpse after 5 seconds", output);
    }

    /// <summary>
    /// Three frames after the variant message, the corpse cosmetic is already at the bloom's spawn
    /// point, just below ground at y -0.01.
    /// </summary>
    [Fact]
    public void Guest_joining_after_the_omega_died_sees_the_limp_corpse_at_its_resting_place()
    {
        string output = HostRun.Run("wait 0.2;spawn-enemy Cadaver_Bloom 0 0 8;recv 0 hihi.flowey.omega.variant.v2 u64:3 u64:2 u8:1 f32:30;frames 3;"
            + "tree FLOWEY_OmegaNightmare_Cosmetic", extraArgs: "--client");
        Assert.Contains("FLOWEY Omega: silent limp corpse after 5 seconds", output);
        Assert.Contains("[tree] FLOWEY_OmegaNightmare_Cosmetic at (0.00, -0.01, 8.00)", output);
    }

    /// <summary>
    /// The audit counts both flowers before the despawn. The anchored pattern then allows only one
    /// item, the flower spawned at z 2, now at height 30.
    /// </summary>
    [Fact]
    public void Round_end_audits_the_flowers_before_the_ones_outside_the_ship_are_despawned()
    {
        string output = HostRun.Run("spawn-item FLOWEY 0 0 2;spawn-item FLOWEY 0 0 10;wait 1;leave;status");
        Assert.Contains("FLOWEY vanilla pre-round-despawn: networked=2 unspawned=0", output);
        Assert.Matches(@"^nearby items: FLOWEY \(value \d+\) at \(0\.00, 30\.00, 2\.00\)$", Line(output, "nearby items:"));
    }

    /// <summary>
    /// The old flower is counted as an orphan and destroyed. The anchored pattern leaves exactly
    /// the new session's flower at (0, 0, 2).
    /// </summary>
    [Fact]
    public void New_session_cleans_up_the_old_sessions_flower_and_keeps_the_new_one()
    {
        string output = HostRun.Run("spawn-item FLOWEY 0 0 10;wait 1;new-session;spawn-item FLOWEY 0 0 2;wait 11;status");
        Assert.Contains("FLOWEY session cleanup: destroyed 1 unspawned orphan clone(s); kept 1 valid networked FLOWEY object(s).", output);
        Assert.Matches(@"^nearby items: FLOWEY \(value \d+\) at \(0\.00, 0\.00, 2\.00\)$", Line(output, "nearby items:"));
    }

    /// <summary>
    /// seed 1 fixes the roll. Assert.Single requires exactly one pickup line across both grabs, so
    /// the second grab rolls nothing.
    /// </summary>
    [Fact]
    public void First_pickup_rolls_once_with_its_tip()
    {
        string output = HostRun.Run("spawn-item FLOWEY 0 0 1;seed 1;grab;wait 2;drop;grab;status");
        Assert.Single(output.Split('\n'), l => l.Contains("FLOWEY pickup: "));
        Assert.Contains("[tip] FLOWEY / POISONED! -4 HP now, -20 HP over 9 seconds.", output);
        Assert.Contains("health 92 alive", output);
    }

    /// <summary>
    /// The host rejects the guest request with x = 500. From a guest, F7 sends 12 bytes, which is
    /// three f32 values of 4 bytes each.
    /// </summary>
    [Fact]
    public void F7_spawns_at_the_aimed_point_and_the_host_checks_a_guest_request()
    {
        string output = HostRun.Run("clients 1;move 0 0 -10;look 0 30;key F7;recv 1 hihi.flowey.testspawn.v1 f32:500 f32:0 f32:0");
        Assert.Contains("FLOWEY F7 spawned test scrap at (0.00, 0.07, -7.23)", output);
        Assert.Contains("[net] -> 1 hihi.flowey.testvalue.v1 12 bytes", output);
        Assert.Contains("[tip] FLOWEY TEST / F7: Flowey spawned at the aimed position.", output);
        Assert.Contains("FLOWEY F7: rejected out-of-range/unknown client 1", output);
        Assert.Contains("[net] -> 0 hihi.flowey.testspawn.v1 12 bytes", HostRun.Run("key F7", extraArgs: "--client"));
    }

    /// <summary>
    /// The 25-byte state is the fields the guest test sends: u64 8 + u32 4 + two i32 8 + u8 1 + f32
    /// 4. The 8-byte click is a single u64 flower id.
    /// </summary>
    [Fact]
    public void Host_runs_the_dialogue_for_guests_and_a_guest_mirrors_it()
    {
        string host = HostRun.Run("clients 1;" + Near + "move 0 0 -10;wait 0.5;recv 1 belbeza.flowey09.dialogue.click u64:3");
        Assert.Contains("[net] -> 1 hihi.flowey.dialog.state.v1 25 bytes", host);
        Assert.Contains("FLOWEY 09 host accepted guest dialogue click: flower=3 client=1", host);
        string guest = HostRun.Run("wait 0.2;" + Near + "recv 0 hihi.flowey.dialog.state.v1 u64:3 u32:1 i32:1 i32:4 u8:1 f32:0;click;"
            + "recv 0 belbeza.flowey09.music.state u64:3 b:0;tree BelbeZa_FLOWEY_Item", extraArgs: "--client");
        Assert.Contains("FLOWEY dialogue: client received host transcript for flower 3", guest);
        Assert.Contains("[net] -> 0 belbeza.flowey09.dialogue.click 8 bytes", guest);
        Assert.Contains("[tree]   FLOWEY_SpeechBubble at", guest);
        Assert.Contains("AudioSource(playing,muted,volume 0.00", guest);
    }

    /// <summary>
    /// Both runs use one game folder, so the second run starts from the first run's save. Its click
    /// must not log an LMB toggle, because the talk had ended and the music stays muted.
    /// </summary>
    [Fact]
    public void Save_keeps_a_picked_up_flowers_ended_talk_and_music_off()
    {
        string game = HostRun.NewGameFolder();
        string first = HostRun.Run("spawn-item FLOWEY 0 0 1;seed 2;grab;use;drop;save", game);
        Assert.Contains("[game] saved 1 items", first);
        Assert.Contains("FLOWEY battery placeholder repaired", first);
        Assert.Contains("cleared inherited HideAndDontSave on runtime clone", first);
        string second = HostRun.Run("wait 0.5;click", game);
        Assert.Contains("[game] loaded FLOWEY (value", second);
        Assert.Contains("data 3)", second);
        Assert.Contains("[sound] FLOWEY_Your_Best_Friend on BelbeZa_FLOWEY_Item(Clone) (muted)", second);
        Assert.DoesNotContain("FLOWEY LMB", second);
    }

    /// <summary>
    /// The soil is in the tree before the grab and gone after it.
    /// </summary>
    [Fact]
    public void Soil_goes_with_a_pickup()
    {
        string output = HostRun.Run("spawn-item FLOWEY 0 0 1;tree FLOWEY_Stationary_Grass_Soil;grab;tree FLOWEY_Stationary_Grass_Soil");
        Assert.Contains("[tree] FLOWEY_Stationary_Grass_Soil at", output);
        Assert.Contains("[tree] no object named FLOWEY_Stationary_Grass_Soil", output);
    }

    /// <summary>
    /// Unlike the earlier reset test, walking 20 m away after the countdown has begun keeps the
    /// lowered pitch.
    /// </summary>
    [Fact]
    public void Eerie_look_stays_once_the_countdown_has_begun()
    {
        string output = HostRun.Run(Talk + "wait 6;move 0 0 -20;wait 1;tree BelbeZa_FLOWEY_Item");
        Assert.DoesNotContain("pitch 1.00", Music(Line(output, "[tree] BelbeZa_FLOWEY_Item")));
    }
}
