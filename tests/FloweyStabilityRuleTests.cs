/*
 * Host-script checks of FLOWEY's acceptance rules for guest music requests and Omega hits, read
 * from counted log lines.
 */
using System.Linq;
using Xunit;

// FloweyStability73: the branches that decide whether a request or a hit is accepted.
public class FloweyStabilityRuleTests
{
    /// <summary>
    /// Number of output lines that contain the text.
    /// </summary>
    static int Count(string output, string text) => output.Split('\n').Count(l => l.Contains(text));

    [Fact]
    public void Music_toggle_is_taken_from_the_holder_or_a_living_player_within_4_5_m_only()
    {
        // With the flower at z 5, a player at 9.4 stands 4.4 m away and is accepted, while 9.6
        // (4.6 m) is refused. A dead player at 1 m is also refused. After revive and grab, the
        // holder is accepted even from 15 m.
        string output = HostRun.Run("clients 1;spawn-item FLOWEY 0 0 5;as 1 move 0 0 9.4;recv 1 calsalia.flowey.music73 u64:3 b:0;"
            + "as 1 move 0 0 9.6;recv 1 calsalia.flowey.music73 u64:3 b:1;as 1 move 0 0 6;as 1 die;recv 1 calsalia.flowey.music73 u64:3 b:1;"
            + "as 1 revive;as 1 grab;as 1 move 0 0 20;recv 1 calsalia.flowey.music73 u64:3 b:1");
        Assert.Contains("FLOWEY78 music accepted: client=1 enabled=False", output);
        // Two refusals: the out-of-range request and the dead player's.
        Assert.Equal(2, Count(output, "FLOWEY78 music rejected: not authorized client=1"));
        Assert.Contains("FLOWEY78 music accepted: client=1 enabled=True", output);
    }

    [Fact]
    public void Omega_shrugs_off_hits_until_7_6_seconds_into_its_metamorphosis()
    {
        // The hits fall 0.5 s and then a further 0.3 s apart. Taking the message's f32 7 as the
        // start, they land near 7.0, 7.5 and 7.8 s, and only the last passes 7.6.
        string output = HostRun.Run("wait 0.2;spawn-enemy Cadaver_Bloom 0 0 1;spawn-item Shovel 0 0 0.5;grab;recv 0 hihi.flowey.omega.variant.v2 u64:2 u64:99 u8:0 f32:7;hit;wait 0.5;hit;wait 0.3;hit");
        Assert.Equal(3, Count(output, "[game] shovel hit Cadaver Bloom"));
        Assert.Single(output.Split('\n'), l => l.Contains("FLOWEY Omega shovel hit (1 damage): 1/10"));
        // The one damage line comes after the echo of the final hit command, so the first two hits
        // were ignored.
        Assert.True(output.IndexOf("1/10") > output.LastIndexOf("> hit"));
    }

}
