/*
 * End-to-end checks of the FLOWEY stability layer, run by scripting the built host and reading its
 * console. Host-side tests inject guest packets with recv. Guest-side tests start the host with
 * --client and assert on the "[net] ->" lines it sends to client 0. Payload sizes follow from the
 * recv field types: u64 is 8 bytes, b and u8 are 1 byte, and f32 is 4 bytes.
 */
using System.Linq;
using Xunit;

// FloweyStability73: each job through the host, as a user would see it; guest halves run
// with --client and recv.
public class FloweyStabilityJobTests
{
    [Fact]
    public void Loads_beside_flowey_and_rebinds_once_per_lobby()
    {
        // new-session between two waits makes the plugin see two lobbies in one process.
        string output = HostRun.Run("wait 0.2;new-session;wait 0.2");
        Assert.Contains("FLOWEY73 loaded: lobby-scoped registrations", output);
        // Exactly two registrations, one per lobby, so the handlers are not rebound again inside a
        // lobby.
        Assert.Equal(2, output.Split('\n').Count(l => l.Contains("FLOWEY73 lobby epoch: registering handlers ONCE for new lobby.")));
        Assert.DoesNotContain("FLOWEY73 load aborted", output);
    }

    [Fact]
    public void Guest_left_click_on_a_held_flower_toggles_music_but_a_pocketed_one_does_not()
    {
        // The first click comes while the flower is in hand and the second after pocketing it.
        // Only one toggle (OFF) is expected, and it is never turned back on.
        string output = HostRun.Run("wait 0.2;spawn-item FLOWEY 0 0 4;seed 2;grab;click;wait 0.2;pocket;click", extraArgs: "--client");
        Assert.Single(output.Split('\n'), l => l.Contains("FLOWEY78 guest music LMB recognized."));
        Assert.Single(output.Split('\n'), l => l.Contains("FLOWEY BGM OFF (LMB)"));
        // 9 bytes is a u64 (8) plus a bool (1), the same shape the host test feeds with recv.
        Assert.Contains("[net] -> 0 calsalia.flowey.music73 9 bytes", output);
        Assert.DoesNotContain("FLOWEY BGM ON", output);
    }

    [Fact]
    public void Host_applies_a_guests_music_toggle_and_rebroadcasts_it()
    {
        // Client 1 sends the music-off packet, and the host both applies it and sends it on to
        // client 1.
        string output = HostRun.Run("clients 1;spawn-item FLOWEY 0 0 5;recv 1 calsalia.flowey.music73 u64:3 b:0;tree BelbeZa_FLOWEY_Item");
        Assert.Contains("FLOWEY78 music accepted: client=1 enabled=False", output);
        Assert.Contains("[net] -> 1 calsalia.flowey.music73 9 bytes", output);
        // The flower's AudioSource keeps playing but is muted at volume 0, so turning music off
        // silences it without stopping playback.
        Assert.Contains("AudioSource(playing,muted,volume 0.00", output);
    }

    [Fact]
    public void Loose_flowers_keep_their_place_in_the_moving_ship()
    {
        string host = HostRun.Run("clients 1;spawn-item FLOWEY 0 0 2;move 0 0 -10;wait 1;leave;tree BelbeZa_FLOWEY_Item");
        // 23 bytes is u64 (8) + bool (1) + three f32 (12) + u8 (1) + bool (1), the layout the
        // guest half below feeds in.
        Assert.Contains("[net] -> 1 calsalia.flowey.position73 23 bytes", host);
        // After leave, the loose flower reports y 30 with its x and z unchanged from the spawn, so
        // it went up with the ship.
        Assert.Contains("[tree] BelbeZa_FLOWEY_Item(Clone) layer 6 at (0.00, 30.00, 2.00)", host);
        // The guest applies the received floats 1, 0 and 6 as its position, replacing the spawn
        // point (0, 0, 5).
        string guest = HostRun.Run("wait 0.2;spawn-item FLOWEY 0 0 5;recv 0 calsalia.flowey.position73 u64:3 b:1 f32:1 f32:0 f32:6 u8:0 b:1;wait 0.2;tree BelbeZa_FLOWEY_Item", extraArgs: "--client");
        Assert.Contains("[tree] BelbeZa_FLOWEY_Item(Clone) layer 6 at (1.00, 0.00, 6.00)", guest);
    }

    [Fact]
    public void Omega_is_held_at_its_birth_point_then_kicked_toward_the_nearest_player()
    {
        // Sixteen clicks run the dialogue to its end and bring out Omega. The two status calls
        // then show it frozen at its birth point and later chasing from another spot.
        string output = HostRun.Run("spawn-item FLOWEY 0 0 2;wait 0.5;" + string.Concat(Enumerable.Repeat("click;", 16)) + "wait 4;wait 11;wait 8;status;wait 7;status");
        // Mid-rise it stands frozen where it was born; it is released once, not again at each 0.6 s metamorphosis call.
        Assert.Contains("enemies: Cadaver Bloom state 0 at (0.00, 0.00, 2.00)", output);
        // Assert.Single makes the release happen once, as the comment above requires.
        Assert.Single(output.Split('\n'), l => l.Contains("FLOWEY76: Omega chase resumed immediately after 4s rise; state=1, target=0, onNavMesh=True"));
        Assert.Contains("enemies: Cadaver Bloom state 1 at (0.00, 0.00, 0.00)", output);
    }

    [Fact]
    public void Guest_follows_the_hosts_emergence_clock_and_sinks_the_source_flower()
    {
        // Feeds the omega variant and then the clock packet, so the guest places the emergence
        // from the host's clock rather than its own.
        string output = HostRun.Run("wait 0.2;spawn-item FLOWEY 0 0 6.5;spawn-enemy Cadaver_Bloom 0 0 9;recv 0 hihi.flowey.omega.variant.v2 u64:4 u64:18446744073709551615 u8:0 f32:0;"
            + "recv 0 calsalia.flowey.omega.clock77 u64:4 u64:3 f64:-1 f32:1 f32:0 f32:8;wait 0.1;tree FLOWEY_Flower;status", extraArgs: "--client");
        Assert.Contains("[sound] FLOWEY_Your_Best_Friend on BelbeZa_FLOWEY_Item(Clone) volume 0.77", output);
        // The source flower model has sunk below the item's spawn height (about -0.83 in y).
        Assert.Contains("[tree] FLOWEY_Flower at (-0.03, -0.83, 6.48)", output);
        Assert.Contains("enemies: Cadaver Bloom state 0 at (1.00, 0.00, 8.00)", output);
    }

    [Fact]
    public void Guest_presence_and_clicks_run_the_hosts_dialogue()
    {
        // A guest standing 6.5 m from the spawned flower sends a proximity notice within 0.4 s,
        // and the click then goes to the host instead of being handled locally.
        string guest = HostRun.Run("wait 0.2;spawn-item FLOWEY 0 0 6.5;wait 0.4;click", extraArgs: "--client");
        Assert.Contains("[net] -> 0 calsalia.flowey.guest.proximity78 8 bytes", guest);
        Assert.Contains("[net] -> 0 calsalia.flowey.guest.click78 8 bytes", guest);
        // Host half: client 1's proximity packet starts the talk, and its click advances it.
        string host = HostRun.Run("clients 1;spawn-item FLOWEY 0 0 8;recv 1 calsalia.flowey.guest.proximity78 u64:3;wait 0.2;recv 1 calsalia.flowey.guest.click78 u64:3");
        Assert.Contains("FLOWEY78 guest proximity started host dialogue; client=1", host);
        Assert.Contains("FLOWEY78 guest dialogue click: client=1 advanced=True", host);
    }

    [Fact]
    public void Dialogue_voice_is_3d_a_guest_pickup_keeps_the_flower_unparented_and_poison_ticks_show()
    {
        // Seed 1 fixes the pickup roll, and this run expects that roll to be poison.
        string output = HostRun.Run("wait 0.2;seed 1;spawn-item FLOWEY 0 0 3.5;tree BelbeZa_FLOWEY_Item;grab;wait 2;tree LocalItemHolder", extraArgs: "--client");
        Assert.Contains("AudioSource(stopped,volume 0.95,pitch 1.00,3D 0.7-8.0 m)", output);
        Assert.Contains("[tree] LocalItemHolder at (0.30, 1.30, 3.50) []", output);
        // Exactly two tip lines in 2 s, so the poison ticks show about once a second.
        Assert.Equal(2, output.Split('\n').Count(l => l == "[tip] FLOWEY / POISON: -4 HP (active)"));
    }
}
