/*
 * Direct checks of the Frisk asset reader and its math helpers, run in the test process. Temp
 * copies of the shipped mesh and arms files, one of them changed, must load or throw. Two-bone
 * reach, shared anchor and body weights are fed small hand-made vectors with known results.
 */
using System;
using System.IO;
using FriskBodyMod;
using UnityEngine;
using Xunit;

// FriskBodyMod: the readers' checks and the reach/surface math the body rests on.
public class FriskRuleTests
{
    /// <summary>
    /// Shipped asset folder under the solution root.
    /// </summary>
    static readonly string Folder = Path.Combine(HostRun.Root, "FriskBodyMod");

    // A copy of the shipped asset files with one of them changed.
    static string Changed(string file, Func<byte[], byte[]> change)
    {
        // Fresh temp folder per call, so changed copies never collide or touch the shipped files.
        string dir = Directory.CreateTempSubdirectory().FullName;
        foreach (string name in new[] { "frisk.fmesh", "frisk.arms" })
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(Folder, name));
            // Both files are copied because loading frisk.fmesh also reads frisk.arms from the
            // same folder, as the arms case below shows.
            File.WriteAllBytes(Path.Combine(dir, name), name == file ? change(bytes) : bytes);
        }
        return Path.Combine(dir, "frisk.fmesh");
    }

    [Fact]
    public void Mesh_reader_takes_the_shipped_files_and_refuses_bad_ones()
    {
        // No file is named "", so this is an unchanged copy, which must load with a single mesh.
        Assert.Single(FriskAsset.Load(Changed("", b => b)).Meshes);
        Assert.Throws<InvalidDataException>(() => FriskAsset.Load(Changed("frisk.fmesh", b => { b[0] = (byte)'X'; return b; })));
        // Writes the int 33 over the four bytes at offset 8, which the reader must refuse.
        Assert.Throws<InvalidDataException>(() => FriskAsset.Load(Changed("frisk.fmesh", b => { BitConverter.GetBytes(33).CopyTo(b, 8); return b; })));
        // Writes the int 4 at offset 16, another value the reader must refuse.
        Assert.Throws<InvalidDataException>(() => FriskAsset.Load(Changed("frisk.fmesh", b => { BitConverter.GetBytes(4).CopyTo(b, 16); return b; })));
        // The arms' lining image must end the file exactly.
        Assert.Throws<InvalidDataException>(() => FriskAsset.Load(Changed("frisk.arms", b => { Array.Resize(ref b, b.Length + 1); return b; })));
    }

    [Fact]
    public void Two_bone_reach_is_clamped_short_of_straight()
    {
        Vector3 shoulder = Vector3.zero, elbow = new Vector3(0.3f, 0, 0), wrist = new Vector3(0.55f, 0, 0);
        // Bones of 0.3 and 0.25 give a full length of 0.55, and the target at 2 is beyond it.
        Assert.True(FriskReachMath.TwoBone(shoulder, elbow, wrist, new Vector3(2, 0, 0), Vector3.forward, out var e, out var w));
        // The wrist is held at 0.5499, just short of fully straight, instead of reaching 0.55.
        Assert.Equal(0.5499f, w.magnitude, 4);
        Assert.Equal(0.3f, e.magnitude, 3);
        // An elbow at the shoulder gives a zero-length upper bone, so the solve fails.
        Assert.False(FriskReachMath.TwoBone(shoulder, shoulder, wrist, Vector3.one, Vector3.forward, out _, out _));
    }

    [Fact]
    public void Shared_anchor_lies_in_both_shells_or_fails()
    {
        // The hint (0.5, 0, 0) is 0.5 from both centres, inside both 0.2 to 0.6 shells, so it
        // comes back as it was.
        Assert.True(FriskReachMath.SharedAnchor(new Vector3(0.5f, 0, 0), Vector3.zero, 0.2f, 0.6f, new Vector3(1, 0, 0), 0.2f, 0.6f, out var r));
        Assert.Equal(new Vector3(0.5f, 0, 0), r);
        // The hint is 2 m out, outside both shells, so a point inside both must be found; the
        // upper bounds allow a little float slack.
        Assert.True(FriskReachMath.SharedAnchor(new Vector3(0, 2, 0), Vector3.zero, 0.2f, 0.8f, new Vector3(1, 0, 0), 0.2f, 0.6f, out r));
        Assert.InRange(r.magnitude, 0.2f, 0.8001f);
        Assert.InRange((r - new Vector3(1, 0, 0)).magnitude, 0.2f, 0.6001f);
        // Centres 5 apart cannot be bridged by outer radii totalling 0.4, so there is no shared
        // point.
        Assert.False(FriskReachMath.SharedAnchor(Vector3.zero, Vector3.zero, 0.1f, 0.2f, new Vector3(5, 0, 0), 0.1f, 0.2f, out _));
    }

    [Fact]
    public void Body_weights_follow_the_height_bands()
    {
        // At height 0.0725 the weight splits evenly between bones 15 and 2.
        var mid = FriskSurfaceMath.BodyWeight(new Vector3(0, 0.0725f, 0));
        Assert.Equal((15, 2), (mid.boneIndex0, mid.boneIndex1));
        Assert.Equal(0.5f, mid.weight1, 3);
        // At the same low height, negative x picks bone 11 and positive x picks bone 14.
        Assert.Equal(11, FriskSurfaceMath.BodyWeight(new Vector3(-0.1f, -0.9f, 0)).boneIndex0);
        Assert.Equal(14, FriskSurfaceMath.BodyWeight(new Vector3(0.1f, -0.9f, 0)).boneIndex0);
    }
}
