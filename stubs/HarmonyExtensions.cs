// Stand-in for Harmony's UnpatchSelf, which the Lib.Harmony package lacks: it removes every patch that this instance made.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
