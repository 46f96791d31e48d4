/*
 * Asks each valuable in the local player's pockets to be released without auto-grab. The drops are
 * spread sideways by slot.
 */
namespace Pockets.Net
{
    internal static class PocketReleaser
    {
        internal static void ReleaseLocalPockets()
        {
            int playerKey = PlayerKeys.Local();
            Api.PlayerPockets pockets = playerKey == PlayerKeys.NoPlayer ? null : Api.PocketsApi.Find(playerKey);
            if (pockets == null)
            {
                return;
            }

            int released = 0;
            for (int slot = 0; slot < pockets.Valuables.Length; slot++)
            {
                ValuableObject slotted = pockets.Valuables[slot];
                PocketedValuable pocketed = slotted != null ? slotted.GetComponent<PocketedValuable>() : null;
                if (pocketed != null)
                {
                    // Spread is slot minus one, so slots 0, 1 and 2 land 0.25 units left of, at,
                    // and 0.25 units right of the aim point.
                    pocketed.RequestRelease(false, slot - 1);
                    released++;
                }
            }

            if (released > 0)
            {
                PocketsPlugin.Logger.LogInfo($"Pockets switched off: dropping {released} stored valuable(s)");
            }
        }
    }
}
