/*
 * Tracks which valuable key sits in each of a player's pocket slots, with NoValuable marking an
 * empty slot. Only TryStore, TryRelease and Clear write to the slots. Reads such as Get and
 * IsOccupied treat an out-of-range slot as empty instead of throwing.
 */
namespace Pockets.Domain
{
    // Three slots, each holding a valuable key or NoValuable.
    internal sealed class PocketState
    {
        internal const int SlotCount = 3;
        /// <summary>
        /// int.MinValue is the empty marker, so that key can never be stored; TryStore and FindSlot
        /// both reject it.
        /// </summary>
        internal const int NoValuable = int.MinValue;

        private readonly int[] slots = new int[SlotCount];

        internal PocketState()
        {
            Clear();
        }

        internal int OccupiedCount
        {
            get
            {
                int count = 0;
                foreach (int key in slots)
                {
                    if (key != NoValuable)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        internal static bool IsValidSlot(int slot)
        {
            return slot >= 0 && slot < SlotCount;
        }

        internal bool IsOccupied(int slot)
        {
            return IsValidSlot(slot) && slots[slot] != NoValuable;
        }

        internal int Get(int slot)
        {
            return IsValidSlot(slot) ? slots[slot] : NoValuable;
        }

        /// <summary>
        /// Returns the lowest slot holding the key, or -1 when the key is absent or is NoValuable.
        /// </summary>
        internal int FindSlot(int valuableKey)
        {
            if (valuableKey == NoValuable)
            {
                return -1;
            }

            for (int slot = 0; slot < SlotCount; slot++)
            {
                if (slots[slot] == valuableKey)
                {
                    return slot;
                }
            }

            return -1;
        }

        /// <summary>
        /// Fails on a bad slot, the empty marker, an occupied slot, or a key already stored in
        /// another slot, so a key appears at most once. Example: with slots [7, empty, empty],
        /// TryStore(1, 7) returns false because FindSlot(7) is 0.
        /// </summary>
        internal bool TryStore(int slot, int valuableKey)
        {
            if (!IsValidSlot(slot) || valuableKey == NoValuable || slots[slot] != NoValuable)
            {
                return false;
            }

            if (FindSlot(valuableKey) != -1)
            {
                return false;
            }

            slots[slot] = valuableKey;
            return true;
        }

        internal bool TryRelease(int slot, out int valuableKey)
        {
            if (!IsOccupied(slot))
            {
                valuableKey = NoValuable;
                return false;
            }

            valuableKey = slots[slot];
            slots[slot] = NoValuable;
            return true;
        }

        /// <summary>
        /// Returns the lowest empty slot, or -1 when all three are full.
        /// </summary>
        internal int FirstFreeSlot()
        {
            for (int slot = 0; slot < SlotCount; slot++)
            {
                if (slots[slot] == NoValuable)
                {
                    return slot;
                }
            }

            return -1;
        }

        internal void Clear()
        {
            for (int slot = 0; slot < SlotCount; slot++)
            {
                slots[slot] = NoValuable;
            }
        }

        /// <summary>
        /// Returns a copy, so changes to the array never reach the slots.
        /// </summary>
        internal int[] Snapshot()
        {
            return (int[])slots.Clone();
        }
    }
}
