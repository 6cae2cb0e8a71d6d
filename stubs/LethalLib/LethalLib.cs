// Small working replacement of LethalLib: the "evaisa.lethallib" plug-in, network prefabs and the scrap
// registry, which records and logs each registration with the calling assembly's name as its mod name. When the
// game starts, the registered items join the game's item list; when the round's level is set up, registered
// scrap joins its spawn list with its current rarity.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.2")]
    public partial class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            var harmony = new Harmony("evaisa.lethallib");
            harmony.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.LoadNewLevel)),
                prefix: new HarmonyMethod(typeof(Modules.Items), nameof(Modules.Items.JoinLevel)));
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Start"),
                prefix: new HarmonyMethod(typeof(Modules.Items), nameof(Modules.Items.JoinItemsList)));
            Logger.LogInfo("LethalLib stand-in ready");
        }
    }
}

namespace LethalLib.Modules
{
    public static partial class Levels
    {
        /// <summary>
        /// Only None and All are declared here, while LethalLib's LevelTypes also names each moon,
        /// so flags cannot single out a level in this stub.
        /// </summary>
        [System.Flags]
        public enum LevelTypes { None = 1, All = ~0 }
    }

    public static partial class Enemies
    {
        static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("LethalLib");
        public enum SpawnType { Default, Daytime, Outside }

        public partial class SpawnableEnemy
        {
            public EnemyType enemy;
            public int rarity;
            public SpawnType spawnType;
            public string modName;
            public TerminalNode terminalNode;
            public TerminalKeyword infoKeyword;
        }

        public static List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, SpawnType spawnType, TerminalNode infoNode = null, TerminalKeyword infoKeyword = null)
        {
            spawnableEnemies.Add(new SpawnableEnemy { enemy = enemy, rarity = rarity, spawnType = spawnType, terminalNode = infoNode, infoKeyword = infoKeyword,
                modName = Assembly.GetCallingAssembly().GetName().Name });
            Log.LogInfo($"Registered enemy {enemy.enemyName} (rarity {rarity}, bestiary \"{infoKeyword?.word}\")");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, TerminalNode infoNode = null, TerminalKeyword infoKeyword = null)
        {
            spawnableEnemies.Add(new SpawnableEnemy { enemy = enemy, rarity = rarity, spawnType = enemy.isOutsideEnemy ? SpawnType.Outside : SpawnType.Default,
                terminalNode = infoNode, infoKeyword = infoKeyword, modName = Assembly.GetCallingAssembly().GetName().Name });
            Log.LogInfo($"Registered enemy {enemy.enemyName} (rarity {rarity}, bestiary \"{infoKeyword?.word}\")");
        }

        /// <summary>
        /// Every registered enemy joins every level, because neither RegisterEnemy overload stores
        /// levelFlags. LethalLib adds an enemy only to levels whose type matches its flags.
        /// </summary>
        internal static void JoinLevel(SelectableLevel level)
        {
            foreach (var e in spawnableEnemies)
            {
                var list = e.spawnType == SpawnType.Outside ? level.OutsideEnemies : e.spawnType == SpawnType.Daytime ? level.DaytimeEnemies : level.Enemies;
                list.RemoveAll(s => s.enemyType == e.enemy);
                list.Add(new SpawnableEnemyWithRarity(e.enemy, e.rarity));
            }
        }
    }

    public static partial class NetworkPrefabs
    {
        static GameObject container;

        // A prefab lives under an inactive container, so it never runs until instantiated; it is
        // hidden and not saved (HideAndDontSave), which its clones inherit.
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (container == null) { container = new GameObject("LethalLib network prefabs"); container.SetActive(false); }
            var prefab = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
            prefab.transform.SetParent(container.transform, false);
            // The prefab is only created here. LethalLib also registers each prefab it creates as
            // a network prefab.
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }

    public static partial class Items
    {
        static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("LethalLib");
        public partial class ScrapItem
        {
            public Item item;
            public string modName;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
            public Dictionary<Levels.LevelTypes, int> levelRarities = new Dictionary<Levels.LevelTypes, int>();
            public Dictionary<string, int> customLevelRarities = new Dictionary<string, int>();
        }

        public static List<ScrapItem> scrapItems = new List<ScrapItem>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags)
        {
            var entry = new ScrapItem { item = spawnableItem, modName = Assembly.GetCallingAssembly().GetName().Name, rarity = rarity, spawnLevels = levelFlags };
            entry.levelRarities[levelFlags] = rarity;
            scrapItems.Add(entry);
            Log.LogInfo($"Registered scrap {spawnableItem.itemName} (rarity {rarity}) from {entry.modName}");
        }

        /// <summary>
        /// The rarity set for All applies to every level, and spawnLevels is ignored. LethalLib
        /// adds scrap only to levels matching its flags, each with that level's rarity.
        /// </summary>
        internal static void JoinLevel(SelectableLevel newLevel)
        {
            Enemies.JoinLevel(newLevel);
            foreach (var entry in scrapItems)
            {
                int rarity = entry.levelRarities.TryGetValue(Levels.LevelTypes.All, out int r) ? r : entry.rarity;
                newLevel.spawnableScrap.RemoveAll(s => s.spawnableItem == entry.item);
                newLevel.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = entry.item, rarity = rarity });
            }
        }

        // The game's start: registered scrap joins the game's item list, before any save or load.
        internal static void JoinItemsList(StartOfRound __instance)
        {
            var all = __instance.allItemsList.itemsList;
            foreach (var entry in scrapItems)
                if (!all.Contains(entry.item)) all.Add(entry.item);
        }
    }
}
