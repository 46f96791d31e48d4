/*
 * When a death RPC turns a player dead on the MasterClient or in singleplayer, empties that
 * player's pockets. Nothing is removed if RaisePlayerDying returns true or drop on death is off.
 */
using HarmonyLib;
using Pockets.Api;
using Pockets.Net;

namespace Pockets.Patches
{
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeathRPC))]
    internal static class PlayerAvatar_PlayerDeathRPC_Patch
    {
        [HarmonyPrefix]
        private static void Prefix(PlayerAvatar __instance, out bool __state)
        {
            // Remembers whether the player was already dead, so the postfix acts only on the
            // change from alive to dead.
            __state = __instance.deadSet;
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar __instance, bool __state)
        {
            if (__state || !__instance.deadSet || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            int key = PlayerKeys.Of(__instance);
            PlayerPockets pockets = PocketsApi.Find(key);
            if (pockets == null || pockets.State.OccupiedCount == 0)
            {
                return;
            }

            if (PocketsApi.RaisePlayerDying(key) || !ConfigurationController.DropOnDeath)
            {
                return;
            }

            for (int slot = 0; slot < pockets.Valuables.Length; slot++)
            {
                // Called for every slot, empty ones included.
                PocketsApi.TryRemove(key, slot, null);
            }
        }
    }
}
