/*
 * Holds one player's pockets. State stores the valuable keys, and Valuables holds the
 * ValuableObject at the same slot indexes. Clear empties both.
 */
using Pockets.Domain;

namespace Pockets.Api
{
    internal sealed class PlayerPockets
    {
        internal PocketState State { get; } = new PocketState();
        internal ValuableObject[] Valuables { get; } = new ValuableObject[PocketState.SlotCount];

        internal void Clear()
        {
            State.Clear();
            for (int index = 0; index < Valuables.Length; index++)
            {
                Valuables[index] = null;
            }
        }
    }
}
