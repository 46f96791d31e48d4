using Pockets.Api;
using Pockets.Net;
using HarmonyLib;

namespace Pockets.Patches
{
    // At the start of each level the config is reloaded, the pockets are cleared
    // and this client's settings are published.
    [HarmonyPatch(typeof(EnemyDirector), "Start")]
    internal static class EnemyDirector_Start_Patch
    {
        /// <summary>
        /// Reload comes first so Publish sends the values just read from disk. Pockets from an
        /// earlier level are cleared before anything new can be stored.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Only inside a level.
            if (!SemiFunc.RunIsLevel())
            {
                return;
            }

            ConfigurationController.Reload();

            PocketsApi.ClearAll();

            HostSettings.Publish();
        }
    }
}
