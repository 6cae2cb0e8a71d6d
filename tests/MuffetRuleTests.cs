/*
 * Unit checks on the Muffet mod's pure rules (which donut counts, item value, the tea roll), on
 * its round-chance and hit handling through the scripted host, and on its GLB, PNG and JSON
 * readers. Held builds an in-memory held item so the rule methods can be called without a game.
 * The reader test edits a shipped GLB in place and rebuilds it with Glb, so every malformed case
 * starts from a file that loads.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using MuffetMod;
using UnityEngine;
using Xunit;

// MuffetMod: the rules its jobs rest on.
public class MuffetRuleTests
{
    /// <summary>
    /// Builds an Item asset and a PhysicsProp that points at it. Scrap items carry scrapValue and
    /// store items carry creditsWorth, which is the split MuffetRules.Value is checked against
    /// below.
    /// </summary>
    static GrabbableObject Held(string name, bool scrap, int value, int credits = 0)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.itemName = name;
        item.isScrap = scrap;
        item.creditsWorth = credits;
        var held = new GameObject(name).AddComponent<PhysicsProp>();
        held.itemProperties = item;
        held.scrapValue = value;
        return held;
    }

    [Fact]
    public void Only_her_donut_pays_at_once_and_value_counts_from_50()
    {
        // The padded, lower-case name still matches, so the name check ignores surrounding spaces
        // and letter case. The next line shows that a value of 0 does not stop a match.
        Assert.True(MuffetRules.IsCorrectDonut(Held(" spider donut ", true, 50)));
        Assert.True(MuffetRules.IsCorrectDonut(Held("머펫이 사랑하는 도넛", true, 0)));
        // Another donut, or hers bought in a store, is refused as a donut.
        foreach (var other in new[] { Held("Glazed Donut", true, 300), Held("Spider Donut", false, 0, 80), Held("초코 도너츠", true, 90) })
        {
            // All three are refused as her donut: another name, the right name on a non-scrap
            // (store) item, and a different Korean donut name. Each one is still recognised as
            // some donut.
            Assert.False(MuffetRules.IsCorrectDonut(other));
            Assert.True(MuffetRules.IsAnyDonut(other));
        }
        // Scrap counts its rolled value, store items their price, never below 0.
        Assert.Equal(50, MuffetRules.Value(Held("Brass bell", true, 50, 999)));
        Assert.Equal(49, MuffetRules.Value(Held("Brass bell", true, 49)));
        // A non-scrap item is valued by creditsWorth, so the Flashlight gives 60 even though its
        // scrapValue is 0.
        Assert.Equal(60, MuffetRules.Value(Held("Flashlight", false, 0, 60)));
        // A negative scrapValue is clamped to 0.
        Assert.Equal(0, MuffetRules.Value(Held("Broken", true, -5)));
    }

    [Fact]
    public void Tea_is_lucky_half_the_time_and_the_lucky_effects_are_the_ones_toasted_good()
    {
        // A fixed seed makes the counts repeatable, so the tight band below cannot fail at random.
        var rng = new System.Random(7);
        // Every enum member starts at 0, so an effect that is never rolled still gets checked. The
        // member count is asserted at the end.
        var counts = Enum.GetValues(typeof(TeaEffect)).Cast<TeaEffect>().ToDictionary(e => e, e => 0);
        const int n = 120000;
        for (int i = 0; i < n; i++) counts[MuffetRules.Roll(rng)]++;
        // Six lucky effects share one half and five unlucky ones the other; the toast calls an
        // effect good when it is at or before Heal30, or PriceUp.
        foreach (var (effect, count) in counts)
        {
            // This relies on the enum order: every member declared up to Heal30 is lucky, and
            // PriceUp is the one lucky member after it.
            bool good = effect <= TeaEffect.Heal30 || effect == TeaEffect.PriceUp;
            // With n = 120000, each lucky effect expects 60000 / 6 = 10000 and must land in 9500
            // to 10500. Each unlucky one expects 60000 / 5 = 12000 and must land in 11400 to
            // 12600.
            Assert.InRange(count, (good ? n / 12 : n / 10) * 0.95, (good ? n / 12 : n / 10) * 1.05);
        }
        Assert.Equal(11, counts.Count);
    }

    [Fact]
    public void Round_chance_zeroes_her_for_a_failed_round_only_and_weight_0_never_passes()
    {
        // Default 12 %: the first landing rolls 61.98, the second (seed 24) 6.20.
        string output = HostRun.Run("land;wait 1;leave;seed 24;land;wait 1");
        // 61.98 is above 12, so the first round is refused and its weight is set to 0.
        Assert.Contains("chance=12% rolled=61.98% allowed=False weight=0", output);
        Assert.Contains("chance=12% rolled=6.20% allowed=True weight=25", output);
        // The spawn must happen exactly once, and the next line requires it to come after the
        // passing roll.
        Assert.Single(output.Split('\n'), l => l.Contains("[game] spawned enemy Muffet"));
        Assert.True(output.IndexOf("rolled=6.20%") < output.IndexOf("[game] spawned enemy Muffet"));

        string game = HostRun.NewGameFolder();
        // The umbrella config raises the chance to 100 while Muffet's own config sets her rarity
        // to 0.
        HostRun.WriteConfig(game, "UnderCompany", "[4. Muffet]\nSpawnChancePercent = 100\n");
        HostRun.WriteConfig(game, "raldabex.Muffet", "[Spawn]\nMuffetRarity = 0\n");
        output = HostRun.Run("land;wait 1", game);
        // The fresh folder reproduces the 61.98 roll, which is under 100, yet the round is still
        // refused because the weight is 0.
        Assert.Contains("chance=100% rolled=61.98% allowed=False weight=0", output);
        Assert.DoesNotContain("[game] spawned enemy Muffet", output);
    }

    [Fact]
    public void A_hit_after_payment_transforms_her_and_cancels_the_tea()
    {
        // The item grabbed near her goes to slot 0 and is the one the trade accepts as the spider
        // donut. The shovel goes to slot 1, and E is pressed with slot 0 selected before switching
        // back to the shovel and hitting.
        string output = HostRun.Run("land;spawn-enemy Muffet;wait 2;move 30 0 30;grab;move 0 0 3;look 0 0;spawn-item Shovel;grab;slot 0;key E;slot 1;hit;wait 6");
        Assert.Contains("[MuffetTrade40] SERVER_ACCEPT spider donut", output);
        Assert.Contains("[MuffetRage764] Hit after finished trade -> transform immediately.", output);
        Assert.Contains("HIT 2/2 -> horror transformation", output);
        Assert.Contains("Tea ceremony cancelled: Muffet was hit during the pour.", output);
        // The cancel must win, so no tea item appears even after the 6-second wait.
        Assert.DoesNotContain("Tea spawned with random value", output);
    }

    /// <summary>
    /// Points at the shipped asset folder under the repository root, so the readers load the real
    /// files.
    /// </summary>
    static readonly string Assets = Path.Combine(HostRun.Root, "MuffetMod", "Assets");

    [Fact]
    public void Glb_icon_and_json_readers_take_the_shipped_files_and_refuse_malformed_ones()
    {
        // The loaders are called directly here, with no started plugin, so the static log is set
        // by hand first.
        MuffetPlugin.Log = new BepInEx.Logging.ManualLogSource("Muffet");
        Sprite icon = DonutModelLoader.LoadIcon(Path.Combine(Assets, "SpiderDonut", "spider_donut_icon.png"));
        Assert.Equal((64, 64), (icon.texture.width, icon.texture.height));
        var skin = GltfRuntime.Import(Path.Combine(Assets, "MUFFET_07.glb"), out _).GetComponentInChildren<MuffetSourceSkin>(true);
        // The imported skin keeps all 20 bind poses of the shipped model.
        Assert.Equal(20, skin.GetComponent<MeshFilter>().sharedMesh.bindposes.Length);

        byte[] glb = File.ReadAllBytes(Path.Combine(Assets, "TEA_50.glb"));
        string path = Path.GetTempFileName();

        // The tea with the icon as its embedded texture: the image goes at the end of its buffer.
        int jsonLength = BitConverter.ToInt32(glb, 12);
        // The JSON data starts at 20: the 12-byte header plus the chunk's 8-byte length and type.
        var json = JsonNode.Parse(glb.AsSpan(20, jsonLength));
        // Another 8 bytes skip the BIN chunk's header, so everything after that point is the
        // binary buffer.
        byte[] bin = glb[(28 + jsonLength)..];
        byte[] png = File.ReadAllBytes(Path.Combine(Assets, "SpiderDonut", "spider_donut_icon.png"));
        // The PNG is appended right after the existing buffer, so its offset is the buffer's old
        // length.
        json["bufferViews"].AsArray().Add(new JsonObject { ["buffer"] = 0, ["byteOffset"] = bin.Length, ["byteLength"] = png.Length });
        // The image refers to the view that was just added, which is the last in the array.
        json["images"] = new JsonArray(new JsonObject { ["bufferView"] = json["bufferViews"].AsArray().Count - 1 });
        json["textures"] = new JsonArray(new JsonObject { ["source"] = 0 });
        json["materials"] = new JsonArray(new JsonObject { ["pbrMetallicRoughness"] = new JsonObject { ["baseColorTexture"] = new JsonObject { ["index"] = 0 } } });
        json["meshes"][0]["primitives"][0]["material"] = 0;
        // Glb re-pads both chunks, since neither the edited JSON nor the longer buffer is
        // guaranteed to be a multiple of 4.
        File.WriteAllBytes(path, Glb(System.Text.Encoding.UTF8.GetBytes(json.ToJsonString()), bin.Concat(png).ToArray()));
        var texture = GltfRuntime.Import(path, out _).GetComponentInChildren<MeshRenderer>().sharedMaterial.mainTexture;
        // The material's texture is the embedded icon, so it has the icon's 64 × 64 size.
        Assert.Equal((64, 64), (texture.width, texture.height));

        byte[] notGlb = (byte[])glb.Clone();
        // Only the first byte of the header changes, which is enough for the reader to refuse the
        // file as not a GLB.
        notGlb[0] = (byte)'x';
        File.WriteAllBytes(path, notGlb);
        Assert.Throws<InvalidDataException>(() => GltfRuntime.Import(path, out _));

        // Dropping 8 bytes leaves the file shorter than its chunks claim, which is also refused as
        // invalid data.
        File.WriteAllBytes(path, glb[..(glb.Length - 8)]);
        Assert.Throws<InvalidDataException>(() => GltfRuntime.Import(path, out _));

        byte[] badJson = (byte[])glb.Clone();
        // Byte 20 is the first JSON character, so the chunk framing stays intact and the JSON
        // parser is the one that fails.
        badJson[20] = (byte)'x';
        File.WriteAllBytes(path, badJson);
        Assert.Throws<FormatException>(() => GltfRuntime.Import(path, out _));
        // A trailing comma inside an array is rejected by the project's own JSON parser.
        Assert.Throws<FormatException>(() => GltfJson.Parse("{\"nodes\":[{\"name\":\"Head\"},]}"));
    }

    // A GLB of a JSON chunk and a BIN chunk, each padded to 4 bytes.
    static byte[] Glb(byte[] json, byte[] bin)
    {
        // Pads up to the next multiple of 4. A length of 10 gets 2 spaces, and a length of 12 gets
        // none because of the outer % 4.
        json = json.Concat(Enumerable.Repeat((byte)' ', (4 - json.Length % 4) % 4)).ToArray();
        // The binary chunk is padded with zero bytes instead of spaces.
        bin = bin.Concat(new byte[(4 - bin.Length % 4) % 4]).ToArray();
        var bytes = new MemoryStream();
        var w = new BinaryWriter(bytes);
        // The total length is 28 plus both chunk bodies: the three 4-byte header fields, plus the
        // length and type fields of each of the two chunks.
        w.Write(0x46546C67); w.Write(2); w.Write(28 + json.Length + bin.Length);
        w.Write(json.Length); w.Write(0x4E4F534A); w.Write(json);
        w.Write(bin.Length); w.Write(0x004E4942); w.Write(bin);
        return bytes.ToArray();
    }
}
