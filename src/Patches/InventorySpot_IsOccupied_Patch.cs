using Pockets.Api;
using Pockets.Net;
using HarmonyLib;

namespace Pockets.Patches
{
    /// <summary>
    /// Reports an inventory slot as occupied while the local player's pocket holds a
    /// valuable in it.
    /// </summary>
    [HarmonyPatch(typeof(InventorySpot), nameof(InventorySpot.IsOccupied))]
    internal static class InventorySpot_IsOccupied_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(InventorySpot __instance, ref bool __result)
        {
            // Only ever turns false into true; the game's own occupied result is never cleared.
            // Outside a level, or without a local player key, the game's answer stands.
            if (__result || !SemiFunc.RunIsLevel())
            {
                return;
            }

            int playerKey = PlayerKeys.Local();
            if (playerKey == PlayerKeys.NoPlayer)
            {
                return;
            }

            PlayerPockets pockets = PocketsApi.Find(playerKey);
            // Applies to every caller of IsOccupied, so everything that asks sees a filled pocket
            // as taken.
            if (pockets != null && pockets.State.IsOccupied(__instance.inventorySpotIndex))
            {
                __result = true;
            }
        }
    }
}
