// Stand-in for the Unity engine's application data folder.
namespace UnityEngine
{
    public static partial class Application
    {
        // Where the game keeps its saves: the host sets it to the game folder.
        public static string persistentDataPath { get; set; } = ".";
    }
}
