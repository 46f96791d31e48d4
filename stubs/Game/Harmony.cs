// Stand-in for the one Harmony member the plug-in calls that Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes only the patches this Harmony instance applied.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
