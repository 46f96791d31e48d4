/*
 * Identifies players by their avatar's PhotonView ID in multiplayer and by -1 in singleplayer.
 * NoPlayer marks a missing local avatar.
 */
namespace Pockets.Net
{
    internal static class PlayerKeys
    {
        internal const int SingleplayerKey = -1;
        internal const int NoPlayer = int.MinValue;

        internal static int Of(PlayerAvatar avatar)
        {
            return SemiFunc.IsMultiplayer() ? avatar.photonView.ViewID : SingleplayerKey;
        }

        internal static int Local()
        {
            PlayerAvatar avatar = PlayerAvatar.instance;
            return avatar == null ? NoPlayer : Of(avatar);
        }

        internal static PlayerAvatar Resolve(int playerKey)
        {
            // In singleplayer every key resolves to the local avatar.
            return SemiFunc.IsMultiplayer()
                ? SemiFunc.PlayerAvatarGetFromPhotonID(playerKey)
                : PlayerAvatar.instance;
        }
    }
}
