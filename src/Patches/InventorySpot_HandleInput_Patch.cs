using Pockets.Api;
using Pockets.Net;
using UnityEngine;
using HarmonyLib;

namespace Pockets.Patches
{
    /// <summary>
    /// Handles presses on an inventory slot for the pockets.
    ///
    /// Pressing an occupied pocket asks for its valuable to be released; pressing an empty
    /// slot while holding a valuable of an accepted size asks to store it there. Anything
    /// else falls through to the game's own handling.
    /// </summary>
    [HarmonyPatch(typeof(InventorySpot), "HandleInput")]
    internal static class InventorySpot_HandleInput_Patch
    {
        /// <summary>
        /// Starting at -1 means the first press is never held back by the cooldown.
        /// </summary>
        private static float lastRequestTime = -1f;

        // HandleInput runs every frame, so requests are rate limited.
        private const float RequestCooldownSeconds = 0.2f;

        // One cooldown for both storing and releasing.
        private static bool CanSendRequest()
        {
            // Presses are ignored while the game has input disabled. A refused press does not
            // restart the cooldown.
            if (PlayerController.instance.InputDisableTimer > 0f || Time.time - lastRequestTime < RequestCooldownSeconds)
            {
                return false;
            }
            lastRequestTime = Time.time;
            return true;
        }

        /// <summary>
        /// Returning false skips the game's own HandleInput for this slot.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(InventorySpot __instance)
        {
            if (!SemiFunc.RunIsLevel())
            {
                return true;
            }

            int playerKey = PlayerKeys.Local();
            if (playerKey == PlayerKeys.NoPlayer)
            {
                return true;
            }

            int slot = __instance.inventorySpotIndex;
            PlayerPockets pockets = PocketsApi.Find(playerKey);

            if (pockets != null && pockets.State.IsOccupied(slot))
            {
                // This branch sits ahead of the enabled check, so stored valuables
                // stay retrievable while the mod is off.
                if (CanSendRequest())
                {
                    ValuableObject stored = pockets.Valuables[slot];
                    PocketedValuable pocketed = stored != null
                        ? stored.GetComponent<PocketedValuable>()
                        : null;

                    if (pocketed != null)
                    {
                        pocketed.RequestRelease(true, 0);
                    }
                    else
                    {
                        // The stored valuable no longer exists: free the slot.
                        PocketsPlugin.Logger.LogWarning(
                            "Slot " + (slot + 1) + " held a valuable that no longer exists; freeing the slot.");
                        PocketsApi.Forget(playerKey, slot);
                    }
                }
                // Returns false even when the cooldown refuses the request, so the game never acts
                // on a press on an occupied pocket.
                return false;
            }

            // The pocket branch has already returned, so IsOccupied, postfixed in this assembly,
            // reports only the game's own occupancy here.
            if (!ConfigurationController.IsEnabled || __instance.IsOccupied())
            {
                return true;
            }

            PocketedValuable held = HeldValuable();
            // The held object needs a PocketedValuable of an accepted size; otherwise the game
            // handles the press.
            if (held == null || !PocketSync.IsSizeAccepted(held.Valuable))
            {
                return true;
            }

            if (CanSendRequest())
            {
                // Slot numbers in logs are shown 1-based.
                PocketsPlugin.Logger.LogInfo(
                    "Slot " + (slot + 1) + " pressed holding " + held.name + ": asking to store it");
                held.RequestStore(slot);
            }
            // The press is consumed even during the cooldown, so the game does not also act on it.
            return false;
        }

        private static PocketedValuable HeldValuable()
        {
            // Only what the local grabber is currently holding counts.
            PhysGrabber grabber = PhysGrabber.instance;
            return grabber != null && grabber.grabbed && grabber.grabbedPhysGrabObject != null
                ? grabber.grabbedPhysGrabObject.GetComponent<PocketedValuable>()
                : null;
        }
    }
}
