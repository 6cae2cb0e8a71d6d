/*
 * Timing and resource rules behind the Napstablook jobs: mood thresholds of 40 and 70, the release
 * of the loaded model's Unity objects, and the WAV reader refusing anything that is not 16-bit
 * PCM. Game writes the same debug-key config as the job tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NapstablookMonster;
using Xunit;

// NapstablookMonster: the rules its jobs rest on.
public class NapstablookRuleTests
{
    static string Game()
    {
        string game = HostRun.NewGameFolder();
        HostRun.WriteConfig(game, "raldabex.NapstablookMonster", "[Testing]\nDebugMoodKeys = true\n");
        return game;
    }

    [Fact]
    public void Mood_40_falls_lies_and_vanishes_back_to_wander()
    {
        // Falling 2.8 s, lying 11.7 s, vanishing 1.5 s: wandering again after about 16 s. The player
        // walks off, so mood only rises by its baseline and stays under 70.
        string output = HostRun.Run("land;key F8;move 0 0 -30;wait 3;key F6;key F6;wait 15;status;wait 2", Game());
        // Both indexes come from the echoed output, so slicing between them gives the log of the
        // whole fall-and-lie window.
        int fall = output.IndexOf("[sound] lie_down"), status = output.IndexOf("> status");
        Assert.True(fall > 0 && status > fall);
        // No wander sound may play between the fall and the status taken about 18 s later.
        Assert.DoesNotContain("[sound] wander", output.Substring(fall, status - fall));
        Assert.Contains("[sound] wander", output.Substring(status));
        Assert.DoesNotContain("[sound] crying", output);
    }

    [Fact]
    public void Mood_70_cries_after_the_fall()
    {
        // Three F6 presses add 75, which reaches the crying threshold of 70.
        string output = HostRun.Run("land;key F8;wait 3;key F6;key F6;key F6;wait 2.7;status;wait 0.2", Game());
        int status = output.IndexOf("> status");
        // Splitting at the status echo puts 2.7 s before it and 0.2 s after it, so crying has to
        // start between 2.7 and 2.9 s, right after the 2.8 s fall.
        Assert.DoesNotContain("[sound] crying", output.Substring(0, status));
        Assert.Contains("[sound] crying", output.Substring(status));
    }

    [Fact]
    public void Disposing_the_ghost_model_destroys_its_meshes_materials_and_texture()
    {
        var scene = GlbScene.Open(Path.Combine(HostRun.Root, "NapstablookMonster", "assets", "Napstablook_Animated.glb"));
        // The cloth and the glint each have a mesh and a material; the cloth's material has the texture.
        var materials = scene.Renderers.SelectMany(r => r.sharedMaterials).ToList();
        // The texture is read from the first material, on the premise that it belongs to the
        // cloth.
        var made = new List<UnityEngine.Object>(materials) { materials[0].GetTexture("_BaseColorMap") };
        // A skinned renderer holds its mesh itself, and a plain renderer takes it from its
        // MeshFilter.
        made.AddRange(scene.Renderers.Select(r => r is UnityEngine.SkinnedMeshRenderer skin ? skin.sharedMesh : r.GetComponent<UnityEngine.MeshFilter>().sharedMesh));
        // Two meshes, two materials and one texture make 5, all live before Dispose.
        Assert.Equal(5, made.Count(o => o != null));
        scene.Dispose();
        // Unity's == null is true for destroyed objects, so every one of the 5 must have been
        // destroyed.
        Assert.All(made, o => Assert.True(o == null));
    }

    [Fact]
    public void Wav_reader_refuses_what_is_not_pcm16()
    {
        string good = Path.Combine(HostRun.Root, "NapstablookMonster", "assets", "sounds", "happy.wav");
        Assert.True(NapstaWavLoader.Load(good).samples > 0);
        byte[] bytes = File.ReadAllBytes(good);
        // In the canonical WAV header, byte 34 is the low byte of bits per sample. Writing 8 there
        // turns the file into 8-bit.
        bytes[34] = 8;
        string bad = Path.GetTempFileName();
        File.WriteAllBytes(bad, bytes);
        Assert.ThrowsAny<Exception>(() => NapstaWavLoader.Load(bad));
        // Ten zero bytes are too short to hold a WAV header at all.
        File.WriteAllBytes(bad, new byte[10]);
        Assert.ThrowsAny<Exception>(() => NapstaWavLoader.Load(bad));
    }
}
