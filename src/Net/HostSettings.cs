/*
 * Publish writes the MasterClient's local size limit and drop-on-death flag into room properties
 * and does nothing on any other client. The TryGet methods read those values back only on non-host
 * clients in a room. They return false for the host, in singleplayer, or when a value is missing
 * or of the wrong type.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Pockets.Domain;

namespace Pockets.Net
{
    // The host decides the size limit and the death mode and publishes them as room
    // properties; clients read them back instead of using their own config.
    internal static class HostSettings
    {
        private const string MaxSizeKey = "pockets.maxSize";
        private const string DropOnDeathKey = "pockets.dropOnDeath";

        internal static void Publish()
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            {
                return;
            }

            Room room = PhotonNetwork.CurrentRoom;
            var properties = new Hashtable
            {
                { MaxSizeKey, (int)ConfigurationController.LocalMaxValuableSize },
                { DropOnDeathKey, ConfigurationController.LocalDropOnDeath }
            };
            room.SetCustomProperties(properties);
        }

        internal static bool TryGetMaxSize(out PocketSize size)
        {
            size = PocketSize.Tiny;
            // UseHostValues is tested first, so CurrentRoom is read only while in a room. The
            // result is true only when the value exists, is an int and maps to a PocketSize;
            // otherwise size stays Tiny.
            return UseHostValues
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(MaxSizeKey, out object value)
                && value is int volume
                && SizePolicy.TryFromGameVolume(volume, out size);
        }

        internal static bool TryGetDropOnDeath(out bool drop)
        {
            // Stays true whenever no host value is read.
            drop = true;
            if (UseHostValues && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(DropOnDeathKey, out object value) && value is bool hostDrop)
            {
                drop = hostDrop;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The host itself and singleplayer never read room values.
        /// </summary>
        private static bool UseHostValues => PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient;
    }
}
