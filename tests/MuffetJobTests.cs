/*
 * End-to-end checks of Muffet's mod, run by scripting the host and matching its console. Settings
 * are written before a run, either Muffet's own or UnderCompany's, which Muffet's log shows it
 * takes over. Near stages the usual encounter, and the test-hotkey setting enables the Ctrl+F keys
 * that spawn and clear objects. Random tea effects are handled by reading which effect the server
 * accepted and then checking that effect's own outcome.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// MuffetMod: each job through the host, as a user would see it.
public class MuffetJobTests
{
    /// <summary>
    /// Config GUID under which Muffet's settings file is written and read.
    /// </summary>
    const string Guid = "raldabex.Muffet";
    // Through the test menu she stands 5 m ahead, facing the player, who then steps up to 2 m.
    const string Near = "land;spawn-enemy Muffet;wait 2;move 0 0 3;look 0 0;";

    /// <summary>
    /// New game folder whose Muffet config holds only the given text.
    /// </summary>
    static string Game(string muffetConfig)
    {
        string game = HostRun.NewGameFolder();
        HostRun.WriteConfig(game, Guid, muffetConfig);
        return game;
    }

    /// <summary>
    /// Game folder with the testing hotkeys turned on, needed by every run that presses Ctrl+F
    /// keys.
    /// </summary>
    static string Hotkeys() => Game("[Testing]\nEnableHotkeys = true\n");

    [Fact]
    public void Enemy_donut_and_tea_register_with_lethallib_at_load()
    {
        // An empty script only loads and quits, so this checks load-time registration.
        string output = HostRun.Run("");
        Assert.Contains("[Info   :LethalLib] Registered enemy Muffet (rarity 25, bestiary \"muffet\")", output);
        Assert.Contains("Registered scrap Spider Donut (rarity 0) from MuffetMod", output);
        Assert.Contains("Registered scrap Muffet's Hot Tea (rarity 0) from MuffetMod", output);
        Assert.Contains("Muffet runtime GLB loader and EnemyType registered (MUFFET_07) version 0.76.5.", output);
    }

    [Fact]
    public void Landing_rolls_the_round_chance_that_undercompany_sets()
    {
        string game = HostRun.NewGameFolder();
        // With UnderCompany at 100%, Muffet takes that chance over. The roll of 61.98 is below
        // 100, so the spawn is allowed.
        HostRun.WriteConfig(game, "UnderCompany", "[4. Muffet]\nSpawnChancePercent = 100\n");
        string output = HostRun.Run("land;wait 1", game);
        Assert.Contains("raldabex.Muffet Spawn.RoundChancePercent = 100", output);
        Assert.Contains("[MuffetChance70] ONE_ROLL moon=ExperimentationLevel chance=100% rolled=61.98% allowed=True weight=25", output);
        Assert.Contains("[game] spawned enemy Muffet at (30.00, 0.00, 30.00)", output);
    }

    [Fact]
    public void Spawn_faces_open_space_builds_the_web_and_places_one_donut_away()
    {
        // Spawned facing the facility wall 3 m ahead, with a smaller web.
        string output = HostRun.Run("land;spawn-enemy Muffet 35 0 52;wait 2;status", Game("[Web]\nRadiusMeters = 8\n"));
        // Only 2.8 m is clear in front, so she turns to yaw 113, where 15 m is open.
        Assert.Contains("Spawn facing: front clear 2.8m -> yaw 113 (best open 15.0m)", output);
        Assert.Contains("[MuffetWeb] CENTRAL FLOOR WEB + HIGH DIAGONAL SILK: radius=8.0m", output);
        // Exactly one donut pickup per spawn.
        Assert.Single(output.Split('\n'), l => l.Contains("[MuffetDonut] Spawned pickup at") && l.Contains("item=Spider Donut"));
        Assert.Contains("enemies: Muffet state 0 at (35.00, 0.00, 52.00)", output);
    }

    [Fact]
    public void Trades_need_an_item_refuse_cheap_ones_and_count_a_valuable_one_as_half()
    {
        // The first E comes with empty hands. The second offers a Boombox worth 0, which is
        // refused. After 3 s a figurine is offered and accepted.
        string output = HostRun.Run(Near + "key E;spawn-item Boombox;grab;key E;tree Muffet_Trade_Rejection;wait 3;"
            + "spawn-item SansFigurineItem;grab;key E;tree Muffet_Happy_Heart_0;tree Donation;status");
        Assert.Contains("[tip] Muffet / You're not holding anything.", output);
        Assert.Contains("[MuffetTrade] REJECT item=Boombox, value=0", output);
        Assert.Contains("[sound] Muffet_Reject", output);
        Assert.Contains("TRADE_REACTION: You don't understand", output);
        Assert.Contains("[tree] Muffet_Trade_Rejection at (0.00, 2.85, 5.00) rot (0.00, 180.00, 0.00) [TextMesh(\"!!!\")]", output);
        // A donation worth at least 50 counts as one of two, shown as 1/2.
        Assert.Contains("[MuffetTrade] accepted >=50 donation 1/2", output);
        Assert.Contains("GLB CLIP #5 START: Enraged_EyesRed_6Arms", output);
        Assert.Contains("[sound] Muffet_AcceptLaugh", output);
        Assert.Contains("TRADE_REACTION: Yes, this is it~", output);
        Assert.Contains("[tree] Muffet_Happy_Heart_0 at", output);
        Assert.Contains("[SpriteRenderer(on,seen by PlayerCamera)]", output);
        Assert.Contains("[TextMesh(\"1/2\")]", output);
        // The refused Boombox stays in slot 0, and the current slot 1 is empty because the
        // figurine was given.
        Assert.Contains("slots: [0 Boombox (value 0)] [1* -]", output);
    }

    [Fact]
    public void Donut_pays_at_once_and_the_tea_in_hand_sends_her_away()
    {
        // The grab at (30, 0, 30) must pick up the spider donut, since the trade back at 3 m
        // accepts one. The tea is grabbed after 6 s, and 5 s later she and her web are gone.
        string output = HostRun.Run(Near + "move 30 0 30;grab;move 0 0 3;key E;wait 6;grab;wait 5;tree MuffetEnemy;tree Muffet_BunkerSpiderWeb;status");
        Assert.Contains("[MuffetTrade40] SERVER_ACCEPT spider donut", output);
        Assert.Contains("[sound] Muffet_TeaPour", output);
        Assert.Contains("[MuffetTrade] Tea spawned with random value", output);
        // The silk fades only after the tea is confirmed in the inventory.
        Assert.Contains("REWARD_CONFIRMED tea in inventory; fading silk 3.6s.", output);
        Assert.Contains("[tree] no object named MuffetEnemy", output);
        Assert.Contains("[tree] no object named Muffet_BunkerSpiderWeb", output);
        Assert.Contains("held: Muffet's Hot Tea (value", output);
    }

    [Fact]
    public void Shovel_hits_anger_transform_and_finally_kill_her()
    {
        // After the first contact the player climbs out of her reach (1.8 m up) and strikes down.
        string strike = "hit;wait 0.5;";
        // Two hits within reach anger her. Five more from 1.8 m up, looking down 60 degrees, take
        // her spider HP to 0 of 5, and the web goes with her.
        string output = HostRun.Run(Near + "spawn-item Shovel;grab;" + strike + "hit;wait 3.5;move 0 1.8 3;look 0 60;"
            + string.Concat(Enumerable.Repeat(strike, 5)) + "wait 2;tree Muffet_BunkerSpiderWeb");
        Assert.Contains("SHOVEL HIT 1/2", output);
        Assert.Contains("TRADE_REACTION: Just what do you think", output);
        Assert.Contains("SHOVEL HIT 2/2", output);
        Assert.Contains("[game] Player #0 fear level 1.15", output);
        Assert.Contains("SPIDER_STEPS_STARTED", output);
        // She lands one 90-damage blow before the climb, leaving the player at 10 health.
        Assert.Contains("[game] Player #0 took 90 damage (Unknown), health 10", output);
        Assert.Contains("SPIDER HP 0/5", output);
        Assert.Contains("[tree] no object named Muffet_BunkerSpiderWeb", output);
    }

    [Fact]
    public void Drinking_the_tea_rolls_an_effect_that_wears_off()
    {
        // Hotkey F8 spawns a tea, the player moves 1 m and grabs it, and takes 40 damage to stand
        // at 60. Hold-use drinks it, and 91 s lets any timed effect run out.
        string output = HostRun.Run("land;spawn-item SansFigurineItem;grab;key F8 ctrl;move 0 0 1;grab;damage 40;wait 0.5;hold-use 2.5;wait 91;status", Hotkeys());
        Assert.Contains("[sound] Muffet_TeaDrink", output);
        // The effect is random, so the test reads which one the server accepted and checks that
        // one.
        string effect = Regex.Match(output, @"SERVER_ACCEPT effect=(\w+)").Groups[1].Value;
        Assert.Contains("EFFECT_START " + effect, output);
        // Six effects count as lucky, and every other one gets the unlucky toast.
        bool good = new[] { "SpeedUp", "StaminaUp", "ShovelPlusOne", "ScrapLighter", "Heal30", "PriceUp" }.Contains(effect);
        Assert.Contains("Effect toast: " + (good ? "Lucky!" : "Unlucky!"), output);
        Assert.Contains("slots: [0 샌즈 피규어", output);
        // From 60 health, Hurt30 logs the 30 damage, and Heal30 syncs 90.
        if (effect == "Hurt30") Assert.Contains("took 30 damage", output);
        else if (effect == "Heal30") Assert.Contains("[MuffetTea66] HEAL_SYNC hp=90", output);
        else if (effect.StartsWith("Price"))
        {
            // Price effects must change the price: PriceUp raises it, and the other price effect
            // lowers it.
            Match price = Regex.Match(output, @"\[MuffetTea65\] PRICE_SYNC netId=\d+ from=(\d+) to=(\d+)");
            Assert.Equal(effect == "PriceUp", int.Parse(price.Groups[2].Value) > int.Parse(price.Groups[1].Value));
            Assert.NotEqual(price.Groups[1].Value, price.Groups[2].Value);
        }
        else
        {
            Assert.Contains("Effect toast: The tea's effect wore off.", output);
            // A timed effect must end with the plain values at 60 health.
            Assert.Contains("health 60 alive speed 4.60 weight 1.040", output);
        }
        // Six teas drunk in her web, so one of them is nearly sure to be timed: after it wears off there,
        // stepping out of the web gives the plain speed back.
        output = HostRun.Run("land;spawn-enemy Muffet 35 0 35;wait 1;move 35 0 25;"
            + string.Concat(Enumerable.Repeat("key F8 ctrl;grab;wait 0.5;hold-use 2.5;wait 91;", 6)) + "move 0 0 0;frames 2;status", Hotkeys());
        // Back at the origin, outside the web, the speed is the plain 4.60 again.
        Assert.Matches(@"at \(0\.00, 0\.00, 0\.00\) health \d+ alive speed 4\.60", output);
        // A tilted or dizzy view levels out again when it wears off. About one tea in five rolls one, unseeded,
        // so up to three runs of fifteen teas until one did.
        string rolled = "SERVER_ACCEPT effect=(TiltedView45|TZPDizzy)";
        output = "";
        // Stops as soon as one run rolls a view effect, after at most three runs of fifteen teas.
        for (int run = 0; run < 3 && !Regex.IsMatch(output, rolled); run++)
            output = HostRun.Run("land;" + string.Concat(Enumerable.Repeat("key F8 ctrl;grab;wait 0.5;hold-use 2.5;wait 91;", 15)) + "tree PlayerCamera", Hotkeys());
        Assert.Matches(rolled, output);
        // The roll effect is disabled again, and the camera is back at its plain position.
        Assert.Contains("[tree] PlayerCamera at (0.00, 1.60, 0.00) [Camera, CameraRollEffect(disabled)]", output);
    }

    [Fact]
    public void Web_slows_the_walker_and_greets_them_by_her_mood()
    {
        // The other player angers her while this one is still outside the web.
        string output = HostRun.Run("clients 1;land;spawn-enemy Muffet 35 0 35;as 1 move 35 0 32;as 1 look 0 0;as 1 spawn-item Shovel;as 1 grab;as 1 hit;wait 1;"
            + "move 35 0 25;frames 1;move 35 0 25.1;frames 1;status");
        // Player 1's hit has already angered her, so the walker entering the web hears the
        // first-entry sound and an angry greeting.
        Assert.Contains("[sound] Muffet_WebFirst", output);
        Assert.Contains("[MuffetDialogue] START: mood=Angry, 4 lines", output);
        Assert.Contains("[sound] Muffet_WebWalk", output);
        // A 0.1 m step inside the web plays the walk sound, and speed drops to 2.02 from the plain
        // 4.60.
        Assert.Contains("at (35.00, 0.00, 25.10) health 100 alive speed 2.02", output);
    }

    [Fact]
    public void She_blinks_turns_to_a_player_beside_her_and_scares_them_on_sight()
    {
        // The player stands 3 m to her side at (38, 0, 35), so she must turn to face them.
        string output = HostRun.Run("land;spawn-enemy Muffet 35 0 35;move 38 0 35;wait 3");
        Assert.Contains("[Muffet] GLB Idle_6Arms_Breathing started on spawned actor", output);
        Assert.Contains("[MuffetGLB] Source-skin runtime attached; original vertices=3 bones=20", output);
        Assert.Contains("[MuffetBlink] ORIGINAL face morphs bound", output);
        Assert.Contains("[MuffetIdle] Rig ready: shoulders/elbows=6/6, GLB clip loaded=True", output);
        // A 90-degree turn, matching the player's spot straight to her side.
        Assert.Contains("[MuffetTurn71] Turning toward player Player #0 (90 deg)", output);
        Assert.Contains("[sound] Muffet_FirstSight", output);
        Assert.Contains("[game] Player #0 fear level 1.00", output);
    }

    [Fact]
    public void Debug_hotkeys_spawn_show_and_clear()
    {
        // With hotkeys enabled, the presses go through the dev menu, spawning, the overlay and a
        // tea, and F9 then clears them.
        string output = HostRun.Run("land;key F6 ctrl;move 30 0 27;key F6 ctrl;key F10 ctrl;key F8 ctrl;key F9 ctrl;wait 1;status", Hotkeys());
        Assert.Contains("[MUFFET DEV] Muffet added to indoor enemy test dropdown.", output);
        Assert.Contains("[tip] Muffet TEST / Enter the facility (or dev TestRoom) to spawn Muffet.", output);
        Assert.Contains("[tip] Muffet TEST / Muffet spawned; web radius 20m.", output);
        Assert.Contains("[screen] overlay box: MUFFET TEST (MUFFET_07)", output);
        Assert.Contains("credits) spawned in front of the player.", output);
        // F9 removes the two objects the hotkeys spawned, so no enemy remains.
        Assert.Contains("[tip] Muffet TEST / Removed 2 hotkey-spawned objects.", output);
        Assert.Contains("enemies: none", output);
    }

    [Fact]
    public void Ship_save_keeps_the_tea_and_the_donut_is_ready_to_pick_up()
    {
        // The tea spawned by F8 is saved before Muffet appears. The player then walks near her
        // donut and scans it.
        string output = HostRun.Run("land;key F8 ctrl;wait 1;save;spawn-enemy Muffet;wait 2;move 35 0 42;scan", Hotkeys());
        Assert.Contains("[MuffetSave62] VANILLA_SAVE_ITEM", output);
        Assert.Contains("inside=True room=True elevator=True held=False", output);
        // One tea dropped inside and one saved id means the hotkey tea is in the ship save.
        Assert.Contains("droppedInside=1 savedIds=1 slot=LCSaveFile1", output);
        Assert.Contains("[MuffetDonut] Client pickup ready: network=True; grabbable=True; factory=True; solidCollider=True; value=50", output);
        Assert.Contains("[scan] Muffet's Favorite Donut | Value: $50", output);
    }

    [Fact]
    public void Ship_save_in_orbit_before_the_first_landing_keeps_the_tea()
    {
        // The tea is saved while still in orbit, before any landing, and must not be logged as
        // missing from allItemsList.
        string output = HostRun.Run("spawn-item Muffet's_Hot_Tea 0 0 1;save");
        Assert.Contains("droppedInside=1 savedIds=1 slot=LCSaveFile1", output);
        Assert.DoesNotContain("Tea is NOT in allItemsList", output);
    }

    [Fact]
    public void Undercompany_language_reaches_her_texts_on_the_next_start()
    {
        // Only UnderCompany's language is set here, and Muffet's own config is not written.
        string game = HostRun.NewGameFolder();
        HostRun.WriteConfig(game, "UnderCompany", "[1. Language]\nLanguage = Korean\n");
        // The first start copies the language into Muffet's settings and writes it to her config
        // file.
        Assert.Contains("raldabex.Muffet Language.Language = Korean", HostRun.Run("", game));
        Assert.Contains("Language = Korean", File.ReadAllText(HostRun.ConfigFile(game, Guid)));
        // The second start on the same folder uses Korean, and the scan shows her Korean name.
        string output = HostRun.Run(Near + "scan", game);
        Assert.Contains("[MuffetLang76] Language setting=Korean -> Korean", output);
        Assert.Contains("[scan] 머펫 | Muffet", output);
    }
}
