/*
 * Chooses Korean or English for the mod's text and translates Korean strings on request. Init must
 * run first: it reads the Language config entry and sets English, and for Auto it checks for a
 * Korean system language or Korean-named entries in the plugin folder. T then looks a Korean
 * string up in the En table, returning the input unchanged whenever English is off or no entry
 * exists.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace MuffetMod;

/// <summary>Muffet mod UI/boss text. KR stays Korean; EN uses a translation table.</summary>
internal static class MuffetText
{
    /// <summary>
    /// Holds the default false, meaning Korean, until Init sets it.
    /// </summary>
    internal static bool English { get; private set; }

    internal static void Init(ConfigFile config)
    {
        // A null config value is treated as Auto, and surrounding spaces are trimmed before
        // comparison.
        var raw = (config.Bind(
                "Language", "Language", "Auto",
                new ConfigDescription(
                    "Muffet text language. Auto = Korean if Windows is Korean or a Korean translation mod (LCKR) is installed, otherwise English.",
                    new AcceptableValueList<string>("Auto", "Korean", "English")))
            .Value ?? "Auto").Trim();

        // Comparisons ignore case; any value other than English or Korean falls through to Auto
        // detection.
        if (raw.Equals("English", StringComparison.OrdinalIgnoreCase))
            English = true;
        else if (raw.Equals("Korean", StringComparison.OrdinalIgnoreCase))
            English = false;
        else
            English = !KoreanEnvironment();

        MuffetPlugin.Log.LogInfo($"[MuffetLang76] Language setting={raw} -> {(English ? "English" : "Korean")}");
    }

    private static bool KoreanEnvironment()
    {
        if (Application.systemLanguage == SystemLanguage.Korean)
            return true;
        try
        {
            // Scans only the top level of the BepInEx plugin folder, files and folders alike, by
            // substring of the name; for example a folder whose name contains "lckr" counts.
            var plugins = Paths.PluginPath;
            if (System.IO.Directory.Exists(plugins))
            {
                foreach (var e in System.IO.Directory.GetFileSystemEntries(plugins))
                {
                    var name = System.IO.Path.GetFileName(e);
                    if (name.IndexOf("LCKR", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Korean", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("KoreanPatch", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
        }
        catch (Exception)
        {
            /* ignore */
        }

        // Any IO error during the scan is swallowed and ends up here, so Auto then picks English
        // unless the system language is Korean.
        return false;
    }

    internal static string T(string korean)
    {
        if (!English || string.IsNullOrEmpty(korean))
            return korean;
        // Keys must match exactly, including embedded '\n' breaks; a string with no entry stays
        // Korean even in English mode.
        return En.TryGetValue(korean, out var en) ? en : korean;
    }

    /// <summary>
    /// Each English value carries its own '\n' breaks, placed independently of those in its Korean
    /// key.
    /// </summary>
    private static readonly Dictionary<string, string> En = new()
    {
        // Boss dialogue
        ["아후후후후..."] = "Ahuhuhuhu...",
        ["그 여자가 뭐라고 하는지\n들었어?"] = "Did you hear what she\ntold me, dearie?",
        ["인간이 여기를 지나간대."] = "A human is passing\nthrough here.",
        ["녀석은 거미를 밟아버리는걸\n좋아한대"] = "And they say it just loves\nstomping on spiders~",
        ["아후후..."] = "Ahuhu...",
        ["아까 그 삽,\n꽤 아팠어 자기."] = "That shovel really hurt,\ndearie.",
        ["한 번만 더 휘둘러 봐."] = "Swing it at me\none more time...",
        ["그땐 정말 거미 맛을\n보게 될 거야~"] = "and you'll see what spiders\ndo to pests~",
        ["아후후, 다시 왔네?"] = "Ahuhu, you came back?",
        ["선물 고마워, 자기~"] = "Thank you for the gift,\ndearie~",
        ["하나만 더 가져오면"] = "Bring me just one more",
        ["특별한 차를\n따라줄게~"] = "and I'll pour you a very\nspecial tea~",
        ["아후후, 차가 다 준비됐어."] = "Ahuhu, your tea is ready.",
        ["식기 전에 어서\n들고 가렴~"] = "Take it before\nit gets cold~",
        ["그래, 이거야"] = "Yes, this is it~",
        ["자기는 거미의 마음을 몰라"] = "You don't understand\na spider's heart, dearie.",
        ["지금 뭐하는거야?"] = "Just what do you think\nyou're doing?",

        // Item text
        ["머펫에게 아이템 주기"] = "Give item to Muffet",
        ["손에 든 아이템이 없습니다."] = "You're not holding anything.",
        ["머펫: 아직 물건을 확인할 수 없어요."] = "Muffet: I can't check that item yet.",
        ["머펫: 플레이어를 확인할 수 없어요."] = "Muffet: I can't tell who you are.",
        ["머펫에게 조금 더 가까이 와주세요."] = "Come a little closer to Muffet.",
        ["머펫: 물건이 보이지 않아요!"] = "Muffet: I can't see any item!",
        ["머펫: 손에 든 물건만 받을게요!"] = "Muffet: I only take what's in your hand!",
        ["머펫: 그 물건을 손에 들어주세요!"] = "Muffet: Hold that item in your hand!",
        ["머펫"] = "Muffet",
        ["머펫이 사랑하는 도넛"] = "Muffet's Favorite Donut",

        // Tea UI and effects
        ["[LMB] 길게 누르기: 차 마시기"] = "Drink tea : [LMB] (hold)",
        ["머펫의 차"] = "Muffet's Tea",
        ["차의 효과가 사라졌습니다."] = "The tea's effect wore off.",

        // Effects
        ["행운! 90초간 이동속도 증가"] = "Lucky! Faster movement for 90s",
        ["행운! 90초간 스태미나 증가"] = "Lucky! More stamina for 90s",
        ["행운! 90초간 삽 공격력 +1"] = "Lucky! Shovel damage +1 for 90s",
        ["행운! 90초간 운반 무게 감소"] = "Lucky! Lighter carry weight for 90s",
        ["행운! 체력 30 회복"] = "Lucky! Restored 30 HP",
        ["불운! 90초간 어지러움"] = "Unlucky! Dizzy for 90s",
        ["불운! 90초간 운반 무게 증가"] = "Unlucky! Heavier carry weight for 90s",
        ["불운! 90초간 화면 기울어짐"] = "Unlucky! Tilted view for 90s",
        ["불운! 체력 30 감소"] = "Unlucky! Lost 30 HP",
        ["행운! 인벤토리 스크랩 가격 상승"] = "Lucky! Inventory scrap value up",
        ["불운! 인벤토리 스크랩 가격 하락"] = "Unlucky! Inventory scrap value down",
    };
}
