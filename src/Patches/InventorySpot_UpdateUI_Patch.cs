/*
 * After every inventory spot UI update, refreshes that spot's PocketSlotView, adding one first if
 * it is missing.
 */
using HarmonyLib;
using Pockets.Ui;

namespace Pockets.Patches
{
    [HarmonyPatch(typeof(InventorySpot), nameof(InventorySpot.UpdateUI))]
    internal static class InventorySpot_UpdateUI_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(InventorySpot __instance)
        {
            PocketSlotView.GetOrAdd(__instance).Refresh();
        }
    }
}
