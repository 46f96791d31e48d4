/*
 * Carries the dying player's key and a Cancel flag that can be set.
 */
namespace Pockets.Api
{
    public sealed class PlayerDyingEventArgs
    {
        public PlayerDyingEventArgs(int playerKey)
        {
            PlayerKey = playerKey;
        }

        public int PlayerKey { get; }
        public bool Cancel { get; set; }
    }
}
