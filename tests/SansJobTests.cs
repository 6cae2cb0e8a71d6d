/*
 * End-to-end checks of the Sans figurine mod: registration, scanning, the held pose, use rolls,
 * the fatal cinematic with its host-side lock, revive, re-registration and language. Most scripts
 * start with HoldFigure, and seed 12 picks the fatal band when landed. Remote clients are
 * simulated with clients, as, and recv on messages named with the Msg prefix.
 */
using System.IO;
using System.Linq;
using Xunit;

// SansFigurineMod: each job through the host, as a user would see it.
public class SansJobTests
{
    const string Msg = "cyvatix.sans.figurine.scrap.";
    // Seed 12 makes the next Random.value 0.9953: the 1 % band when landed.
    const string HoldFigure = "land;spawn-item SansFigurineItem;grab;";

    [Fact]
    public void Scrap_registers_spawns_and_scans_with_its_warning_node()
    {
        // Without a language config the item name and scan texts come out in Korean, and the
        // figurine registers with scrap weight 10.
        string output = HostRun.Run("land;status;spawn-item SansFigurineItem;scan");
        Assert.Contains("SansFigurine scrap weight = 10 (1 item)", output);
        Assert.Contains("nearby items: 샌즈 피규어 (value", output);
        Assert.Contains("[scan] 누르지 마시오.", output);
        Assert.Contains("[scan] 샌즈 피규어 | Value: $", output);
    }

    [Fact]
    public void Held_figure_is_posed_toward_the_holder_and_reset_on_drop()
    {
        string output = HostRun.Run("spawn-item SansFigurineItem;grab;look 90 0;frames 1;tree SansFigureModel;drop;tree SansFigureModel");
        Assert.Contains("Sans held visual aligned upright toward holder.", output);
        string[] model = output.Split('\n').Where(l => l.StartsWith("[tree] SansFigureModel")).ToArray();
        // Held, it stands upright facing the holder's way (yaw 90) while the item itself turns to 270; dropped, it sits as the item does.
        Assert.Contains("at (0.52, 1.48, -0.30) rot (0.00, 90.00, 0.00)", model[0]);
        // After the drop it lies near the floor and takes the item's own yaw of 270.
        Assert.Contains("at (0.50, 0.17, 0.00) rot (0.00, 270.00, 0.00)", model[1]);
    }

    [Fact]
    public void Use_rolls_on_the_host_and_a_pocketed_figure_is_refused()
    {
        string output = HostRun.Run(HoldFigure + "use;wait 1;pocket;use;click");
        // The first use logs one click. After pocketing, neither use nor click logs another.
        Assert.Single(output.Split('\n'), l => l.Contains("Sans click pressed"));
        Assert.Contains("Sans outcome rolled=", output);
    }

    [Fact]
    public void Outcomes_play_for_every_player_with_distance_gain()
    {
        // Client 1 stands 20 m away. Re-seeding with 1 before its own use gives the second roll
        // the same start.
        string output = HostRun.Run("clients 1;as 1 move 20 0 0;" + HoldFigure + "seed 1;use;wait 1;as 1 spawn-item SansFigurineItem;as 1 grab;seed 1;recv 1 " + Msg + "use.v1 u64:0");
        Assert.Contains("[sound] sans1 on SansFigurineVoice_0", output);
        Assert.Contains("gain=1.00, user=0, localHolder=True", output);
        // The holder hears it at full gain and the other player, at the distance set above, at
        // 0.50.
        Assert.Contains("gain=0.50, user=1, localHolder=False", output);
    }

    [Fact]
    public void Fatal_outcome_runs_the_cinematic_and_kills_the_victim()
    {
        string output = HostRun.Run(HoldFigure + "seed 12;use;wait 30;status");
        Assert.Contains("chosen=3", output);
        Assert.Contains("[video] playing sans_special_sequence", output);
        Assert.Contains("[screen] overlay Sans BLACK cinematic overlay", output);
        Assert.Contains("[sound] sans_blast", output);
        Assert.Contains("Sans Gaster laser hit 15/15 (6 HP)", output);
        Assert.Contains("[game] Player #0 died (Stabbing", output);
        // The lock clears when the host's own cinematic ends, not on a message.
        Assert.Contains("Sans fatal lock released for client=0 (local cinematic finished).", output);
    }

    [Fact]
    public void Guest_sees_the_relayed_blast()
    {
        string output = HostRun.Run("land;wait 0.1;recv 0 " + Msg + "blast_start.v1 u64:0;wait 5", extraArgs: "--client");
        Assert.Contains("Sans spawned five Gaster Blasters", output);
        Assert.Contains("[sound] sans_blast", output);
    }

    [Fact]
    public void Host_locks_a_fatal_user_until_the_cinematic_ends()
    {
        string use = "recv 1 " + Msg + "use.v1 u64:0;";
        string output = HostRun.Run("clients 1;land;as 1 spawn-item SansFigurineItem;as 1 grab;seed 12;" + use + use
            + "recv 1 " + Msg + "fatal_end.v1;wait 0.2;" + use);
        // The 17-byte result goes back to client 1 for the fatal roll.
        Assert.Contains("[net] -> 1 " + Msg + "result.v1 17 bytes", output);
        Assert.Contains("Sans use ignored: fatal sequence still running for client=1", output);
        Assert.Contains("Sans fatal lock released for client=1 (client cinematic finished).", output);
        // Only the first and third uses are rolled. The ignored second one never reaches the roll
        // log.
        Assert.Equal(2, output.Split('\n').Count(l => l.Contains("client=1, shipDown=True")));
    }

    [Fact]
    public void Revive_after_the_fatal_death_restores_the_player()
    {
        // The wait of 50 s lets the whole fatal sequence finish before revive.
        string output = HostRun.Run(HoldFigure + "seed 12;use;wait 50;revive;wait 4");
        Assert.Contains("Sans revive monitor: local player is still marked", output);
        Assert.Contains("Sans revive monitor: native alive state confirmed", output);
        // Revived while the scene still holds the view on the body: the room's audio is unmuted again.
        output = HostRun.Run(HoldFigure + "seed 12;use;wait 20.5;revive;wait 1;tree SansFigurineScrap(Clone)");
        // The figurine's audio source must be back at volume 1.00 after that revive.
        Assert.Contains("SansFigurineScrap, SansFigurineHeldVisual, BoxCollider(on), AudioSource(stopped,volume 1.00", output);
    }

    [Fact]
    public void Handlers_are_registered_again_for_a_new_session()
    {
        string output = HostRun.Run("wait 0.1;new-session");
        // One registration comes at startup and one at the new session.
        Assert.Equal(2, output.Split('\n').Count(l => l.Contains("Sans Figurine network handlers (re)registered")));
    }

    [Fact]
    public void English_setting_switches_names_scan_and_video()
    {
        string game = HostRun.NewGameFolder();
        // Both the mod's own setting and the umbrella setting are set to English.
        HostRun.WriteConfig(game, "cyvatix.sans.figurine.scrap", "[General]\nLanguage = English\n");
        HostRun.WriteConfig(game, "UnderCompany", "[1. Language]\nLanguage = English\n");
        string output = HostRun.Run(HoldFigure + "drop;scan;grab;seed 12;use", game);
        Assert.Contains("[scan] DO NOT PRESS.", output);
        Assert.Contains("[scan] Sans Figurine | Value: $", output);
        // The English cinematic uses a separate video file with the _en suffix.
        Assert.Contains("[video] playing sans_special_sequence_en.mp4", output);
    }
}
