// Replacement for HarmonyX's UnpatchSelf (HarmonyX is not served; Lib.Harmony is): it removes every patch
// that this Harmony instance made.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
