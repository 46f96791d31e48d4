/*
 * Immutable data for a pocket change: player key, slot, valuable key and valuable object. The
 * object is null when the event comes from a destroyed valuable.
 */
namespace Pockets.Api
{
    public readonly struct PocketEvent
    {
        public PocketEvent(int playerKey, int slot, int valuableKey, ValuableObject valuable)
        {
            PlayerKey = playerKey;
            Slot = slot;
            ValuableKey = valuableKey;
            Valuable = valuable;
        }

        public int PlayerKey { get; }
        public int Slot { get; }
        public int ValuableKey { get; }
        public ValuableObject Valuable { get; }
    }
}
