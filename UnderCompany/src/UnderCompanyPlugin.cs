/*
 * Runs once at plugin load and pushes this plugin's own settings into five optional mods so that
 * one config file controls them all. Awake binds the language, enable and weight or chance
 * entries, resolves the language, and then runs one guarded block per mod. Scrap weights are
 * written by reflection into LethalLib's registered scrap list. Spawn chances and languages are
 * written into the other plugins' BepInEx config entries, which are found by GUID through the
 * Chainloader.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

[BepInPlugin("UnderCompany", "UnderCompany", "1.0.2")]
[BepInDependency("belbeza.flowey.item", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("calsalia.flowey.language", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("cyvatix.sans.figurine.scrap", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("raldabex.Muffet", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("raldabex.NapstablookMonster", BepInDependency.DependencyFlags.SoftDependency)]
public class UnderCompanyPlugin : BaseUnityPlugin
{
    private void Awake()
    {
        // 언어 (4개 모드 전체) / Language (applies to all four mods)
        var language = Config.Bind("1. Language", "Language", "Auto",
            new ConfigDescription(
                "Language for Flowey, Muffet, Sans and Napstablook (applied the next time the game starts). Auto = Korean when Windows is Korean.\n언어 설정: 플라위·머펫·샌즈·냅스타블룩 전체에 적용 (게임을 다시 켜면 적용). Auto = 윈도우가 한국어면 한국어.",
                new AcceptableValueList<string>("Auto", "Korean", "English")));

        // 플라위 / Flowey
        var floweyOn = Config.Bind("2. Flowey", "Enabled", true, "Flowey scrap can spawn on moons. / 플라위 스크랩 등장 켜기·끄기");
        var floweyW = Config.Bind("2. Flowey", "SpawnWeight", 5,
            new ConfigDescription("Scrap spawn weight (higher = more often, 0 = never). Default 5. / 스크랩 등장 가중치 (높을수록 자주, 0 = 안 나옴). 기본 5", new AcceptableValueRange<int>(0, 100)));

        // 샌즈 / Sans
        var sansOn = Config.Bind("3. Sans", "Enabled", true, "Sans Figurine scrap can spawn on moons. / 샌즈 피규어 스크랩 등장 켜기·끄기");
        var sansW = Config.Bind("3. Sans", "SpawnWeight", 10,
            new ConfigDescription("Scrap spawn weight (higher = more often, 0 = never). Default 10. / 스크랩 등장 가중치 (높을수록 자주, 0 = 안 나옴). 기본 10", new AcceptableValueRange<int>(0, 100)));

        // 머펫 / Muffet
        var muffetOn = Config.Bind("4. Muffet", "Enabled", true, "Muffet can appear when you land. / 머펫 등장 켜기·끄기");
        var muffetP = Config.Bind("4. Muffet", "SpawnChancePercent", 12,
            new ConfigDescription("Chance per landing that Muffet can appear (%). Default 12. / 착륙할 때마다 머펫이 나올 확률(%). 기본 12", new AcceptableValueRange<int>(0, 100)));

        // 냅스타블룩 / Napstablook
        var napOn = Config.Bind("5. Napstablook", "Enabled", true, "Napstablook can appear when you land. / 냅스타블룩 등장 켜기·끄기");
        var napP = Config.Bind("5. Napstablook", "SpawnChancePercent", 15,
            new ConfigDescription("Chance per landing that Napstablook appears (%). Default 15. / 착륙할 때마다 냅스타블룩이 나올 확률(%). 기본 15", new AcceptableValueRange<int>(0, 100)));

        // Sans and Napstablook have no Auto of their own, so Auto is resolved here as described.
        string lang = language.Value;
        // Resolves "Auto" to a concrete language. For example, "Auto" on a Korean system gives
        // "Korean", while "English" passes through unchanged.
        string fixedLang = lang != "Auto" ? lang : Application.systemLanguage == SystemLanguage.Korean ? "Korean" : "English";

        // 각 모드가 자기 설정 파일에서 읽는 값을 덮어씁니다. Awake 시점에 가능.
        Try("Flowey", () =>
        {
            // When Enabled is off, the weight is forced to 0 whatever SpawnWeight holds. Flowey's
            // language entry gets the raw value, so it can receive "Auto".
            SetScrapWeight("FLOWEY", floweyOn.Value ? floweyW.Value : 0);
            SetPluginLanguage("calsalia.flowey.language", "General", lang);
        });
        Try("Sans", () =>
        {
            SetScrapWeight("SansFigurine", sansOn.Value ? sansW.Value : 0);
            // Sans receives the resolved language and never "Auto".
            SetPluginLanguage("cyvatix.sans.figurine.scrap", "General", fixedLang);
        });
        Try("Muffet", () =>
        {
            // Muffet is disabled by writing a 0% chance, while its language gets the raw value,
            // possibly "Auto".
            SetPluginConfig("raldabex.Muffet", "Spawn", "RoundChancePercent", muffetOn.Value ? muffetP.Value : 0);
            SetPluginLanguage("raldabex.Muffet", "Language", lang);
        });
        Try("Napstablook", () =>
        {
            // Napstablook has its own on/off entry, so the chance on the next line is written even
            // when the mod is disabled.
            SetPluginConfig("raldabex.NapstablookMonster", "Spawn", "EnableNaturalSpawn", napOn.Value);
            SetPluginConfig("raldabex.NapstablookMonster", "Spawn", "LandingChancePercent", napP.Value);
            SetPluginLanguage("raldabex.NapstablookMonster", "General", fixedLang);
        });
    }

    /// <summary>
    /// Each mod's block is isolated, so a missing mod or a renamed field only logs a warning and
    /// the remaining mods are still configured. Steps that ran before the throw in the same block
    /// stay applied.
    /// </summary>
    private void Try(string what, Action a)
    {
        try { a(); }
        catch (Exception e) { Logger.LogWarning(what + " setting not applied: " + e.Message); }
    }

    // LethalLib가 게임에 등록해 둔 아이템 목록에서 해당 모드의 아이템 찾아 가중치 변경
    private void SetScrapWeight(string modName, int weight)
    {
        // The assembly-qualified lookup returns null when LethalLib isn't loaded, and that null is
        // turned into an exception for Try to log.
        Type items = Type.GetType("LethalLib.Modules.Items, LethalLib");
        if (items == null) throw new Exception("LethalLib not found");

        // scrapItems is a static field, which is why GetValue is called with a null instance.
        IEnumerable list = items.GetField("scrapItems", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                             .GetValue(null) as IEnumerable;
        int changed = 0;
        foreach (object entry in list)
        {
            Type t = entry.GetType();
            string mod = t.GetField("modName")?.GetValue(entry) as string;
            // Only entries registered under exactly this mod name are changed, and the comparison
            // is case-sensitive.
            if (mod != modName) continue;

            // The base rarity and every per-moon rarity are overwritten, so each moon ends up with
            // the same weight.
            t.GetField("rarity")?.SetValue(entry, weight);
            foreach (string fname in new[] { "levelRarities", "customLevelRarities" })
            {
                IDictionary dict = t.GetField(fname)?.GetValue(entry) as IDictionary;
                if (dict != null)
                    foreach (object key in new List<object>(Keys(dict)))
                        dict[key] = weight;
            }
            changed++;
        }
        // When no entry matches, changed stays 0 and this log line is the only sign.
        Logger.LogInfo(modName + " scrap weight = " + weight + " (" + changed + " item)");
    }

    private static IEnumerable<object> Keys(IDictionary d)
    {
        foreach (object k in d.Keys) yield return k;
    }

    private void SetPluginConfig<T>(string guid, string section, string key, T value)
    {
        // A GUID that isn't loaded, or a plugin with no instance, throws here, which Try reports
        // as not loaded.
        if (!Chainloader.PluginInfos.TryGetValue(guid, out var info) || info.Instance == null)
            throw new Exception(guid + " not loaded");

        // The entry must exist under this section and key and be readable as type T. Otherwise it
        // is reported as not found.
        var entry = info.Instance.Config.TryGetEntry<T>(section, key, out var e) ? e : null;
        if (entry == null) throw new Exception(section + "." + key + " not found");

        entry.Value = value;
        Logger.LogInfo(guid + " " + section + "." + key + " = " + value);
    }

    // 언어 설정은 모드마다 문자열이거나 열거형이라, 이름으로 넣습니다.
    private void SetPluginLanguage(string guid, string section, string value)
    {
        if (!Chainloader.PluginInfos.TryGetValue(guid, out var info) || info.Instance == null)
            throw new Exception(guid + " not loaded");

        if (!info.Instance.Config.TryGetValue(new ConfigDefinition(section, "Language"), out var entry))
            throw new Exception(section + ".Language not found");

        // For enum settings the name is parsed case-sensitively, and Enum.Parse throws when the
        // value, for example "Auto", is not a member name. String settings take the value as-is.
        entry.BoxedValue = entry.SettingType.IsEnum ? Enum.Parse(entry.SettingType, value) : value;
        Logger.LogInfo(guid + " " + section + ".Language = " + value);
    }
}
