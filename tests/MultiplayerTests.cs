/*
 * Covers the Photon side of the pockets. The master client publishes its settings as room
 * properties and acts on RequestStoreRpc and RequestReleaseRpc from other players. It answers with
 * StoredRpc or ReleasedRpc, which every peer applies. A client only sends requests and changes
 * nothing until the master answers. The Photon log lines record each RPC with its arguments, view
 * and target, and the tests assert on them. Late joiners, leaving and dying players, and a change
 * of master are covered too.
 */
using Photon.Pun;
using Photon.Realtime;
using Pockets.Api;
using UnityEngine;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Pockets.Tests
{
    public class MultiplayerTests
    {
        // A hosted level with one remote player (actor 2, key 2001) who has stored Ring in slot 1.
        private static Player HostWithRemoteRing(params string[] settings)
        {
            World.Level(settings);
            PhotonNetwork.HostRoom();
            Player remote = PhotonNetwork.AddRemotePlayer();
            // SyncAvatars gives the new player an avatar so it can hold Ring. The request then
            // arrives as if sent by that player, with slot 0 first and key 2001 second.
            GameLevel.SyncAvatars();
            GameLevel.AvatarOf(remote).physGrabber.Grab(World.Obj("Ring").GetComponent<PhysGrabObject>());
            View("Ring").Receive("RequestStoreRpc", remote, 0, 2001);
            return remote;
        }

        private static PhotonView View(string name) => World.Obj(name).GetComponent<PhotonView>();

        [Fact]
        public void HostPublishesItsSettings()
        {
            World.Level("MaxValuableSize=Small");
            PhotonNetwork.HostRoom();
            Hashtable properties = PhotonNetwork.CurrentRoom.CustomProperties;
            // 1 is Small's number, and dropOnDeath is true because World.Level sets it by default.
            Assert.Equal(1, properties["pockets.maxSize"]);
            Assert.Equal(true, properties["pockets.dropOnDeath"]);

            // A changed setting is expected in the room after a player joins, after a master
            // switch, and after a saved file change followed by a level build and one frame.
            World.Set("MaxValuableSize", "Medium");
            PhotonNetwork.AddRemotePlayer();
            Assert.Equal(2, properties["pockets.maxSize"]);

            World.Set("MaxValuableSize", "Big");
            PhotonNetwork.SetMasterClient(PhotonNetwork.LocalPlayer);
            Assert.Equal(3, properties["pockets.maxSize"]);

            World.Set("DropOnDeath", "false");
            World.Config.Save();
            GameLevel.Build();
            UnityEngine.Time.Step();
            Assert.Equal(false, properties["pockets.dropOnDeath"]);
        }

        [Fact]
        public void HostStoresAndReleasesForARemotePlayer()
        {
            Player remote = HostWithRemoteRing();
            // The reply goes to all players and carries the key first and the slot second, the
            // reverse of the request's order.
            Assert.Contains("[Photon] RPC StoredRpc(2001, 0) on Ring (view 10) sent to All", World.Log.ToString());
            Assert.True(World.Pocketed("Ring").IsPocketed);
            // Find(2001) returns the remote player's pocket, and Ring is its first valuable.
            Assert.Same(World.Obj("Ring").GetComponent<ValuableObject>(), PocketsApi.Find(2001).Valuables[0]);

            // The release request carries slot, key, drop position and rotation. The position (4,
            // 1.6, 1.5) is accepted, and Ring lands exactly there.
            View("Ring").Receive("RequestReleaseRpc", remote, 0, 2001, new Vector3(4f, 1.6f, 1.5f), Quaternion.identity, true);
            Assert.Contains("ReleasedRpc(2001, 0", World.Log.ToString());
            Assert.False(World.Pocketed("Ring").IsPocketed);
            World.AssertNear(new Vector3(4f, 1.6f, 1.5f), World.Obj("Ring").transform.position);
        }

        [Fact]
        public void HostIgnoresOrRefusesBadRequests()
        {
            Player remote = HostWithRemoteRing();
            GameLevel.AvatarOf(remote).physGrabber.Grab(World.Obj("Watch").GetComponent<PhysGrabObject>());
            // None of these three messages may change anything. The Watch request claims key 1001,
            // which belongs to the host (actor 1) rather than the sender. The StoredRpc and
            // ReleasedRpc come from the remote player, not from the master.
            View("Watch").Receive("RequestStoreRpc", remote, 1, 1001);
            View("Goblet").Receive("StoredRpc", remote, 2001, 1);
            View("Ring").Receive("ReleasedRpc", remote, 2001, 0, Vector3.zero, Quaternion.identity, false);
            Assert.False(World.Pocketed("Watch").IsPocketed);
            Assert.False(World.Pocketed("Goblet").IsPocketed);
            Assert.True(World.Pocketed("Ring").IsPocketed);

            View("Ring").Receive("RequestReleaseRpc", remote, 0, 2001, new Vector3(float.NaN, 0f, 0f), Quaternion.identity, false);
            View("Ring").Receive("RequestReleaseRpc", remote, 0, 2001, new Vector3(20f, 0f, 0f), Quaternion.identity, false);
            // A NaN coordinate and a point 20 units out are both refused. Counting the pieces left
            // by splitting the log shows one refusal line for each.
            Assert.Equal(2, World.Log.ToString().Split("Release refused for Ring: the drop position is invalid or too far from the player").Length - 1);
            Assert.True(World.Pocketed("Ring").IsPocketed);

            // As a non-master client, the local player's own RequestStoreRpc is ignored, so only
            // the master stores.
            World.Level();
            PhotonNetwork.JoinRoom(new Hashtable());
            GameLevel.SyncAvatars();
            PhysGrabber.instance.Grab(World.Obj("Watch").GetComponent<PhysGrabObject>());
            View("Watch").Receive("RequestStoreRpc", PhotonNetwork.LocalPlayer, 0, 2001);
            Assert.False(World.Pocketed("Watch").IsPocketed);
        }

        [Fact]
        public void ClientAsksTheMasterAndAppliesItsAnswer()
        {
            World.Level();
            PhotonNetwork.JoinRoom(new Hashtable { { "pockets.maxSize", 1 }, { "pockets.dropOnDeath", false } });
            GameLevel.SyncAvatars();
            Player master = PhotonNetwork.MasterClient;
            World.Store("Goblet", 1);
            // The Goblet is view 13. It stays in the world until the master's StoredRpc arrives,
            // and the room's maxSize of 1 (Small) lets it in.
            Assert.Contains("[Photon] RPC RequestStoreRpc(0, 2001) on Goblet (view 13) sent to MasterClient", World.Log.ToString());
            Assert.False(World.Pocketed("Goblet").IsPocketed);

            View("Goblet").Receive("StoredRpc", master, 2001, 0);
            Assert.True(World.Pocketed("Goblet").IsPocketed);
            Assert.NotNull(World.Spot(1).inventoryIcon.sprite);
            Assert.Equal("$2.8K", World.Label(1).text);

            // A release likewise only asks. The slot empties only once ReleasedRpc arrives.
            World.Press(1);
            Assert.Contains("RequestReleaseRpc(0, 2001", World.Log.ToString());
            Assert.True(World.Pocketed("Goblet").IsPocketed);
            View("Goblet").Receive("ReleasedRpc", master, 2001, 0, Vector3.zero, Quaternion.identity, false);
            Assert.False(World.Pocketed("Goblet").IsPocketed);
            Assert.False(World.Spot(1).IsOccupied());
        }

        [Fact]
        public void LateJoinerGetsSettingsThenPockets()
        {
            World.Level();
            PhotonNetwork.HostRoom();
            GameLevel.SyncAvatars();
            World.Store("Ring", 2);
            // Clearing the log leaves only the join's traffic to inspect.
            World.Log.GetStringBuilder().Clear();
            PhotonNetwork.AddRemotePlayer();

            string log = World.Log.ToString();
            // Slot key 2 becomes slot index 1 in the RPC, and the host's own key is 1001.
            int stored = log.IndexOf("[Photon] RPC StoredRpc(1001, 1) on Ring (view 10) sent to player #2");
            // The room properties line must exist and come before the StoredRpc to player #2, so
            // the newcomer has the settings before the pockets. A missing StoredRpc gives -1 and
            // fails the check.
            Assert.True(log.IndexOf("[Photon] room properties") is >= 0 and var settings && settings < stored);
        }

        [Fact]
        public void LeavingPlayersPocketsDropWhereHidden()
        {
            Player remote = HostWithRemoteRing();
            Vector3 hidden = World.Obj("Ring").transform.position;
            // The leaving player's slots are freed, and Ring stays where it was hidden rather than
            // moving to the player.
            PhotonNetwork.RemovePlayer(remote);

            Assert.False(World.Pocketed("Ring").IsPocketed);
            World.AssertNear(hidden, World.Obj("Ring").transform.position);
            Assert.Equal(0, PocketsApi.Find(2001).State.OccupiedCount);
        }

        [Fact]
        public void RemoteDeathDropsPocketsWhenSet()
        {
            Player remote = HostWithRemoteRing();
            PlayerAvatar avatar = GameLevel.AvatarOf(remote);
            // With DropOnDeath on, Ring drops at the dead avatar's position.
            avatar.PlayerDeathRPC(0);
            Assert.False(World.Pocketed("Ring").IsPocketed);
            World.AssertNear(avatar.transform.position, World.Obj("Ring").transform.position);

            // HostWithRemoteRing rebuilds the level, so this half starts from fresh pockets.
            remote = HostWithRemoteRing("DropOnDeath=false");
            GameLevel.AvatarOf(remote).PlayerDeathRPC(0);
            Assert.True(World.Pocketed("Ring").IsPocketed);
        }

        [Fact]
        public void NewMasterPublishesItsOwnSettings()
        {
            World.Level("MaxValuableSize=Medium");
            PhotonNetwork.JoinRoom(new Hashtable { { "pockets.maxSize", 0 }, { "pockets.dropOnDeath", true } });
            // On becoming master, the local player replaces the room's maxSize of 0 with its own
            // Medium, 2.
            PhotonNetwork.SetMasterClient(PhotonNetwork.LocalPlayer);
            Assert.Equal(2, PhotonNetwork.CurrentRoom.CustomProperties["pockets.maxSize"]);
        }
    }
}
