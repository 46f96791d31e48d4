/*
 * Gives each valuable one PocketedValuable when it starts; a repeated Start finds the component
 * and adds nothing.
 */
using HarmonyLib;
using Photon.Pun;
using Pockets.Net;

namespace Pockets.Patches
{
    [HarmonyPatch(typeof(ValuableObject), "Start")]
    internal static class ValuableObject_Start_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ValuableObject __instance)
        {
            if (__instance.GetComponent<PocketedValuable>() != null)
            {
                return;
            }

            __instance.gameObject.AddComponent<PocketedValuable>();

            // Dynamically adding MonoBehaviours after Awake leaves PUN's internal RPC cache stale.
            PhotonView photonView = __instance.GetComponent<PhotonView>();
            // A valuable without a PhotonView has no RPC cache to refresh.
            if (photonView != null)
            {
                photonView.RefreshRpcMonoBehaviourCache();
            }
        }
    }
}
