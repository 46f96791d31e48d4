/*
 * Returning false from the prefix skips the game's haul-list registration for a pocketed valuable;
 * every other valuable runs it as normal.
 */
using HarmonyLib;
using Pockets.Net;

namespace Pockets.Patches
{
    [HarmonyPatch(typeof(ValuableObject), nameof(ValuableObject.AddToDollarHaulList))]
    internal static class ValuableObject_AddToDollarHaulList_Patch
    {
        [HarmonyPrefix]
        private static bool Prefix(ValuableObject __instance)
        {
            PocketedValuable pocketed = __instance.GetComponent<PocketedValuable>();
            return pocketed == null || !pocketed.IsPocketed;
        }
    }
}
