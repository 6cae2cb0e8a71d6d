/*
 * End-to-end checks of the Frisk body mod. Each test puts on the Frisk_3D suit through a host
 * script, then dumps parts of the scene with tree. The renderer states in the dump show who sees
 * what: "forced off", "shadow only", or seen by a given camera. Other suits, dropped items and
 * missing files are checked for restoring the native look or for warnings.
 */
using System.Linq;
using Xunit;

// FriskBodyMod: each job through the host, as a user would see it.
public class FriskJobTests
{
    /// <summary>
    /// Script prefix that wears the suit, with pauses before and after so the rig is built before
    /// later commands.
    /// </summary>
    const string Frisk = "wait 0.3;suit Frisk_3D;wait 0.3;";

    /// <summary>
    /// Returns the last output line containing the text, because the Contains test also covers both
    /// "[tree]" prefixes. Last throws when no line matches.
    /// </summary>
    static string Line(string output, string start) => output.Split('\n').Last(l => l.StartsWith("[tree] " + start) || l.StartsWith("[tree]   " + start) || l.Contains(start));

    [Fact]
    public void Frisk_suit_gives_the_frisk_body_and_another_suit_reverts_it()
    {
        // The first tree dumps the model while Frisk is worn, and the second dumps the player
        // after switching away.
        string output = HostRun.Run(Frisk + "tree ScavengerModel;suit Orange_suit;tree Player #0");
        Assert.Contains("FRISK_38 rig ready: articulatedHands=True, viewArms=True, unmappedBodyBones=0, heightRatio=0.625", output);
        Assert.Contains("[tree]   LOD1 at (0.00, 0.00, 0.00) [SkinnedMeshRenderer(on,forced off,unseen)]", output);
        // Only output after the echo of the second suit command. If the echo is missing, IndexOf
        // gives -1 and Substring throws.
        string after = output.Substring(output.IndexOf("> suit Orange_suit"));
        Assert.DoesNotContain("Frisk_ContinuousRig", after);
        Assert.Contains("LOD1 at (0.00, 0.00, 0.00) [SkinnedMeshRenderer(on,seen by PlayerCamera)]", after);
    }

    [Fact]
    public void Own_body_is_shadow_only_in_first_person()
    {
        // In first person, the own Frisk body casts shadows only and is never drawn to the player
        // camera.
        Assert.Contains("Frisk_ContinuousBody_0 at (0.04, 0.55, 0.00) scale (0.55, 0.55, 0.55) [SkinnedMeshRenderer(on,shadow only,unseen)]", HostRun.Run(Frisk + "tree Frisk_ContinuousBody"));
    }

    [Fact]
    public void View_arms_replace_the_native_arms()
    {
        // The native first-person arms stay enabled but are forced off, and Frisk's arms are what
        // the player camera draws.
        string output = HostRun.Run(Frisk + "tree PlayerCamera;tree Frisk_AnimatedViewArms");
        Assert.Contains("ScavengerModelArms at (0.00, -0.15, 0.30) [SkinnedMeshRenderer(on,forced off,unseen)]", output);
        Assert.Contains("Frisk_AnimatedViewArms", output);
        // Line picks the last matching line, so this checks the renderer state in the second dump.
        Assert.Contains("[SkinnedMeshRenderer(on,seen by PlayerCamera)]", Line(output, "Frisk_AnimatedViewArms"));
    }

    [Fact]
    public void Held_items_are_redrawn_in_frisks_hands_and_restored_on_drop()
    {
        // A belt bag pocketed and a shovel held are each redrawn in Frisk's hands. The shovel is
        // then dropped, and a large axle checks the two-hand reach limit.
        string output = HostRun.Run(Frisk + "spawn-item Belt_bag;grab;pocket;wait 0.3;tree Frisk_ItemVisuals;"
            + "spawn-item Shovel;grab;wait 0.3;tree Frisk_ItemVisuals;tree ShovelItem;drop;wait 0.3;tree ShovelItem;move 0 0 5;spawn-item Large_axle;grab;wait 0.3");
        Assert.Contains("Frisk_World_Shovel model", output);
        Assert.Contains("Frisk_View_Shovel model", output);
        Assert.Contains("Shovel model at (0.30, 1.30, 0.50) [MeshFilter, MeshRenderer(on,forced off,unseen)]", output);
        // The first line is the native shovel in hand, forced off while Frisk's copy draws. The
        // second is the same model back on the floor after the drop, visible again.
        Assert.Contains("Shovel model at (0.00, 0.00, 0.50) [MeshFilter, MeshRenderer(on,seen by PlayerCamera)]", output);
        // A pocketed belt bag still gets a world copy on the body, scaled to 0.62.
        Assert.Contains("Frisk_World_Belt bag model at (0.11, 0.21, 0.07) scale (0.62, 0.62, 0.62) [MeshFilter, MeshRenderer(on,unseen)]", output);
        // A two-handed item out of the rig's reach is logged rather than posed.
        Assert.Contains("Two-hand grip exceeds this rig's reach for LargeaxleItem(Clone)", output);
    }

    [Fact]
    public void Radar_booster_marker_is_shown_only_to_the_map_camera()
    {
        string output = HostRun.Run(Frisk + "spawn-item Radar_booster 3 0 3;wait 0.3;tree RadarboosterItem");
        Assert.Contains("FRISK_36 radar: RadarBoosterDot [MapRadar] Map", output);
        // Layer 14 and the map camera keep the marker off the player's view, while the booster
        // model itself stays visible to the player camera.
        Assert.Contains("RadarBoosterDot layer 14 at (3.00, 0.50, 3.00) [MeshFilter, MeshRenderer(on,seen by MapCamera)]", output);
        Assert.Contains("Radar booster model at (3.00, 0.00, 3.00) [MeshFilter, MeshRenderer(on,seen by PlayerCamera)]", output);
    }

    [Fact]
    public void Nameplate_and_badges_are_hidden_and_restored()
    {
        // Dumps the nameplate and badge with Frisk worn and again after switching suits, to check
        // they are hidden and then restored.
        string output = HostRun.Run(Frisk + "tree PlayerNameCanvas;tree BetaBadge;suit Orange_suit;tree PlayerNameCanvas;tree BetaBadge");
        Assert.Contains("FRISK_38 nameplate hidden for player Player #0 (canvas=True, text=True, billboard=True)", output);
        Assert.Contains("FRISK v0.7.12 level badges hidden for Player #0 (2 renderers)", output);
        Assert.Contains("[tree] PlayerNameCanvas at (0.00, 2.20, 0.00) [Canvas(disabled), CanvasGroup]", output);
        Assert.Contains("[tree] BetaBadge at (-0.10, 1.30, 0.10) [MeshRenderer(off,unseen)]", output);
        // Output after the echo of the second suit command, where both must be visible again.
        string after = output.Substring(output.IndexOf("> suit Orange_suit"));
        Assert.Contains("[tree] PlayerNameCanvas at (0.00, 2.20, 0.00) [Canvas, CanvasGroup]", after);
        Assert.Contains("[tree] BetaBadge at (-0.10, 1.30, 0.10) [MeshRenderer(on,seen by PlayerCamera)]", after);
    }

    [Fact]
    public void Emote_turns_third_person_on_and_hides_the_crosshair()
    {
        // The first cursor dump happens during the emote and the second after it stops, so the
        // crosshair's scale shows hidden and then shown.
        string output = HostRun.Run(Frisk + "emote Dance;tree Frisk_ContinuousBody;tree PlayerCursor;emote stop;wait 0.3;tree PlayerCursor");
        Assert.Contains("[emote] third person on", output);
        Assert.Contains("Frisk_ContinuousBody_0 layer 1 at (0.04, 0.55, 0.00) scale (0.55, 0.55, 0.55) [SkinnedMeshRenderer(on,seen by PlayerCamera)]", output);
        // Scale 0 is how the crosshair is hidden during the emote. After the stop, its line has no
        // scale, so it is back to normal size.
        Assert.Contains("PlayerCursor CrossHair at (0.00, 0.00, 0.00) scale (0.00, 0.00, 0.00)", output);
        Assert.Contains("[tree] PlayerCursor CrossHair at (0.00, 0.00, 0.00) [TextMeshProUGUI]", output);
    }

    [Fact]
    public void Dead_frisk_leaves_a_frisk_corpse()
    {
        // Dying with the suit on swaps the ragdoll's look. The native ragdoll mesh is forced off,
        // and a FriskCorpse component is added.
        string output = HostRun.Run(Frisk + "die;wait 0.5;tree PlayerRagdoll");
        Assert.Contains("FRISK_41 corpse visual ready: bones=18/18", output);
        Assert.Contains("[tree] PlayerRagdoll(Clone) at (0.00, 0.00, 0.00) [DeadBodyInfo, FriskCorpse]", output);
        Assert.Contains("RagdollBody at (0.00, 0.00, 0.00) [SkinnedMeshRenderer(on,forced off,unseen)]", output);
    }

    [Fact]
    public void Crown_is_cleaned_at_load_and_a_missing_suit_is_warned()
    {
        // Load-time crown fix of the hair UVs, which needs only the suit to be worn.
        Assert.Contains("FRISK_38 crown UV cleanup: 1 upper-hair triangles remapped", HostRun.Run(Frisk));
        // Host copy without the suit's rack image, run in its own host folder so other tests keep
        // the full files.
        string host = HostRun.HostWithout("BepInEx/plugins/FriskBodyMod/moresuits/Frisk 3D.png");
        Assert.Contains("missing from the More Suits rack", HostRun.Run("wait 0.5", hostDir: host));
    }

    [Fact]
    public void Settings_change_what_is_built()
    {
        // The config written before the run sets the height ratio, and the rig log must report
        // 0.800 instead of the default 0.625 shown above.
        string game = HostRun.NewGameFolder();
        HostRun.WriteConfig(game, "raldabex.friskbody", "[Appearance]\nHeightRatio = 0.8\n");
        Assert.Contains("FRISK_38 rig ready: articulatedHands=True, viewArms=True, unmappedBodyBones=0, heightRatio=0.800", HostRun.Run(Frisk, game));
    }
}
