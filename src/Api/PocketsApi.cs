using System;
using System.Collections.Generic;
using System.Linq;
using Pockets.Net;
using UnityEngine;

namespace Pockets.Api
{
    /// <summary>
    /// The pockets of every player, keyed by player key, and the surface other mods use.
    /// </summary>
    public static class PocketsApi
    {
        private static readonly Dictionary<int, PlayerPockets> Pockets = new Dictionary<int, PlayerPockets>();

        public static event Action<PocketEvent> Stored;
        public static event Action<PocketEvent> Removed;
        /// <summary>
        /// Raised on the host before a dying player's pockets are dropped. Setting Cancel keeps them.
        /// </summary>
        public static event Action<PlayerDyingEventArgs> PlayerDying;

        /// <summary>
        /// Set by another mod that needs the value label shown whatever the local config says.
        /// </summary>
        public static bool SlotValueRequired { get; set; }

        internal static PlayerPockets Find(int playerKey)
        {
            return Pockets.TryGetValue(playerKey, out PlayerPockets pockets) ? pockets : null;
        }

        internal static PlayerPockets GetOrCreate(int playerKey)
        {
            if (!Pockets.TryGetValue(playerKey, out PlayerPockets pockets))
            {
                pockets = new PlayerPockets();
                Pockets[playerKey] = pockets;
            }

            return pockets;
        }

        // A copy, so callers may change pockets while they iterate.
        internal static List<KeyValuePair<int, PlayerPockets>> Snapshot()
        {
            return Pockets.ToList();
        }

        /// <summary>
        /// Frees the slot's key and object without raising an event.
        /// </summary>
        public static void Forget(int playerKey, int slot)
        {
            PlayerPockets pockets = Find(playerKey);
            if (pockets != null && pockets.State.TryRelease(slot, out _))
            {
                pockets.Valuables[slot] = null;
            }
        }

        public static void ClearAll()
        {
            Pockets.Clear();
        }

        /// <summary>
        /// Host side: drops the slot's valuable at position, or where the player is when null.
        /// False when the slot holds nothing.
        /// </summary>
        public static bool TryRemove(int playerKey, int slot, Vector3? position)
        {
            PlayerPockets pockets = Find(playerKey);
            ValuableObject valuable = pockets != null && Domain.PocketState.IsValidSlot(slot) ? pockets.Valuables[slot] : null;
            PocketedValuable pocketed = valuable != null ? valuable.GetComponent<PocketedValuable>() : null;
            if (pocketed == null)
            {
                return false;
            }

            PlayerAvatar avatar = PlayerKeys.Resolve(playerKey);
            Vector3 dropAt = position ?? (avatar != null ? avatar.transform.position : valuable.transform.position);
            pocketed.BroadcastRelease(slot, playerKey, dropAt, valuable.transform.rotation, false);
            return true;
        }

        public static void RaiseStored(PocketEvent pocketEvent)
        {
            Stored?.Invoke(pocketEvent);
        }

        public static void RaiseRemoved(PocketEvent pocketEvent)
        {
            Removed?.Invoke(pocketEvent);
        }

        /// <summary>
        /// Returns true when a handler cancelled the drop.
        /// </summary>
        public static bool RaisePlayerDying(int playerKey)
        {
            PlayerDyingEventArgs args = new PlayerDyingEventArgs(playerKey);
            PlayerDying?.Invoke(args);
            return args.Cancel;
        }
    }
}
