// Small working replacement of LethalLib: the "evaisa.lethallib" plug-in and the scrap registry, which
// records each registration with the calling assembly's name as its mod name.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.2")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => Logger.LogInfo("LethalLib stand-in ready");
    }
}

namespace LethalLib.Modules
{
    public static class Levels
    {
        [System.Flags]
        public enum LevelTypes { None = 1, All = ~0 }
    }

    public static class Items
    {
        public class ScrapItem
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
        }
    }
}
