/*
 * Unit checks that load the FLOWEY plugin's types straight into the test process, with no host
 * run. Players and flowers are bare GameObjects built on the spot. Seeded Unity randomness drives
 * the pickup roll. Dialogue-advance rules are checked against the reach and held state. The
 * shipped asset files are loaded, and corrupted copies of them must make the readers throw.
 */
using System;
using System.IO;
using BelbeZa.Flowey;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

// BelbeZaFlowey: the rules its jobs rest on.
public class FloweyRuleTests
{
    /// <summary>
    /// Shipped asset folder under the solution root, the source of every good file and every
    /// corrupted copy below.
    /// </summary>
    static readonly string Assets = Path.Combine(HostRun.Root, "BelbeZaFlowey", "Assets");

    /// <summary>
    /// Gives the plugin's static logger a value before any test runs, since the code under test
    /// logs through it.
    /// </summary>
    static FloweyRuleTests() => FloweyPlugin.Log = new ManualLogSource("FLOWEY");

    /// <summary>
    /// Bare player with only a position set, for distance checks and as the target of pickup
    /// effects.
    /// </summary>
    static PlayerControllerB Player(Vector3 at)
    {
        var player = new GameObject("Player").AddComponent<PlayerControllerB>();
        player.transform.position = at;
        return player;
    }

    [Fact]
    public void Pickup_roll_gives_poison_below_35_exhaustion_below_60_and_nothing_above()
    {
        var flower = new GameObject("FLOWEY").AddComponent<FloweyItem>();
        foreach (int band in new[] { 34, 35, 59, 60 })
        {
            int seed = 0;
            // Finds the first seed whose first Range(0, 100) draw equals the band, then reseeds
            // with it. This only works if RollPickupEffect's first draw is that same Range(0, 100)
            // call. The roll is then pinned to 34, 35, 59 or 60, the values on each side of the
            // two thresholds.
            for (; ; seed++) { UnityEngine.Random.InitState(seed); if (UnityEngine.Random.Range(0, 100) == band) break; }
            var player = Player(Vector3.zero);
            UnityEngine.Random.InitState(seed);
            FloweyPickupHazards.GetOrAdd(player).RollPickupEffect(flower);
            // Health starts at 100, so 34 shows poison as 96 and exhaustion stays off. 35 and 59
            // exhaust at full health, and 60 changes nothing.
            Assert.Equal(band < 35 ? 96 : 100, player.health);
            Assert.Equal(band >= 35 && band < 60, player.isExhausted);
        }
    }

    [Fact]
    public void Clicks_advance_a_loose_flower_within_reach_to_line_16_then_end_the_talk()
    {
        var flower = new GameObject("FLOWEY").AddComponent<FloweyItem>();
        // Reach ends between 4.4 and 4.6 m: the player at z 4.6 is refused, and the one at 4.4 is
        // accepted once the flower is not held.
        Assert.False(flower.ServerAdvanceDialogue(Player(new Vector3(0, 0, 4.6f))));
        var player = Player(new Vector3(0, 0, 4.4f));
        flower.isHeld = true;
        Assert.False(flower.ServerAdvanceDialogue(player));
        flower.isHeld = false;
        Assert.True(flower.ServerAdvanceDialogue(player));
        for (int line = 1; line <= 16; line++) Assert.True(flower.ServerAdvanceDialogue(player));
        Assert.False(flower._conversationEnded);
        Assert.True(flower.ServerAdvanceDialogue(player));
        Assert.True(flower._conversationEnded);
        Assert.False(flower.ServerAdvanceDialogue(player));
    }

    /// <summary>
    /// Copies a shipped file to a temp path after changing its bytes in place, so the reader sees a
    /// broken file.
    /// </summary>
    static string Broken(string file, Action<byte[]> spoil)
    {
        byte[] bytes = File.ReadAllBytes(Path.Combine(Assets, file));
        spoil(bytes);
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void Model_readers_take_the_shipped_files_and_refuse_a_malformed_one()
    {
        Assert.NotNull(FloweyAssets.LoadModel(Path.Combine(Assets, "FLOWEY.fm1"), Assets).transform.Find("FLOWEY_Flower"));
        Assert.Throws<InvalidDataException>(() => FloweyAssets.LoadModel(Broken("FLOWEY.fm1", b => b[0] = (byte)'X'), Assets));
        Assert.Throws<InvalidDataException>(() => FloweyAssets.LoadModel(Broken("FLOWEY.fm1", b => b[4] = 30), Assets));
        Assert.NotNull(FloweyOmegaRigRuntime.Create(Path.Combine(Assets, "FLOWEY_OmegaAnimated.flw2"), Assets, null));
        Assert.Throws<InvalidDataException>(() => FloweyOmegaRigRuntime.Create(Broken("FLOWEY_OmegaAnimated.flw2", b => b[3] = (byte)'1'), Assets, null));
        Assert.Throws<InvalidDataException>(() => FloweyOmegaRigRuntime.Create(Broken("FLOWEY_OmegaAnimated.flw2", b => b[4] = 0), Assets, null));
    }

    [Fact]
    public void Wav_reader_takes_pcm16_and_refuses_other_files()
    {
        Assert.True(FloweyAssets.LoadPcmWav(Path.Combine(Assets, "YourBestFriend.wav")).length > 0f);
        // In a canonical PCM header, offset 34 is bits per sample, so 8 declares 8-bit audio and
        // must be refused. Offset 8 holds the WAVE tag, which the second case breaks.
        Assert.Throws<InvalidDataException>(() => FloweyAssets.LoadPcmWav(Broken("YourBestFriend.wav", b => b[34] = 8)));
        Assert.Throws<InvalidDataException>(() => FloweyAssets.LoadPcmWav(Broken("YourBestFriend.wav", b => b[8] = (byte)'X')));
    }
}
