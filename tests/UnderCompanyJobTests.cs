/*
 * Checks that the umbrella config is written with all five sections, that its values reach each
 * mod (scrap weights, spawn settings, language) and that a missing mod gives one warning. Each run
 * uses a fresh game folder or the default one, and a second run reads what the first one wrote.
 */
using System.IO;
using Xunit;

// UnderCompany: each job through the host, as a user would see it.
public class UnderCompanyJobTests
{
    [Fact]
    public void Settings_file_is_written_and_a_changed_value_is_read_on_the_next_start()
    {
        string game = HostRun.NewGameFolder();
        // An empty script just starts and stops the host, which is enough to write the settings
        // file.
        HostRun.Run("", game);
        string cfg = File.ReadAllText(HostRun.ConfigFile(game, "UnderCompany"));
        foreach (string section in new[] { "[1. Language]", "[2. Flowey]", "[3. Sans]", "[4. Muffet]", "[5. Napstablook]" })
            Assert.Contains(section, cfg);
        Assert.Contains("# Acceptable values: Auto, Korean, English", cfg);
        // These comment lines show the config describes the allowed language values and the 0 to
        // 100 range.
        Assert.Contains("# Acceptable value range: From 0 to 100", cfg);

        // Replace changes every occurrence of SpawnWeight = 5 in the file, and the next run must
        // show Flowey at 7.
        File.WriteAllText(HostRun.ConfigFile(game, "UnderCompany"), cfg.Replace("SpawnWeight = 5", "SpawnWeight = 7"));
        Assert.Contains("FLOWEY scrap weight = 7", HostRun.Run("", game));
    }

    [Fact]
    public void Scrap_weight_is_zero_for_a_disabled_mod()
    {
        string game = HostRun.NewGameFolder();
        HostRun.WriteConfig(game, "UnderCompany", "[3. Sans]\nEnabled = false\n");
        string output = HostRun.Run("", game);
        // Turning off Sans leaves Flowey at its weight of 5 and sets the figurine's weight to 0.
        Assert.Contains("FLOWEY scrap weight = 5 (1 item)", output);
        Assert.Contains("SansFigurine scrap weight = 0 (1 item)", output);
    }

    [Fact]
    public void Spawn_settings_are_handed_on_to_each_loaded_mod()
    {
        string output = HostRun.Run("");
        // No raldabex mod may report a setting that was not applied.
        Assert.DoesNotContain("setting not applied: raldabex", output);
        Assert.Contains("raldabex.Muffet Spawn.RoundChancePercent = 12", output);
        Assert.Contains("raldabex.NapstablookMonster Spawn.EnableNaturalSpawn = True", output);
        Assert.Contains("Chainloader startup complete", output);
    }

    [Fact]
    public void Language_is_handed_on_to_each_mod_or_warned_once()
    {
        string output = HostRun.Run("");
        Assert.Contains("calsalia.flowey.language General.Language = Auto", output);
        // In the same default run, the Flowey mod is handed Auto while the Sans mod is handed
        // English.
        Assert.Contains("cyvatix.sans.figurine.scrap General.Language = English", output);

        string game = HostRun.NewGameFolder();
        HostRun.WriteConfig(game, "UnderCompany", "[1. Language]\nLanguage = Korean\n");
        HostRun.Run("", game);
        Assert.Contains("Language = Korean", File.ReadAllText(HostRun.ConfigFile(game, "cyvatix.sans.figurine.scrap")));

        // The host runs without the Muffet DLL, so only the Muffet hand-off fails. That gives
        // exactly one warning, which names the missing mod.
        output = HostRun.Run("", hostDir: HostRun.HostWithout("BepInEx/plugins/MuffetMod/MuffetMod.dll"));
        Assert.Single(output.Split('\n'), l => l.Contains("setting not applied"));
        Assert.Contains("[Warning:UnderCompany] Muffet setting not applied: raldabex.Muffet not loaded", output);
    }
}
