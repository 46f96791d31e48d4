/*
 * Attached to each valuable, it moves the object in and out of a player's pocket. A store or
 * release starts on the owning client through RequestStore or RequestRelease. It then goes to the
 * MasterClient, or runs directly in singleplayer, and is checked by PocketSync. ApplyStored or
 * ApplyReleased then applies it on every peer, updating the PocketsApi registry, hiding or showing
 * the object and raising events. Hide saves the scale, collider flags and kinematic state that
 * Show restores, so the two must alternate.
 */
using System.Collections;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Pockets.Net
{
    // Store and release requests are validated on the MasterClient, which then broadcasts
    // the result to everyone so one authoritative state is kept.
    internal sealed class PocketedValuable : MonoBehaviourPun
    {
        /// <summary>
        /// Shrinks a hidden valuable to 1% of its scale, so a local scale of 1 becomes 0.01.
        /// </summary>
        private const float HiddenScaleFactor = 0.01f;
        /// <summary>
        /// Length of the aim ray, and the drop distance when the ray hits nothing.
        /// </summary>
        private const float ReleaseDistance = 1.5f;
        /// <summary>
        /// Largest allowed distance between a requested drop point and the player, checked by
        /// CanRelease.
        /// </summary>
        private const float MaxReleaseDistanceFromPlayer = 10f;
        /// <summary>
        /// How long AutoGrab keeps the released valuable in the player's grip.
        /// </summary>
        private const float AutoGrabSeconds = 1.5f;

        internal ValuableObject Valuable => valuable;
        internal PhysGrabObject PhysGrabObject => physGrabObject;
        internal bool IsPocketed { get; private set; }
        internal int PlayerKey { get; private set; } = PlayerKeys.NoPlayer;
        internal int Slot { get; private set; } = -1;

        /// <summary>
        /// The valuable key stored in PocketState: the PhotonView ID in multiplayer, the object's
        /// instance ID in singleplayer.
        /// </summary>
        internal int Key => SemiFunc.IsMultiplayer() ? photonView.ViewID : gameObject.GetInstanceID();

        private PhysGrabObject physGrabObject;
        private ValuableObject valuable;
        private Rigidbody body;
        /// <summary>
        /// Hide fills these at matching indexes so that Show can restore each collider's enabled
        /// flag.
        /// </summary>
        private Collider[] colliders = new Collider[0];
        private bool[] colliderStates = new bool[0];
        private Vector3 originalScale = Vector3.one;
        private bool bodyWasKinematic;
        /// <summary>
        /// Extent length of the hidden object's bounds, used to push a drop point away from a hit
        /// surface.
        /// </summary>
        private float releaseOffset;

        private void Awake()
        {
            physGrabObject = GetComponent<PhysGrabObject>();
            valuable = GetComponent<ValuableObject>();
            body = GetComponent<Rigidbody>();
        }

        private void Update()
        {
            if (IsPocketed)
            {
                // Keeps the hidden object deactivated every frame.
                physGrabObject.OverrideDeactivate(0.1f);
            }
        }

        // A pocketed valuable can be destroyed (level change or disconnect), so report the removal.
        private void OnDestroy()
        {
            if (!IsPocketed)
            {
                return;
            }

            int playerKey = PlayerKey;
            int slot = Slot;
            int valuableKey = Key;
            // The registry entry is dropped before the event and UI refresh, so it is gone even if
            // those throw.
            Api.PocketsApi.Forget(playerKey, slot);
            try
            {
                // The event carries a null valuable because the object is being destroyed.
                Api.PocketsApi.RaiseRemoved(new Api.PocketEvent(playerKey, slot, valuableKey, null));
                RefreshLocalSlot(playerKey, slot);
            }
            catch (System.Exception exception)
            {
                PocketsPlugin.Logger.LogWarning($"Could not refresh slot {slot} after {name} was destroyed: {exception.Message}");
            }
        }

        internal void RequestStore(int slot)
        {
            PlayerAvatar avatar = PlayerAvatar.instance;
            if (avatar == null)
            {
                return;
            }

            int playerKey = PlayerKeys.Of(avatar);
            if (SemiFunc.IsMultiplayer())
            {
                // Only the MasterClient decides; the request carries the slot and the sender's
                // player key.
                photonView.RPC(nameof(RequestStoreRpc), RpcTarget.MasterClient, slot, playerKey);
            }
            else
            {
                ProcessStoreRequest(slot, playerKey);
            }
        }

        [PunRPC]
        private void RequestStoreRpc(int slot, int playerKey, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.IsMasterClient())
            {
                return;
            }

            // The key must resolve to an avatar, and SemiFunc.MasterAndOwnerOnlyRPC must accept
            // the sender against that avatar's PhotonView, before the request is processed.
            PlayerAvatar avatar = PlayerKeys.Resolve(playerKey);
            if (avatar == null || !SemiFunc.MasterAndOwnerOnlyRPC(info, avatar.photonView))
            {
                return;
            }

            ProcessStoreRequest(slot, playerKey);
        }

        private void ProcessStoreRequest(int slot, int playerKey)
        {
            if (!PocketSync.CanStore(this, slot, playerKey, out string reason))
            {
                PocketsPlugin.Logger.LogInfo($"Store refused for {name}: {reason}");
                return;
            }

            if (SemiFunc.IsMultiplayer())
            {
                // Sent to All, including the MasterClient itself, so every peer applies the same
                // store through StoredRpc.
                photonView.RPC(nameof(StoredRpc), RpcTarget.All, playerKey, slot);
            }
            else
            {
                ApplyStored(playerKey, slot);
            }
        }

        [PunRPC]
        private void StoredRpc(int playerKey, int slot, PhotonMessageInfo info = default)
        {
            // Applies only when SemiFunc.MasterOnlyRPC accepts the sender.
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }

            ApplyStored(playerKey, slot);
        }

        private void ApplyStored(int playerKey, int slot)
        {
            Api.PlayerPockets pockets = Api.PocketsApi.GetOrCreate(playerKey);
            // Refuses a second store of an already pocketed valuable, or a slot that TryStore
            // rejects, such as a repeat of state already received.
            if (IsPocketed || !pockets.State.TryStore(slot, Key))
            {
                PocketsPlugin.Logger.LogWarning($"Could not register {name} in slot {slot} of player {playerKey}; ignoring the store.");
                return;
            }

            // Valuables and State must stay aligned on the same slot index.
            pockets.Valuables[slot] = valuable;
            IsPocketed = true;
            PlayerKey = playerKey;
            Slot = slot;
            if (playerKey == PlayerKeys.Local())
            {
                // Only the owner's own inventory needs the icon.
                Ui.ValuableIconRenderer.Ensure(gameObject);
            }

            // Hide runs after the registry is updated and before the event, so handlers see the
            // object already hidden.
            Hide();
            PocketsPlugin.Logger.LogInfo($"Stored {name} (value {valuable.dollarValueCurrent:F0}) in slot {slot} of player {playerKey}");
            Api.PocketsApi.RaiseStored(new Api.PocketEvent(playerKey, slot, Key, valuable));
            RefreshLocalSlot(playerKey, slot);
        }

        // Used to hand out the current state to a late joiner.
        internal void SendStateTo(Player target, int playerKey, int slot)
        {
            // Reuses StoredRpc aimed at one player. OnPlayerEnteredRoom calls this only on the
            // MasterClient, as StoredRpc expects.
            if (SemiFunc.IsMultiplayer() && IsPocketed)
            {
                photonView.RPC(nameof(StoredRpc), target, playerKey, slot);
            }
        }

        internal void RequestRelease(bool autoGrab = true, int spread = 0)
        {
            PlayerAvatar avatar = PlayerAvatar.instance;
            // Only the local player whose pocket holds the valuable can ask to release it.
            if (avatar == null || !IsPocketed || PlayerKey != PlayerKeys.Of(avatar))
            {
                return;
            }

            // The drop pose comes from the requester's own camera and is sent with the request.
            ComputeReleasePose(spread, out Vector3 position, out Quaternion rotation);
            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC(nameof(RequestReleaseRpc), RpcTarget.MasterClient, Slot, PlayerKey, position, rotation, autoGrab);
            }
            else
            {
                ProcessReleaseRequest(Slot, PlayerKey, position, rotation, autoGrab);
            }
        }

        [PunRPC]
        private void RequestReleaseRpc(int slot, int playerKey, Vector3 position, Quaternion rotation, bool autoGrab, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.IsMasterClient())
            {
                return;
            }

            PlayerAvatar avatar = PlayerKeys.Resolve(playerKey);
            if (avatar == null || !SemiFunc.MasterAndOwnerOnlyRPC(info, avatar.photonView))
            {
                return;
            }

            ProcessReleaseRequest(slot, playerKey, position, rotation, autoGrab);
        }

        private void ProcessReleaseRequest(int slot, int playerKey, Vector3 position, Quaternion rotation, bool autoGrab)
        {
            PlayerAvatar avatar = PlayerKeys.Resolve(playerKey);
            // CanRelease checks the requested pose against the avatar's position with a 10-unit
            // limit.
            if (!PocketSync.CanRelease(this, slot, playerKey, position, avatar, MaxReleaseDistanceFromPlayer, out string reason))
            {
                PocketsPlugin.Logger.LogInfo($"Release refused for {name}: {reason}");
                return;
            }

            BroadcastRelease(slot, playerKey, position, rotation, autoGrab);
        }

        /// <summary>
        /// Sends the release to every peer without running CanRelease itself; ProcessReleaseRequest
        /// calls it only after the checks pass.
        /// </summary>
        internal void BroadcastRelease(int slot, int playerKey, Vector3 position, Quaternion rotation, bool autoGrab)
        {
            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC(nameof(ReleasedRpc), RpcTarget.All, playerKey, slot, position, rotation, autoGrab);
            }
            else
            {
                ApplyReleased(playerKey, slot, position, rotation, autoGrab);
            }
        }

        [PunRPC]
        private void ReleasedRpc(int playerKey, int slot, Vector3 position, Quaternion rotation, bool autoGrab, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }

            ApplyReleased(playerKey, slot, position, rotation, autoGrab);
        }

        private void ApplyReleased(int playerKey, int slot, Vector3 position, Quaternion rotation, bool autoGrab)
        {
            Api.PlayerPockets pockets = Api.PocketsApi.Find(playerKey);
            // The valuable's own slot fields and the registry must all agree before anything
            // changes; a mismatch is logged and ignored.
            if (!IsPocketed || PlayerKey != playerKey || Slot != slot || pockets == null || !pockets.State.TryRelease(slot, out int valuableKey))
            {
                PocketsPlugin.Logger.LogWarning($"Could not release {name} from slot {slot} of player {playerKey}; ignoring the release.");
                return;
            }

            int storedKey = Key;
            pockets.Valuables[slot] = null;
            IsPocketed = false;
            PlayerKey = PlayerKeys.NoPlayer;
            Slot = -1;
            // Show comes before Teleport, so the object is back at full scale with its colliders
            // on when it is moved.
            Show();

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // Only the MasterClient or singleplayer moves the object; other peers only show it
                // again.
                physGrabObject.Teleport(position, rotation);
            }

            PocketsPlugin.Logger.LogInfo($"Released {name} (value {valuable.dollarValueCurrent:F0}) from slot {slot} of player {playerKey}");
            Api.PocketsApi.RaiseRemoved(new Api.PocketEvent(playerKey, slot, storedKey, valuable));
            RefreshLocalSlot(playerKey, slot);

            PlayerAvatar avatar = PlayerAvatar.instance;
            // Auto-grab runs only on the releasing player's client, and not once that player is
            // dead.
            if (autoGrab && playerKey == PlayerKeys.Local() && avatar != null && !avatar.deadSet)
            {
                StartCoroutine(AutoGrab());
            }
        }

        private void ComputeReleasePose(int spread, out Vector3 position, out Quaternion rotation)
        {
            Camera camera = Camera.main;
            if (camera == null)
            {
                position = transform.position;
                rotation = transform.rotation;
                return;
            }

            Transform view = camera.transform;
            // Besides the vision-obstruction mask, ray hits ignore the Ignore Raycast and
            // CollisionCheck layers.
            int mask = SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Ignore Raycast", "CollisionCheck");
            rotation = Quaternion.LookRotation(view.forward, Vector3.up);
            // A hit point is pushed out along the surface normal by releaseOffset so the restored
            // object starts clear of the surface. A miss places the point 1.5 units ahead of the
            // camera.
            position = Physics.Raycast(view.position, view.forward, out RaycastHit hit, ReleaseDistance, mask)
                ? hit.point + hit.normal * releaseOffset
                : view.position + view.forward * ReleaseDistance;
            // Spread shifts the point sideways by 0.25 units per step; spread -1 moves it 0.25
            // units left.
            position += view.right * (spread * 0.25f);
        }

        private IEnumerator AutoGrab()
        {
            float remaining = AutoGrabSeconds;
            // Each frame re-applies a 0.1 second grab override. This stops when 1.5 seconds pass,
            // the Grab input is released, or the object or grabber is gone.
            while (remaining > 0f && physGrabObject != null && PhysGrabber.instance != null)
            {
                PhysGrabber.instance.OverrideGrab(physGrabObject, 0.1f, false);
                if (SemiFunc.InputUp(InputKey.Grab))
                {
                    break;
                }

                remaining -= UnityEngine.Time.deltaTime;
                yield return null;
            }
        }

        private void Hide()
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // Server-side cleanup, so every peer sees it: drops whoever is holding it
                // (a dying player included).
                foreach (PhysGrabber grabber in physGrabObject.playerGrabbing.ToList())
                {
                    grabber.OverrideGrabRelease(photonView.ViewID, 0.5f);
                }

                // Only if not committed to an ongoing extraction
                if (!valuable.committedToExtraction)
                {
                    valuable.RemoveFromDollarHaulList();
                }
            }

            // Shrink it and disable its colliders.
            originalScale = transform.localScale;
            // Colliders are read fresh on each Hide and their flags saved, so Show restores the
            // earlier state, including colliders that were already off.
            colliders = GetComponentsInChildren<Collider>();
            colliderStates = colliders.Select(collider => collider.enabled).ToArray();
            // The bounds start as a point at the pivot, so releaseOffset also covers the pivot's
            // distance from the colliders.
            Bounds bounds = new Bounds(transform.position, Vector3.zero);
            foreach (Collider collider in colliders)
            {
                bounds.Encapsulate(collider.bounds);
                collider.enabled = false;
            }

            // Measured before the shrink, so it reflects the full-size object.
            releaseOffset = bounds.extents.magnitude;
            transform.localScale = originalScale * HiddenScaleFactor;
            if (body != null)
            {
                // The previous kinematic flag is saved so Show can put it back.
                bodyWasKinematic = body.isKinematic;
                body.isKinematic = true;
            }

            // Deactivated at once; Update then renews this every frame while the valuable is
            // pocketed.
            physGrabObject.OverrideDeactivate(0.1f);
        }

        private void Show()
        {
            transform.localScale = originalScale;
            for (int index = 0; index < colliders.Length; index++)
            {
                // Skips destroyed colliders and any index without a saved flag.
                if (colliders[index] != null && index < colliderStates.Length)
                {
                    colliders[index].enabled = colliderStates[index];
                }
            }

            if (body != null)
            {
                body.isKinematic = bodyWasKinematic;
            }

            // Clears the deactivate override that Hide and Update kept renewing.
            physGrabObject.OverrideDeactivateReset();
        }

        private static void RefreshLocalSlot(int playerKey, int slot)
        {
            // Only the local player's inventory UI is refreshed. UpdateUI then triggers the
            // InventorySpot postfix that refreshes the slot view.
            if (playerKey != PlayerKeys.Local() || Inventory.instance == null)
            {
                return;
            }

            InventorySpot spot = Inventory.instance.GetSpotByIndex(slot);
            if (spot != null)
            {
                spot.UpdateUI();
            }
        }
    }
}
