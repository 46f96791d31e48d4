// Stand-in for the game's own classes that the plug-in calls. The game cannot be had here; these
// keep its behaviour as far as the plug-in's callers show it. Methods that Harmony patches are
// kept out of inlining.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum InputKey { Grab, Inventory1, Inventory2, Inventory3 }

public static class SemiFunc
{
    private static readonly Dictionary<InputKey, int> DownFrame = new Dictionary<InputKey, int>();
    private static readonly Dictionary<InputKey, int> UpFrame = new Dictionary<InputKey, int>();

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    // Levels are the scenes that have an enemy director (not the lobby, the shop or the menu).
    public static bool RunIsLevel() => EnemyDirector.instance != null;

    // In multiplayer, only an RPC sent by the master client passes.
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender == PhotonNetwork.MasterClient;

    // In multiplayer, only the master client acts, and only on an RPC sent by the view's owner.
    public static bool MasterAndOwnerOnlyRPC(PhotonMessageInfo info, PhotonView photonView) =>
        !IsMultiplayer() || (PhotonNetwork.IsMasterClient && info.Sender == photonView.Owner);

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int viewId) =>
        PlayerAvatar.all.FirstOrDefault(avatar => avatar != null && avatar.photonView.ViewID == viewId);

    public static int LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObject", "CollisionCheck");

    public static bool InputDown(InputKey key) => DownFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;
    public static bool InputUp(InputKey key) => UpFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;

    /// <summary>Driving only: the key goes down in the next frame.</summary>
    public static void Press(InputKey key) => DownFrame[key] = Time.frameCount + 1;

    /// <summary>Driving only: the key comes up in the next frame.</summary>
    public static void Lift(InputKey key) => UpFrame[key] = Time.frameCount + 1;
}

public class PlayerAvatar : MonoBehaviourPun
{
    public static PlayerAvatar instance;
    internal static readonly List<PlayerAvatar> all = new List<PlayerAvatar>();

    public bool isDisabled;
    public bool deadSet;
    public PhysGrabber physGrabber;

    private void Awake() => all.Add(this);

    private void OnDestroy() => all.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathRPC(int enemyIndex)
    {
        deadSet = true;
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public float InputDisableTimer;

    private void Awake() => instance = this;

    private void Update() => InputDisableTimer = Mathf.Max(0f, InputDisableTimer - Time.deltaTime);
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    private float deactivateTimer;

    /// <summary>The game leaves the object out of its physics while this is on.</summary>
    public bool deactivated => deactivateTimer > 0f;

    private void Update() => deactivateTimer = Mathf.Max(0f, deactivateTimer - Time.deltaTime);

    public void OverrideDeactivate(float time) => deactivateTimer = time;

    public void OverrideDeactivateReset() => deactivateTimer = 0f;

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
    }
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;

    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    private float overrideGrabTimer;

    // An override grab lasts while it is renewed; a grab of the player's own lasts until dropped.
    private void Update()
    {
        if (overrideGrabTimer > 0f && (overrideGrabTimer -= Time.deltaTime) <= 0f)
        {
            Release();
        }
    }

    // A deactivated object cannot be grabbed.
    public void OverrideGrab(PhysGrabObject target, float time, bool grabRelease)
    {
        if (target.deactivated)
        {
            return;
        }

        if (grabbedPhysGrabObject != target)
        {
            Grab(target);
        }

        overrideGrabTimer = time;
    }

    public void OverrideGrabRelease(int photonViewId, float time)
    {
        PhotonView view = grabbedPhysGrabObject != null ? grabbedPhysGrabObject.GetComponent<PhotonView>() : null;
        if (view != null && view.ViewID == photonViewId)
        {
            Release();
        }
    }

    /// <summary>Driving only: the player grabs an object.</summary>
    public void Grab(PhysGrabObject target)
    {
        Release();
        grabbed = true;
        grabbedPhysGrabObject = target;
        target.playerGrabbing.Add(this);
        overrideGrabTimer = 0f;
    }

    /// <summary>Driving only: the player lets go.</summary>
    public void Release()
    {
        if (grabbedPhysGrabObject != null)
        {
            grabbedPhysGrabObject.playerGrabbing.Remove(this);
        }

        grabbed = false;
        grabbedPhysGrabObject = null;
        overrideGrabTimer = 0f;
    }
}

public class ValuableObject : MonoBehaviour
{
    public enum VolumeType { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }

    /// <summary>The round's haul: what the extraction points count.</summary>
    public static readonly List<GameObject> dollarHaulList = new List<GameObject>();

    public VolumeType volumeType;
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public bool committedToExtraction;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        dollarValueCurrent = dollarValueOriginal;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToDollarHaulList()
    {
        if (!dollarHaulList.Contains(gameObject))
        {
            dollarHaulList.Add(gameObject);
        }
    }

    public void RemoveFromDollarHaulList() => dollarHaulList.Remove(gameObject);
}

public class InventorySpot : MonoBehaviour
{
    public int inventorySpotIndex;
    public TextMeshProUGUI noItem;
    public Image inventoryIcon;
    /// <summary>The game's own item kept in this slot, or null.</summary>
    public PhysGrabObject currentItem;

    private void Start() => UpdateUI();

    private void Update()
    {
        if (SemiFunc.InputDown(InputKey.Inventory1 + inventorySpotIndex))
        {
            HandleInput();
        }
    }

    // The game's handling: takes its item out of the slot, or puts the held item into a free slot.
    // Valuables do not go into the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleInput()
    {
        PhysGrabber grabber = PhysGrabber.instance;
        if (currentItem != null)
        {
            PhysGrabObject item = currentItem;
            currentItem = null;
            item.gameObject.SetActive(true);
            grabber.Grab(item);
        }
        else if (!IsOccupied() && grabber.grabbed && grabber.grabbedPhysGrabObject.GetComponent<ValuableObject>() == null)
        {
            currentItem = grabber.grabbedPhysGrabObject;
            grabber.Release();
            currentItem.gameObject.SetActive(false);
        }

        UpdateUI();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOccupied() => currentItem != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateUI()
    {
        noItem.enabled = !IsOccupied();
        inventoryIcon.sprite = null;
    }

    public void SetEmoji(Sprite emoji) => inventoryIcon.sprite = emoji;
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public List<InventorySpot> spots = new List<InventorySpot>();

    private void Awake() => instance = this;

    public InventorySpot GetSpotByIndex(int index) => index >= 0 && index < spots.Count ? spots[index] : null;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    private void Awake() => instance = this;

    // The game sets up the level's enemies here; the stand-in's levels have none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}
