/*
 * Checks of the Sans figurine's outcome bands and of its WAV and mesh loaders against hand-built
 * or damaged files. Wav writes a minimal one-sample WAV whose bit depth can be chosen, and Temp
 * saves bytes to a temporary file for the loaders. Each damaged case changes one part of an
 * otherwise valid input.
 */
using System;
using System.IO;
using SansFigurineMod;
using Xunit;

// SansFigurineMod: the rules its jobs rest on.
public class SansRuleTests
{
    [Fact]
    public void Roll_bands_give_the_special_outcome_only_when_landed()
    {
        // Each seed is set right before its use, with a short wait in between, so each use rolls a
        // known value.
        string landed = HostRun.Run("land;spawn-item SansFigurineItem;grab;seed 2;use;wait 0.3;seed 3;use;wait 0.3;seed 12;use");
        Assert.Contains("rolled=0.9953, chosen=3, client=0, shipDown=True", landed);
        Assert.Contains("rolled=0.7711, chosen=2, client=0, shipDown=True", landed);
        Assert.Contains("rolled=0.2935, chosen=1, client=0, shipDown=True", landed);
        // Without landing, the same 0.9953 picks outcome 2 instead of 3, so the special outcome
        // needs the ship to be down.
        Assert.Contains("rolled=0.9953, chosen=2, client=0, shipDown=False", HostRun.Run("spawn-item SansFigurineItem;grab;seed 12;use"));
    }

    static string Temp(byte[] bytes)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, bytes);
        return path;
    }

    static byte[] Wav(short bits)
    {
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        // The RIFF size of 38 is the 46-byte file minus the 8 bytes of the RIFF tag and the size
        // field.
        w.Write("RIFF"u8.ToArray()); w.Write(38); w.Write("WAVEfmt "u8.ToArray()); w.Write(16);
        // PCM with mono sound at 8000 Hz: the byte rate is 8000 × 2 = 16000 and the block align is
        // 2. The bit depth comes from the argument.
        w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write(bits);
        // A data size of 2 holds exactly one 16-bit sample, which is why the loader reports 1
        // sample.
        w.Write("data"u8.ToArray()); w.Write(2); w.Write((short)0);
        return s.ToArray();
    }

    [Fact]
    public void Wave_loader_takes_pcm16_and_refuses_other_files()
    {
        Assert.Equal(1, WaveLoader.Load(Temp(Wav(16))).samples);
        Assert.Throws<NotSupportedException>(() => WaveLoader.Load(Temp(Wav(8))));
        byte[] truncated = Wav(16);
        // Bytes 40 to 43 hold the data size. Claiming 1000 bytes when only 2 follow is refused as
        // invalid data.
        BitConverter.GetBytes(1000).CopyTo(truncated, 40);
        Assert.Throws<InvalidDataException>(() => WaveLoader.Load(Temp(truncated)));
    }

    [Fact]
    public void Mesh_loaders_refuse_malformed_files()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string assets = Path.Combine(HostRun.Root, "SansFigurineMod", "assets");
        byte[] mesh = File.ReadAllBytes(Path.Combine(assets, "sans_mesh.bin"));
        File.WriteAllBytes(Path.Combine(dir, "sans_mesh.bin"), mesh[..^1]);
        // The valid texture is copied next to the cut mesh, so only the mesh, one byte short, can
        // cause the failure.
        File.Copy(Path.Combine(assets, "sans_texture.png"), Path.Combine(dir, "sans_texture.png"));
        Assert.ThrowsAny<Exception>(() => SansMeshLoader.Import(dir));

        byte[] glb = File.ReadAllBytes(Path.Combine(assets, "gaster_blaster.glb"));
        // The shipped GLB loads as exactly one mesh before the damaged copy is tried.
        Assert.Single(GasterMeshLoader.Load(assets));
        glb[0] = (byte)'x';
        File.WriteAllBytes(Path.Combine(dir, "gaster_blaster.glb"), glb);
        Assert.ThrowsAny<Exception>(() => GasterMeshLoader.Load(dir));
    }
}
