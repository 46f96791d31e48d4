/*
 * Reacts to Photon room callbacks to keep the host's settings published and pocket state
 * consistent as players come and go. Publish is called on join, host switch and player entry, and
 * does nothing unless this client is MasterClient. On entry, the MasterClient replays every
 * pocketed valuable to the newcomer; on leave, it removes the leaving player's valuables.
 */
using Photon.Pun;
using Photon.Realtime;

namespace Pockets.Net
{
    internal sealed class PocketsRoomEvents : MonoBehaviourPunCallbacks
    {
        public override void OnJoinedRoom()
        {
            HostSettings.Publish();
        }

        public override void OnMasterClientSwitched(Player newMasterClient)
        {
            // The new host publishes its own settings.
            HostSettings.Publish();
        }

        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            HostSettings.Publish();

            // Tell the late joiner about items that are already pocketed.
            foreach (var group in Api.PocketsApi.Snapshot())
            {
                // Each group pairs a player key with that player's PlayerPockets, one Valuables
                // entry per slot.
                for (int slot = 0; slot < group.Value.Valuables.Length; slot++)
                {
                    ValuableObject valuable = group.Value.Valuables[slot];
                    PocketedValuable pocketed = valuable != null ? valuable.GetComponent<PocketedValuable>() : null;
                    if (pocketed != null)
                    {
                        pocketed.SendStateTo(newPlayer, group.Key, slot);
                    }
                }
            }
        }

        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            // Only that player's items (the pocket key is the avatar view ID, not the actor
            // number, so it has to be resolved).
            foreach (var group in Api.PocketsApi.Snapshot())
            {
                PlayerAvatar avatar = PlayerKeys.Resolve(group.Key);
                // Groups whose avatar cannot be resolved or has no owner are emptied too, not only
                // those of the leaving actor.
                if (avatar == null || avatar.photonView.Owner == null || avatar.photonView.Owner.ActorNumber == otherPlayer.ActorNumber)
                {
                    for (int slot = 0; slot < group.Value.Valuables.Length; slot++)
                    {
                        ValuableObject valuable = group.Value.Valuables[slot];
                        if (valuable != null)
                        {
                            // The valuable's current transform position is passed as the drop
                            // point.
                            Api.PocketsApi.TryRemove(group.Key, slot, valuable.transform.position);
                        }
                    }
                }
            }
        }
    }
}
