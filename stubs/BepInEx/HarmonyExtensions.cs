// Small working replacement of the one member the mod loader's own Harmony build adds that the NuGet
// Lib.Harmony lacks: UnpatchSelf, which removes only the patches made under this instance's id.
namespace HarmonyLib
{
    public static partial class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
