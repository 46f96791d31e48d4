/*
 * Holds the checks that run before a store or release is broadcast. CanStore and CanRelease return
 * false with a reason naming the first failed rule, and an empty reason on success. IsSizeAccepted
 * compares the valuable's volume type with ConfigurationController.MaxValuableSize.
 */
using Pockets.Domain;
using UnityEngine;

namespace Pockets.Net
{
    internal static class PocketSync
    {
        internal static bool IsSizeAccepted(ValuableObject valuable)
        {
            // A volume type outside the PocketSize range is refused, not clamped.
            return SizePolicy.TryFromGameVolume((int)valuable.volumeType, out PocketSize valuableSize)
                && SizePolicy.Accepts(valuableSize, ConfigurationController.MaxValuableSize);
        }

        // The valuable must be in this player's slot and the drop point valid and near them.
        internal static bool CanRelease(PocketedValuable pocketed, int slot, int playerKey, Vector3 position, PlayerAvatar avatar, float maxDistanceFromPlayer, out string reason)
        {
            if (avatar == null)
            {
                reason = "unknown player";
                return false;
            }

            if (avatar.isDisabled || avatar.deadSet)
            {
                reason = "the player is dead or disabled";
                return false;
            }

            // Refuses requests that no longer match the state: the valuable must be pocketed under
            // this exact player key and slot.
            if (!pocketed.IsPocketed || pocketed.PlayerKey != playerKey || pocketed.Slot != slot)
            {
                reason = "the valuable is not in that player's slot";
                return false;
            }

            // NaN or infinite coordinates are refused before the distance test. Otherwise a point
            // 12 units from the avatar fails against a limit of 10.
            if (float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z)
                || float.IsInfinity(position.x) || float.IsInfinity(position.y) || float.IsInfinity(position.z)
                || Vector3.Distance(position, avatar.transform.position) > maxDistanceFromPlayer)
            {
                reason = "the drop position is invalid or too far from the player";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Checks run in order, so the reason names the first failure; for example, a disabled mod
        /// is reported before a dead player.
        /// </summary>
        internal static bool CanStore(PocketedValuable pocketed, int slot, int playerKey, out string reason)
        {
            ValuableObject valuable = pocketed.Valuable;
            if (!ConfigurationController.IsEnabled)
            {
                reason = "the mod is disabled";
                return false;
            }

            if (!SemiFunc.RunIsLevel())
            {
                reason = "not inside a level";
                return false;
            }

            PlayerAvatar avatar = PlayerKeys.Resolve(playerKey);
            if (avatar == null)
            {
                reason = "unknown player";
                return false;
            }

            if (avatar.isDisabled || avatar.deadSet)
            {
                reason = "the player is dead or disabled";
                return false;
            }

            if (!PocketState.IsValidSlot(slot))
            {
                reason = $"invalid slot {slot}";
                return false;
            }

            if (pocketed.IsPocketed)
            {
                reason = "the valuable is already pocketed";
                return false;
            }

            if (valuable.committedToExtraction)
            {
                reason = "the valuable is committed to an extraction";
                return false;
            }

            if (!IsSizeAccepted(valuable))
            {
                reason = $"size {valuable.volumeType} is over the limit {ConfigurationController.MaxValuableSize}";
                return false;
            }

            // When no pockets are registered for the player, every slot counts as free.
            Api.PlayerPockets pockets = Api.PocketsApi.Find(playerKey);
            if (pockets != null && pockets.State.IsOccupied(slot))
            {
                reason = $"slot {slot} is already occupied";
                return false;
            }

            PhysGrabObject physGrabObject = pocketed.PhysGrabObject;
            // Exactly one grabber, the requester's own, must hold the valuable; a second holder,
            // or none, refuses the store.
            if (avatar.physGrabber == null || !physGrabObject.playerGrabbing.Contains(avatar.physGrabber) || physGrabObject.playerGrabbing.Count != 1)
            {
                reason = "the valuable is not held only by the requesting player";
                return false;
            }

            reason = string.Empty;
            return true;
        }
    }
}
