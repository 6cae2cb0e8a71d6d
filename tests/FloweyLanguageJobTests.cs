/*
 * Runs the FLOWEY host with and without FloweyLanguage settings and checks which language the
 * dialogue, tips and scan texts come out in. Korean() prepares a game folder whose
 * calsalia.flowey.language config asks for Korean. The other runs use the default, which the log
 * shows as Auto resolving to English. Blips counts the flower's 0.95-volume sounds, so the number
 * of typed blips tells the two first lines apart.
 */
using System.IO;
using System.Linq;
using Xunit;

// FloweyLanguage: each job through the host, as a user would see it.
public class FloweyLanguageJobTests
{
    static string Korean()
    {
        string game = HostRun.NewGameFolder();
        HostRun.WriteConfig(game, "calsalia.flowey.language", "[General]\nLanguage = Korean\n");
        return game;
    }

    /// <summary>
    /// With FirstLine, English gives 6 blips and Korean 4.
    /// </summary>
    static int Blips(string output) => output.Split('\n').Count(l => l.Contains("on BelbeZa_FLOWEY_Item(Clone) volume 0.95"));

    // The first line types itself out: "Howdy!" in English, "반가워." in Korean.
    const string FirstLine = "spawn-item FLOWEY 0 0 2;wait 1.2;move 0 0 -10;look 0 30;key F7;wait 0.2;";

    [Fact]
    public void English_swaps_dialogue_tips_and_scan_texts_and_loads_the_english_font()
    {
        string output = HostRun.Run(FirstLine + "move 0 0 -6.5;scan");
        Assert.Contains("FLOWEY language setting=Auto -> English", output);
        Assert.Contains("FLOWEY English: dialogue layout patched for 29 lines.", output);
        Assert.Contains("FLOWEY English dialogue, scan text and pixel font enabled.", output);
        Assert.Equal(6, Blips(output));
        Assert.Contains("[tip] FLOWEY TEST / F7: Flowey spawned at the aimed position.", output);
        Assert.Contains("[scan] FLOWEY | Value: $", output);
        Assert.Contains(" | A friendly yellow flower! (type 2", output);
        Assert.DoesNotContain("no usable Korean font", output);
    }

    [Fact]
    public void Korean_patches_nothing()
    {
        string output = HostRun.Run(FirstLine, Korean());
        Assert.Contains("FLOWEY language setting=Korean -> Korean", output);
        Assert.DoesNotContain("FLOWEY English", output);
        Assert.Equal(4, Blips(output));
        Assert.Contains("[tip] FLOWEY TEST / F7: 플라위가 조준 위치에 생성되었습니다.", output);
    }

    [Fact]
    public void A_missing_english_font_removes_the_patches_and_korean_stays()
    {
        // The font file is moved back in finally, so a failing run still leaves the plug-in folder
        // whole for the other tests.
        string font = Path.Combine(Path.GetDirectoryName(HostRun.HostDll), "BepInEx", "plugins", "FloweyLanguage", "Assets", "FloweyPixelGlyphs_en.png");
        File.Move(font, font + ".away");
        string output;
        try { output = HostRun.Run(FirstLine); }
        finally { File.Move(font + ".away", font); }
        Assert.Contains("FLOWEY English could not be enabled; Korean stays: System.IO.FileNotFoundException", output);
        Assert.Equal(4, Blips(output));
        Assert.Contains("[tip] FLOWEY TEST / F7: 플라위가 조준 위치에 생성되었습니다.", output);
    }

    /// <summary>
    /// The first start copies the UnderCompany language into the FLOWEY config but still resolves
    /// Auto to English. Only the second start reads Korean.
    /// </summary>
    [Fact]
    public void UnderCompany_language_reaches_flowey_at_the_next_start()
    {
        string game = HostRun.NewGameFolder();
        HostRun.WriteConfig(game, "UnderCompany", "[1. Language]\nLanguage = Korean\n");
        string first = HostRun.Run("", game);
        Assert.Contains("calsalia.flowey.language General.Language = Korean", first);
        Assert.Contains("FLOWEY language setting=Auto -> English", first);
        Assert.Contains("FLOWEY language setting=Korean -> Korean", HostRun.Run("", game));
    }
}
