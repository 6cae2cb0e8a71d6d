/*
 * Picks Korean or English for the Flowey mod from a config setting, and on English rewrites that
 * mod's code and data at load time. Harmony transpilers replace Korean string literals with
 * English ones. In the dialogue setup method they also rewrite the numeric layout arguments before
 * each AddLine call. An English glyph atlas is then loaded into the mod's static atlas field, and
 * its static dialogue line array is translated in place. Awake must store the AddLine method
 * before patching SetDialogue, because SwapDialogue reads it. If any step throws, every patch made
 * under this Harmony id is removed and the Korean text stays.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

/// <summary>
/// As a hard dependency, BepInEx loads this plugin only when the Flowey mod is present and loads it
/// after that mod.
/// </summary>
[BepInPlugin("calsalia.flowey.language", "FLOWEY Language", "1.0.1")]
[BepInDependency(
    "belbeza.flowey.item",
    BepInDependency.DependencyFlags.HardDependency
)]
public sealed class FloweyLanguagePlugin : BaseUnityPlugin
{
    /// <summary>
    /// Bound as the config value; Auto is resolved to one of the other two in Awake.
    /// </summary>
    public enum FloweyLanguage
    {
        Auto,
        Korean,
        English
    }

    /// <summary>
    /// Layout values for one AddLine call, written in field order into the constant loads nine to
    /// four instructions before that call. Every entry with HlStart -1 has HlCount 0.
    /// </summary>
    private sealed class Chunk
    {
        internal readonly int Offset;
        internal readonly int HlStart;
        internal readonly int HlCount;
        internal readonly float Y;
        internal readonly float W;
        internal readonly float H;

        internal Chunk(int offset, float y, float w, float h, int hlStart, int hlCount)
        {
            Offset = offset; Y = y; W = w; H = h; HlStart = hlStart; HlCount = hlCount;
        }
    }

    /// <summary>
    /// Keys are the exact Korean literals, spaces included. Y is 0.034 for the upper half of a
    /// two-part line, -0.034 for the lower half and 0 for a one-part line. Line 15's two lower
    /// rows share one call and start at 11, so "I mean, FLOWEY." ends with the 26-letter line.
    /// </summary>
    private static readonly Dictionary<string, Chunk> Chunks =
        new Dictionary<string, Chunk>
        {
            { "반가워.", new Chunk(0, 0.000f, 0.052f, 0.091f, -1, 0) },
            { "내 이름은", new Chunk(0, 0.034f, 0.0377f, 0.066f, -1, 0) },
            { "플라위.", new Chunk(11, -0.034f, 0.0377f, 0.066f, 0, 6) },
            { "노란 꽃", new Chunk(0, 0.034f, 0.0377f, 0.066f, 4, 6) },
            { "플라위야!!", new Chunk(11, -0.034f, 0.0377f, 0.066f, 0, 6) },
            { "나를 당장", new Chunk(0, 0.034f, 0.0366f, 0.064f, -1, 0) },
            { "집으로 데려가줘.", new Chunk(8, -0.034f, 0.0366f, 0.064f, -1, 0) },
            { "헤 헤 헤 ...", new Chunk(0, 0.000f, 0.0343f, 0.060f, -1, 0) },
            { "뭐해 ?", new Chunk(0, 0.000f, 0.0491f, 0.086f, -1, 0) },
            { "어서 날 집으로", new Chunk(0, 0.034f, 0.0360f, 0.063f, -1, 0) },
            { "데려가줘.", new Chunk(9, -0.034f, 0.0360f, 0.063f, -1, 0) },
            { "e 키로", new Chunk(0, 0.034f, 0.0383f, 0.067f, -1, 0) },
            { "날 집어.", new Chunk(8, -0.034f, 0.0383f, 0.067f, -1, 0) },
            { "이봐 친구,", new Chunk(0, 0.034f, 0.0371f, 0.065f, -1, 0) },
            { "집으라니까?", new Chunk(10, -0.034f, 0.0371f, 0.065f, -1, 0) },
            { "다시 해보자고", new Chunk(0, 0.034f, 0.0371f, 0.065f, -1, 0) },
            { "알았지 ?", new Chunk(10, -0.034f, 0.0371f, 0.065f, -1, 0) },
            { "장난치는거야?", new Chunk(0, 0.000f, 0.0320f, 0.056f, -1, 0) },
            { "너 무뇌아니?", new Chunk(0, 0.000f, 0.0369f, 0.0646f, -1, 0) },
            { "날 집어. 집으라고.", new Chunk(0, 0.034f, 0.0377f, 0.066f, -1, 0) },
            { "식인꽃을.", new Chunk(11, -0.034f, 0.0343f, 0.060f, -1, 0) },
            { "플라위를.", new Chunk(11, -0.034f, 0.0320f, 0.056f, -1, 0) },
            { "눈치채고", new Chunk(0, 0.034f, 0.0371f, 0.065f, -1, 0) },
            { "있던거지?", new Chunk(10, -0.034f, 0.0371f, 0.065f, -1, 0) },
            { "응?", new Chunk(0, 0.000f, 0.0503f, 0.088f, -1, 0) },
            { "그저 날 괴롭히고", new Chunk(0, 0.034f, 0.0360f, 0.063f, -1, 0) },
            { "싶었을 뿐이었어.", new Chunk(9, -0.034f, 0.0300f, 0.0525f, -1, 0) },
            { "죽 어.", new Chunk(0, 0.000f, 0.0617f, 0.108f, -1, 0) },
            { "     좌클릭으로 계속", new Chunk(0, -0.080f, 0.024f, 0.042f, -1, 0) },
            { "      ▼", new Chunk(0, -0.086f, 0.080f, 0.080f, -1, 0) }
        };

    /// <summary>
    /// Lookups are exact, so a key's spaces must match the literal character for character. Both
    /// joined sentences and their halves are listed, so a literal matches whether it appears whole
    /// or split. The first key is one long literal that is replaced as a whole.
    /// </summary>
    private static readonly Dictionary<string, string> Map =
        new Dictionary<string, string>
        {
            { "반가워.내이름은플라위노란꽃야!나를당장집으로데려줘헤뭐해?어서날e키봐친구,니까다시보자고알았지난치는거너무뇌아식인을눈채있던응그저괴롭히싶었뿐죽좌클릭계속▼",
              "Howdy!MnameisFLOWEY.Thlk,?CtPrgbpG'KAujc-IDB▼fqvxzJNQRSUVXZ0123456789:;()\"/+=*&%" },
            { "반가워.", "Howdy!" },
            { "내 이름은 플라위.", "My name is FLOWEY." },
            { "노란 꽃 플라위야!!", "The yellow FLOWEY!!" },
            { "나를 당장 집으로 데려가줘.", "Take me home, now." },
            { "어서 날 집으로 데려가줘.", "Come on, take me home." },
            { "e 키로 날 집어.", "Press E to grab me." },
            { "이봐 친구, 집으라니까?", "Hey, pal! Grab me!" },
            { "다시 해보자고 알았지 ?", "Let's try again, OK?" },
            { "날 집어. 집으라고. 식인꽃을.", "Pick me up. The man-eater." },
            { "눈치채고 있던거지?", "You knew, didn't you?" },
            { "그저 날 괴롭히고 싶었을 뿐이었어.", "You just want to hurt me." },
            { "내 이름은", "My name is" },
            { "플라위.", "FLOWEY." },
            { "노란 꽃", "The yellow" },
            { "플라위야!!", "FLOWEY!!" },
            { "나를 당장", "Take me" },
            { "집으로 데려가줘.", "home, now." },
            { "헤 헤 헤 ...", "Hee hee hee..." },
            { "뭐해 ?", "Well?" },
            { "어서 날 집으로", "Come on," },
            { "데려가줘.", "take me home." },
            { "e 키로", "Press E" },
            { "날 집어.", "to grab me." },
            { "이봐 친구,", "Hey, pal!" },
            { "집으라니까?", "Grab me!" },
            { "다시 해보자고", "Let's try" },
            { "알았지 ?", "again, OK?" },
            { "장난치는거야?", "Are you joking?" },
            { "너 무뇌아니?", "Are you dumb?" },
            { "날 집어. 집으라고.", "Pick me up." },
            { "식인꽃을.", "The man-eater." },
            { "플라위를.", "I mean, FLOWEY." },
            { "눈치채고", "You knew," },
            { "있던거지?", "didn't you?" },
            { "응?", "Huh?" },
            { "그저 날 괴롭히고", "You just" },
            { "싶었을 뿐이었어.", "want to hurt me." },
            { "죽 어.", "DIE." },
            { "     좌클릭으로 계속", "     LMB to continue" },
            { "F7: 플라위 생성에 실패했습니다. CMD 로그를 확인하세요.",
              "F7: Flowey spawn failed. Check the console log." },
            { "F7: 플라위가 조준 위치에 생성되었습니다.",
              "F7: Flowey spawned at the aimed position." },
            { "F7: 호스트에게 플라위 소환 요청을 보냈습니다.",
              "F7: Sent a Flowey spawn request to the host." },
            { "친절한 노란꽃입니다 !오메가 플라위", "A friendly yellow flower!Omega Flowey" },
            { "친절한 노란꽃입니다 !", "A friendly yellow flower!" },
            { "오메가 플라위", "Omega Flowey" }
        };

    /// <summary>
    /// Set in Awake before SetDialogue is patched. If it is null, no call operand equals it, so
    /// SwapDialogue changes no layout and only swaps text.
    /// </summary>
    private static MethodInfo addLine;
    /// <summary>
    /// A static copy of the logger, so the static transpiler can log. SwapDialogue uses a
    /// null-conditional call on it.
    /// </summary>
    private static ManualLogSource Log;
    /// <summary>
    /// Kept so the catch block can undo patches that were applied before a failure.
    /// </summary>
    private Harmony harmony;

    private void Awake()
    {
        Log = Logger;
        // The default is Auto; the value is read once here, so a change takes effect on the next
        // load.
        ConfigEntry<FloweyLanguage> setting = Config.Bind(
            "General",
            "Language",
            FloweyLanguage.Auto,
            "Flowey dialogue and scan text language. Auto = Korean when the " +
            "game/Windows language is Korean, otherwise English.");

        // English is only set directly for the English value. Auto is decided below, and Korean
        // leaves this false.
        bool english = setting.Value == FloweyLanguage.English;
        if (setting.Value == FloweyLanguage.Auto)
        {
            // Both checks must be non-Korean for English. For example, a Korean Unity system
            // language with an English UI culture still gives Korean.
            english = Application.systemLanguage != SystemLanguage.Korean &&
                CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "ko";
        }

        Logger.LogInfo("FLOWEY language setting=" + setting.Value +
            " -> " + (english ? "English" : "Korean"));
        // Korean returns before anything is patched, so the mod runs untouched.
        if (!english)
        {
            return;
        }

        try
        {
            harmony = new Harmony("calsalia.flowey.language");
            Type dialogueType = AccessTools.TypeByName("BelbeZa.Flowey.FloweyPixelDialogue");
            Type itemType = AccessTools.TypeByName("BelbeZa.Flowey.FloweyItem");
            Type pluginType = AccessTools.TypeByName("BelbeZa.Flowey.FloweyPlugin");
            // Throwing here sends control to the catch before any patch exists, so nothing is
            // changed.
            if (dialogueType == null || itemType == null || pluginType == null)
            {
                throw new Exception("FLOWEY types not found");
            }

            // This must precede the SetDialogue patch, because Harmony runs the transpiler while
            // Patch executes and SwapDialogue compares call operands with this value.
            addLine = AccessTools.Method(dialogueType, "AddLine");
            var stringsPatch = new HarmonyMethod(
                typeof(FloweyLanguagePlugin).GetMethod(
                    "SwapStrings", BindingFlags.NonPublic | BindingFlags.Static));
            var dialoguePatch = new HarmonyMethod(
                typeof(FloweyLanguagePlugin).GetMethod(
                    "SwapDialogue", BindingFlags.NonPublic | BindingFlags.Static));
            // SetDialogue gets the layout and text transpiler. AddLine and the methods below get
            // only the literal swap.
            harmony.Patch(
                AccessTools.Method(dialogueType, "SetDialogue"),
                transpiler: dialoguePatch);
            harmony.Patch(addLine, transpiler: stringsPatch);

            // Methods whose type or name is not found come back null here, and the loop skips
            // them.
            MethodInfo[] extra =
            {
                AccessTools.Method(pluginType, "TryHandleF7TestSpawn"),
                AccessTools.Method(
                    AccessTools.TypeByName("BelbeZa.Flowey.FloweyNativeScanCaptionPatch"),
                    "CanRender"),
                AccessTools.Method(
                    AccessTools.TypeByName("BelbeZa.Flowey.FloweyNativeScanCaptionPatch"),
                    "Postfix"),
                AccessTools.Method(
                    AccessTools.TypeByName("BelbeZa.Flowey.FloweyOmegaCadaverVariant"),
                    "EnsureOmegaScanNode")
            };
            foreach (MethodInfo method in extra)
            {
                if (method != null)
                {
                    harmony.Patch(method, transpiler: stringsPatch);
                }
            }

            // The atlas is looked for in an Assets subfolder first, then beside the plugin DLL. If
            // neither exists, ReadAllBytes throws and the catch restores Korean.
            string pluginDirectory =
                Path.GetDirectoryName(typeof(FloweyLanguagePlugin).Assembly.Location);
            string atlasPath = Path.Combine(
                pluginDirectory,
                "Assets",
                "FloweyPixelGlyphs_en.png");
            if (!File.Exists(atlasPath))
            {
                atlasPath = Path.Combine(pluginDirectory, "FloweyPixelGlyphs_en.png");
            }

            // The 2x2 size is only a starting value; LoadImage resizes the texture to the PNG's
            // dimensions.
            var atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(atlas, File.ReadAllBytes(atlasPath), false))
            {
                throw new Exception("English glyph atlas could not be loaded");
            }

            // Point filtering keeps glyph pixels sharp instead of blending neighbours. Clamp stops
            // sampling at the edges from wrapping to the opposite side.
            atlas.filterMode = FilterMode.Point;
            atlas.wrapMode = TextureWrapMode.Clamp;
            FieldInfo atlasField = AccessTools.Field(pluginType, "PixelGlyphAtlas");
            if (atlasField == null)
            {
                throw new Exception("PixelGlyphAtlas field not found");
            }

            // The null instance works only because the field is static; the mod's own code then
            // reads this atlas.
            atlasField.SetValue(null, atlas);

            // Translates the array in place, so code already holding the array sees the English
            // text. A missing field, a non-array value or a null entry is skipped. Entries with no
            // Map key stay Korean.
            FieldInfo linesField = AccessTools.Field(itemType, "DialogueLines");
            if (linesField != null)
            {
                string[] lines = linesField.GetValue(null) as string[];
                if (lines != null)
                {
                    for (int index = 0; index < lines.Length; index++)
                    {
                        string translated;
                        if (lines[index] != null &&
                            Map.TryGetValue(lines[index], out translated))
                        {
                            lines[index] = translated;
                        }
                    }
                }
            }

            Logger.LogInfo("FLOWEY English dialogue, scan text and pixel font enabled.");
        }
        catch (Exception error)
        {
            // The failure is logged, and every patch under this Harmony id is removed. An error
            // while unpatching is swallowed so Awake still returns normally.
            Logger.LogError("FLOWEY English could not be enabled; Korean stays: " + error);
            try
            {
                if (harmony != null)
                {
                    harmony.UnpatchSelf();
                }
            }
            catch
            {
                // Nothing useful can be done here.
            }
        }
    }

    /// <summary>
    /// A lazy pass: each ldstr whose text is a Map key gets its English value, and every
    /// instruction is yielded in order. Unmatched literals and all other instructions pass through
    /// unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> SwapStrings(
        IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Ldstr &&
                instruction.operand is string text &&
                Map.TryGetValue(text, out string english))
            {
                instruction.operand = english;
            }

            yield return instruction;
        }
    }

    /// <summary>
    /// Matches every form that pushes an int32 constant. Ldc_I4_0 through Ldc_I4_8 have consecutive
    /// opcode values, so a range check covers all nine.
    /// </summary>
    private static bool IsLdcI4(CodeInstruction c)
    {
        return c.opcode == OpCodes.Ldc_I4 ||
            c.opcode == OpCodes.Ldc_I4_S ||
            c.opcode == OpCodes.Ldc_I4_M1 ||
            (c.opcode.Value >= OpCodes.Ldc_I4_0.Value &&
             c.opcode.Value <= OpCodes.Ldc_I4_8.Value);
    }

    /// <summary>
    /// Rewrites SetDialogue in two passes over one list. The first finds each AddLine call, picks
    /// the Chunk for the first known literal pushed since the previous call, and overwrites that
    /// call's constant arguments. The second swaps the literals to English.
    /// </summary>
    private static IEnumerable<CodeInstruction> SwapDialogue(
        IEnumerable<CodeInstruction> instructions)
    {
        // The instructions are materialised because both passes walk them and the layout pass
        // edits by index.
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);

        // Geometry first: it needs the Korean literals intact.
        int scanned = 0;
        int patchedGeometry = 0;
        // Only direct calls to the stored AddLine method are handled; every other instruction is
        // skipped.
        for (int index = 0; index < code.Count; index++)
        {
            if (code[index].opcode != OpCodes.Call || !object.Equals(code[index].operand, addLine))
            {
                continue;
            }

            Chunk chunk = null;
            // The search starts just after the previous AddLine call, so a call sees only literals
            // pushed for it. The first Chunks key found wins; for example, "플라위." gives Offset 11,
            // Y -0.034 and highlight 0 for 6.
            for (int back = scanned; back < index; back++)
            {
                string text = code[back].operand as string;
                if (code[back].opcode == OpCodes.Ldstr && text != null && Chunks.TryGetValue(text, out chunk))
                {
                    break;
                }
            }

            // The shape must match before anything is written: an int at -9, three floats at -8 to
            // -6, and ints at -5 and -4. The index >= 10 test keeps index - 9 inside the list. On
            // any mismatch, this call's layout stays as it is, but its text is still swapped
            // below.
            if (chunk != null && index >= 10 &&
                IsLdcI4(code[index - 9]) &&
                code[index - 8].opcode == OpCodes.Ldc_R4 &&
                code[index - 7].opcode == OpCodes.Ldc_R4 &&
                code[index - 6].opcode == OpCodes.Ldc_R4 &&
                IsLdcI4(code[index - 5]) &&
                IsLdcI4(code[index - 4]))
            {
                // The opcode is forced to Ldc_I4 because the short forms carry no operand or only
                // a signed byte. Ldc_I4 takes a full int, so values such as -1 or 11 emit
                // correctly.
                code[index - 9].opcode = OpCodes.Ldc_I4;
                code[index - 9].operand = chunk.Offset;
                // These are already Ldc_R4, so only their float operands change.
                code[index - 8].operand = chunk.Y;
                code[index - 7].operand = chunk.W;
                code[index - 6].operand = chunk.H;
                code[index - 5].opcode = OpCodes.Ldc_I4;
                code[index - 5].operand = chunk.HlStart;
                code[index - 4].opcode = OpCodes.Ldc_I4;
                code[index - 4].operand = chunk.HlCount;
                patchedGeometry++;
            }

            // The window always advances, even when nothing matched, so the next call never reuses
            // this call's literals.
            scanned = index + 1;
        }

        // Text second.
        foreach (CodeInstruction instruction in code)
        {
            // This runs after the layout pass, because Chunks is keyed by the Korean text this
            // replaces.
            if (instruction.opcode == OpCodes.Ldstr &&
                instruction.operand is string line &&
                Map.TryGetValue(line, out string english))
            {
                instruction.operand = english;
            }
        }

        // The count covers only calls whose argument shape matched and that had a Chunk. A lower
        // count than expected means some calls kept their Korean layout.
        Log?.LogInfo("FLOWEY English: dialogue layout patched for " + patchedGeometry +
            " lines.");
        // The edited list is returned, and Harmony emits it as the new method body.
        return code;
    }
}
