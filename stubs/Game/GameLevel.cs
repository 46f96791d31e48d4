// Driving only: builds a level of the stand-in game (the game's scenes cannot be had here) and
// finds its objects for the host and the tests.
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class GameLevel
{
    /// <summary>The Resources folders the game ships its valuables in, one per size.</summary>
    public static readonly string[] Folders =
    {
        "valuables/01 tiny", "valuables/02 small", "valuables/03 medium", "valuables/04 big",
        "valuables/05 wide", "valuables/06 tall", "valuables/07 very tall",
    };

    // Name, size, value, box size, colour. Pearl has no MeshRenderer.
    private static readonly (string Name, ValuableObject.VolumeType Type, float Value, Vector3 Size, Color Colour)[] Valuables =
    {
        ("Ring", ValuableObject.VolumeType.Tiny, 250f, new Vector3(0.1f, 0.1f, 0.1f), new Color(0.9f, 0.8f, 0.2f)),
        ("Watch", ValuableObject.VolumeType.Tiny, 640f, new Vector3(0.12f, 0.04f, 0.12f), new Color(0.7f, 0.7f, 0.75f)),
        ("Pearl", ValuableObject.VolumeType.Tiny, 120f, new Vector3(0.08f, 0.08f, 0.08f), Color.white),
        ("Goblet", ValuableObject.VolumeType.Small, 2849f, new Vector3(0.2f, 0.3f, 0.2f), new Color(0.8f, 0.6f, 0.1f)),
        ("Vase", ValuableObject.VolumeType.Medium, 4100f, new Vector3(0.4f, 0.6f, 0.4f), new Color(0.2f, 0.4f, 0.9f)),
        ("Clock", ValuableObject.VolumeType.Big, 6000f, new Vector3(0.8f, 0.8f, 0.8f), new Color(0.5f, 0.3f, 0.1f)),
        ("Painting", ValuableObject.VolumeType.Wide, 7500f, new Vector3(1.4f, 0.8f, 0.1f), new Color(0.8f, 0.2f, 0.2f)),
        ("Statue", ValuableObject.VolumeType.Tall, 9000f, new Vector3(0.5f, 1.4f, 0.5f), new Color(0.6f, 0.6f, 0.6f)),
        ("Harp", ValuableObject.VolumeType.VeryTall, 12000f, new Vector3(0.6f, 2f, 0.4f), new Color(0.9f, 0.7f, 0.3f)),
    };

    public static bool Built => EnemyDirector.instance != null;

    /// <summary>
    /// Replaces the scene (objects flagged to be kept, such as plug-ins, stay) with a level: the
    /// player, three inventory slots, the enemy director, the valuables, one game item and a wall.
    /// Its Start methods run in the next frame.
    /// </summary>
    public static void Build()
    {
        // Unity's GameObject has no static list of all objects; this stub keeps one, and Unity
        // code would walk the scene roots or call FindObjectsOfType instead.
        foreach (GameObject old in GameObject.all.Where(o => o.hideFlags == HideFlags.None && o.transform.parent == null).ToList())
        {
            Object.Destroy(old);
        }

        ValuableObject.dollarHaulList.Clear();
        PlayerAvatar avatar = AddAvatar(PhotonNetwork.LocalPlayer, Vector3.zero);
        PlayerAvatar.instance = avatar;
        PhysGrabber.instance = avatar.physGrabber;
        avatar.gameObject.AddComponent<PlayerController>();
        GameObject eyes = new GameObject("Main Camera");
        eyes.transform.SetParent(avatar.transform, false);
        eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        // This stub lets Camera.main be assigned. In Unity it is read-only and returns the first
        // enabled camera tagged MainCamera.
        Camera.main = eyes.AddComponent<Camera>();

        Inventory inventory = new GameObject("Inventory", true).AddComponent<Inventory>();
        for (int index = 0; index < 3; index++)
        {
            GameObject spotObject = new GameObject("Inventory Spot " + (index + 1), true);
            spotObject.transform.SetParent(inventory.transform, false);
            InventorySpot spot = spotObject.AddComponent<InventorySpot>();
            spot.inventorySpotIndex = index;
            spot.noItem = UiChild<TextMeshProUGUI>(spotObject, "No Item");
            spot.noItem.text = "Empty";
            spot.inventoryIcon = UiChild<Image>(spotObject, "Icon");
            // This stub lets RectTransform.rect be set directly. In Unity it is read-only and is
            // worked out from the anchors, pivot and sizeDelta.
            spot.inventoryIcon.rectTransform.rect = new Rect(-50f, -50f, 100f, 100f);
            inventory.spots.Add(spot);
        }

        new GameObject("Enemy Director").AddComponent<EnemyDirector>();

        for (int index = 0; index < Valuables.Length; index++)
        {
            var spec = Valuables[index];
            GameObject valuableObject = Body(spec.Name, new Vector3((index - 4) * 0.8f, 0.5f, 3f), spec.Size, 10 + index, spec.Name != "Pearl" ? spec.Colour : (Color?)null);
            ValuableObject valuable = valuableObject.AddComponent<ValuableObject>();
            valuable.volumeType = spec.Type;
            valuable.dollarValueOriginal = spec.Value;
            // Unity's Resources has no Register method; there, assets in Resources folders are
            // shipped with the build and only loaded.
            Resources.Register(Folders[(int)spec.Type], valuableObject);
        }

        Body("Grenade", new Vector3(-1.5f, 0.5f, 1f), new Vector3(0.1f, 0.15f, 0.1f), 30, new Color(0.2f, 0.5f, 0.2f));
        GameObject wall = new GameObject("Wall");
        wall.transform.position = new Vector3(1f, 1.5f, 0f);
        // Unity's Collider is abstract, so AddComponent cannot add one, and it has no size
        // property; this stub's Collider takes a size directly.
        wall.AddComponent<Collider>().size = new Vector3(0.2f, 3f, 3f);
        SyncAvatars();
    }

    /// <summary>
    /// Gives every player of the room an avatar, the local one included, once a level is built.
    /// </summary>
    public static void SyncAvatars()
    {
        if (!Built)
        {
            return;
        }

        PlayerAvatar.instance.photonView.ViewID = AvatarViewId(PhotonNetwork.LocalPlayer);
        foreach (Player player in PhotonNetwork.PlayerList.Where(p => AvatarOf(p) == null))
        {
            AddAvatar(player, new Vector3(2f * player.ActorNumber, 0f, 0f));
        }
    }

    public static PlayerAvatar AvatarOf(Player player) => PlayerAvatar.all.FirstOrDefault(a => a != null && a.photonView.Owner == player);

    public static GameObject Find(string name) => GameObject.all.FirstOrDefault(o => o.name == name);

    /// <summary>The extraction commits what the haul holds.</summary>
    public static void Extract()
    {
        foreach (GameObject hauled in ValuableObject.dollarHaulList)
        {
            hauled.GetComponent<ValuableObject>().committedToExtraction = true;
        }
    }

    private static int AvatarViewId(Player player) => player.ActorNumber * 1000 + 1;

    private static PlayerAvatar AddAvatar(Player owner, Vector3 position)
    {
        GameObject body = new GameObject(owner == PhotonNetwork.LocalPlayer ? "Player" : "Player " + owner.ActorNumber) { layer = LayerMask.NameToLayer("Player") };
        body.transform.position = position;
        PhotonView view = body.AddComponent<PhotonView>();
        view.ViewID = AvatarViewId(owner);
        view.Owner = owner;
        PlayerAvatar avatar = body.AddComponent<PlayerAvatar>();
        avatar.physGrabber = body.AddComponent<PhysGrabber>();
        return avatar;
    }

    private static T UiChild<T>(GameObject parent, string name) where T : Component
    {
        GameObject child = new GameObject(name, true);
        child.transform.SetParent(parent.transform, false);
        return child.AddComponent<T>();
    }

    // A grabbable body with a collider, a rigid body, a network view and, given a colour, a mesh.
    private static GameObject Body(string name, Vector3 position, Vector3 size, int viewId, Color? colour)
    {
        GameObject body = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObject") };
        body.transform.position = position;
        body.AddComponent<Collider>().size = size;
        body.AddComponent<Rigidbody>();
        body.AddComponent<PhysGrabObject>();
        body.AddComponent<PhotonView>().ViewID = viewId;
        if (colour.HasValue)
        {
            GameObject mesh = new GameObject(name + " Mesh");
            mesh.transform.SetParent(body.transform, false);
            // Unity's Mesh has no constructor that takes Bounds.
            mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh(new Bounds(Vector3.zero, size));
            mesh.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material { color = colour.Value } };
        }

        return body;
    }
}
