/*
 * Exercises the pocket rules directly, with no valuables involved. It covers PocketState's slot
 * bookkeeping and SizePolicy's size ordering and game-volume mapping. It also covers how
 * ConfigurationController picks between the local settings and the values published in the room.
 * The last test carries one level through single player, hosting and two joins, so each step's
 * expectation depends on the room entered just before it.
 */
using Photon.Pun;
using Pockets.Domain;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Pockets.Tests
{
    public class DomainTests
    {
        [Fact]
        public void PocketStateStoresReleasesAndRefuses()
        {
            // A fresh state accepts key 42 in slot 1. The calls after it expect refusals for the
            // same key in another slot, a second key in the filled slot, NoValuable used as a key,
            // and slot indexes 3 and -1.
            PocketState state = new PocketState();
            Assert.True(state.TryStore(1, 42));
            Assert.False(state.TryStore(2, 42));
            Assert.False(state.TryStore(1, 7));
            Assert.False(state.TryStore(0, PocketState.NoValuable));
            Assert.False(state.TryStore(3, 7));
            Assert.False(state.TryStore(-1, 7));
            // Only slot 1 is filled, so FindSlot maps 42 back to 1 and slot 0 is the first free
            // one.
            Assert.Equal(1, state.FindSlot(42));
            Assert.Equal(0, state.FirstFreeSlot());
            // The second release of the now empty slot fails and sets key to NoValuable, which
            // leaves zero slots occupied.
            Assert.True(state.TryRelease(1, out int key));
            Assert.Equal(42, key);
            Assert.False(state.TryRelease(1, out key));
            Assert.Equal(PocketState.NoValuable, key);
            Assert.Equal(0, state.OccupiedCount);
        }

        [Fact]
        public void SizePolicyFollowsSizeOrderAndMapsVolumes()
        {
            // The first argument is the valuable's size and the second is the ceiling: Small and
            // Medium fit under Medium, Big does not.
            Assert.True(SizePolicy.Accepts(PocketSize.Small, PocketSize.Medium));
            Assert.True(SizePolicy.Accepts(PocketSize.Medium, PocketSize.Medium));
            Assert.False(SizePolicy.Accepts(PocketSize.Big, PocketSize.Medium));
            // Game volumes 0 to 6 map one-to-one onto the PocketSize with the same number, and -1
            // and 7 are rejected.
            for (int volume = 0; volume <= 6; volume++)
            {
                Assert.True(SizePolicy.TryFromGameVolume(volume, out PocketSize size));
                Assert.Equal(volume, (int)size);
            }

            Assert.False(SizePolicy.TryFromGameVolume(-1, out _));
            Assert.False(SizePolicy.TryFromGameVolume(7, out _));
        }

        [Fact]
        public void HostValuesAreUsedOnlyByAClientInARoom()
        {
            World.Level("MaxValuableSize=Medium", "DropOnDeath=true");
            Assert.Equal(PocketSize.Medium, ConfigurationController.MaxValuableSize);

            // Hosting keeps the local values and publishes them, so maxSize holds Medium's number,
            // 2.
            PhotonNetwork.HostRoom();
            Assert.Equal(PocketSize.Medium, ConfigurationController.MaxValuableSize);
            Assert.True(ConfigurationController.DropOnDeath);
            Assert.Equal(2, PhotonNetwork.CurrentRoom.CustomProperties["pockets.maxSize"]);

            // A client uses the room's values over its own: 1 becomes Small, and false overrides
            // the local true.
            PhotonNetwork.JoinRoom(new Hashtable { { "pockets.maxSize", 1 }, { "pockets.dropOnDeath", false } });
            Assert.Equal(PocketSize.Small, ConfigurationController.MaxValuableSize);
            Assert.False(ConfigurationController.DropOnDeath);

            // 9 matches no PocketSize and dropOnDeath is absent, so both fall back to the local
            // Medium and true.
            PhotonNetwork.JoinRoom(new Hashtable { { "pockets.maxSize", 9 } });
            Assert.Equal(PocketSize.Medium, ConfigurationController.MaxValuableSize);
            Assert.True(ConfigurationController.DropOnDeath);
        }
    }
}
