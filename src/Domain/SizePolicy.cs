/*
 * Maps the game's volume type onto PocketSize and checks it against a limit by enum order. A
 * volume below 0 or above VeryTall fails and yields Tiny.
 */
namespace Pockets.Domain
{
    internal static class SizePolicy
    {
        internal static bool Accepts(PocketSize valuable, PocketSize maximum)
        {
            return valuable <= maximum;
        }

        internal static bool TryFromGameVolume(int gameVolume, out PocketSize size)
        {
            if (gameVolume < 0 || gameVolume > (int)PocketSize.VeryTall)
            {
                size = PocketSize.Tiny;
                return false;
            }

            size = (PocketSize)gameVolume;
            return true;
        }
    }
}
