// The start: plays BepInEx's and the game's part. Loads the Pockets plug-in through the
// chainloader, then reads one command a line and prints what the game shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

internal static class Program
{
    // What each remote player asked to store, by actor and slot, so a later press asks to release it.
    private static readonly Dictionary<(int Actor, int Slot), GameObject> RemoteSlots = new Dictionary<(int, int), GameObject>();
    private static ConfigFile config;

    private static void Main(string[] args)
    {
        Paths.SetRootPath(args.Length > 0 ? args[0] : "BepInEx");
        // BepInEx's Chainloader has no Load that takes an assembly; BepInEx finds plug-ins by
        // scanning its plugins folder.
        config = Chainloader.Load(Assembly.Load("Pockets")).First().Config;
        // Unity's Time has no Step or Run members; in this stub the host calls them to move the
        // game on.
        Time.Step();
        Console.WriteLine("Ready. Commands: level, grab NAME, drop, slot N, wait SECONDS, turn DEGREES, die, haul NAME, extract, destroy NAME, set KEY VALUE, f10, show, host, join SIZE DROP, peer join|leave N|N grab NAME|N slot K|N die|N rpc NAME METHOD ARG..., master, quit");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                continue;
            }

            if (words[0] == "quit")
            {
                break;
            }

            try
            {
                float seconds = Run(words);
                Time.Run(seconds);
            }
            catch (Exception exception)
            {
                Exception cause = exception is TargetInvocationException { InnerException: not null } ? exception.InnerException : exception;
                Console.WriteLine("error: " + cause.Message);
                Time.Step();
            }
        }
    }

    // Carries out one command and returns how long the game then runs.
    private static float Run(string[] words)
    {
        string rest = string.Join(" ", words.Skip(1));
        switch (words[0])
        {
            case "level":
                GameLevel.Build();
                RemoteSlots.Clear();
                break;
            case "grab":
                PhysGrabber.instance.Grab(Grabbable(rest));
                break;
            case "drop":
                PhysGrabber.instance.Release();
                SemiFunc.Lift(InputKey.Grab);
                break;
            case "slot":
                SemiFunc.Press(SlotKey(words[1]));
                break;
            case "wait":
                return Number(words[1]);
            case "turn":
                Transform player = PlayerAvatar.instance.transform;
                player.rotation = Quaternion.AngleAxis(Number(words[1]), Vector3.up) * player.rotation;
                break;
            case "die":
                PlayerAvatar.instance.PlayerDeathRPC(0);
                break;
            case "haul":
                Valuable(rest).AddToDollarHaulList();
                break;
            case "extract":
                GameLevel.Extract();
                break;
            case "destroy":
                UnityEngine.Object.Destroy(Named(rest));
                break;
            case "set":
                (config.Find(words[1]) ?? throw new ArgumentException("no config entry " + words[1])).SetSerializedValue(words[2]);
                break;
            case "f10":
                // The Input System's key controls have no Press method; Unity tests press keys
                // through InputTestFixture.
                Keyboard.current.f10Key.Press();
                break;
            case "show":
                Show();
                break;
            case "host":
                // PUN has no HostRoom, and its JoinRoom takes a room name, not room properties. A
                // real room is created and joined through the Photon servers.
                PhotonNetwork.HostRoom();
                GameLevel.SyncAvatars();
                break;
            case "join":
                int size = (int)Enum.Parse<ValuableObject.VolumeType>(words[1], true);
                PhotonNetwork.JoinRoom(new Hashtable { { "pockets.maxSize", size }, { "pockets.dropOnDeath", bool.Parse(words[2]) } });
                GameLevel.SyncAvatars();
                break;
            case "peer":
                Peer(words);
                break;
            case "master":
                PhotonNetwork.SetMasterClient(PhotonNetwork.LocalPlayer);
                break;
            default:
                throw new ArgumentException("unknown command " + words[0]);
        }

        return 0f;
    }

    // What the remote peers do, as their copy of the game and plug-in would send it here.
    private static void Peer(string[] words)
    {
        if (!PhotonNetwork.InRoom)
        {
            throw new InvalidOperationException("not in a room: use host or join first");
        }

        if (words[1] == "join")
        {
            PhotonNetwork.AddRemotePlayer();
            GameLevel.SyncAvatars();
            return;
        }

        if (words[1] == "leave")
        {
            PhotonNetwork.RemovePlayer(Remote(words[2]));
            return;
        }

        Player peer = Remote(words[1]);
        PlayerAvatar avatar = GameLevel.AvatarOf(peer) ?? throw new InvalidOperationException("no level: use level first");
        int key = avatar.photonView.ViewID;
        switch (words[2])
        {
            case "grab":
                avatar.physGrabber.Grab(Grabbable(string.Join(" ", words.Skip(3))));
                break;
            case "slot":
                int slot = SlotKey(words[3]) - InputKey.Inventory1;
                PhysGrabObject held = avatar.physGrabber.grabbedPhysGrabObject;
                if (held != null && held.GetComponent<ValuableObject>() != null)
                {
                    RemoteSlots[(peer.ActorNumber, slot)] = held.gameObject;
                    // PUN's PhotonView has no Receive method. There, an RPC arrives over the
                    // network and is dispatched by name to a method marked PunRPC, with the sender
                    // given in PhotonMessageInfo.
                    held.GetComponent<PhotonView>().Receive("RequestStoreRpc", peer, slot, key);
                }
                else if (RemoteSlots.Remove((peer.ActorNumber, slot), out GameObject stored) && stored != null)
                {
                    Vector3 dropAt = avatar.transform.position + Vector3.up * 1.6f + avatar.transform.forward * 1.5f;
                    stored.GetComponent<PhotonView>().Receive("RequestReleaseRpc", peer, slot, key, dropAt, avatar.transform.rotation, true);
                }
                else
                {
                    Console.WriteLine($"player {peer} holds no valuable and has none in slot {slot + 1}");
                }

                break;
            case "die":
                avatar.PlayerDeathRPC(0);
                break;
            case "rpc":
                PhotonView view = Named(words[3]).GetComponent<PhotonView>() ?? throw new ArgumentException(words[3] + " has no PhotonView");
                view.Receive(words[4], peer, words.Skip(5).Select(Argument).ToArray());
                break;
            default:
                throw new ArgumentException("unknown peer command " + words[2]);
        }
    }

    private static void Show()
    {
        string local = SemiFunc.IsMultiplayer() ? PlayerAvatar.instance?.photonView.ViewID.ToString() : "-1";
        Console.WriteLine($"player keys: local {local}" + string.Concat(PhotonNetwork.PlayerList.Where(p => p != PhotonNetwork.LocalPlayer)
            .Select(p => $", actor {p.ActorNumber} {GameLevel.AvatarOf(p)?.photonView.ViewID.ToString() ?? "(no avatar)"}")));
        if (!GameLevel.Built)
        {
            Console.WriteLine("no level");
            return;
        }

        foreach (InventorySpot spot in Inventory.instance.spots)
        {
            Sprite icon = spot.inventoryIcon.sprite;
            TextMeshProUGUI label = spot.GetComponentsInChildren<TextMeshProUGUI>().FirstOrDefault(t => t != spot.noItem);
            Console.WriteLine($"slot {spot.inventorySpotIndex + 1}: {(spot.IsOccupied() ? "occupied" : "empty")}"
                + (spot.currentItem != null ? $" by item {spot.currentItem.name}" : string.Empty)
                + $", no-item label {(spot.noItem.enabled ? "shown" : "hidden")}"
                + $", icon {(icon == null ? "none" : icon.texture.width + "x" + icon.texture.height)}"
                + $", value label {(label != null && label.enabled ? label.text : "hidden")}");
        }

        foreach (ValuableObject valuable in UnityEngine.Object.FindObjectsOfType<ValuableObject>())
        {
            Collider[] colliders = valuable.GetComponentsInChildren<Collider>();
            MonoBehaviour pocketed = valuable.GetComponents<MonoBehaviour>().FirstOrDefault(b => b.GetType().Name == "PocketedValuable");
            bool isPocketed = pocketed != null && (bool)pocketed.GetType().GetProperty("IsPocketed", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(pocketed);
            PhysGrabObject grab = valuable.GetComponent<PhysGrabObject>();
            Console.WriteLine($"{valuable.name} ({valuable.volumeType}, ${valuable.dollarValueCurrent:0}): at {valuable.transform.position}, scale {valuable.transform.localScale.x:0.##}"
                + $", colliders {(colliders.All(c => c.enabled) ? "on" : "off")}, {(valuable.GetComponent<Rigidbody>().isKinematic ? "kinematic" : "dynamic")}"
                + $", held by {(grab.playerGrabbing.Count == 0 ? "nobody" : string.Join(" ", grab.playerGrabbing.Select(g => g.name)))}"
                + (valuable.committedToExtraction ? ", committed" : string.Empty) + (isPocketed ? ", pocketed" : string.Empty));
        }

        Console.WriteLine("haul: " + (ValuableObject.dollarHaulList.Count == 0 ? "empty" : string.Join(", ", ValuableObject.dollarHaulList.Select(o => o.name))));
    }

    private static GameObject Named(string name) => GameLevel.Find(name) ?? throw new ArgumentException("nothing named " + name);

    private static ValuableObject Valuable(string name) => Named(name).GetComponent<ValuableObject>() ?? throw new ArgumentException(name + " is not a valuable");

    private static PhysGrabObject Grabbable(string name) => Named(name).GetComponent<PhysGrabObject>() ?? throw new ArgumentException(name + " cannot be grabbed");

    private static Player Remote(string actor) =>
        PhotonNetwork.Find(int.Parse(actor)) is Player player && player != PhotonNetwork.LocalPlayer ? player : throw new ArgumentException("no remote player " + actor);

    private static InputKey SlotKey(string number) =>
        int.TryParse(number, out int slot) && slot >= 1 && slot <= 3 ? InputKey.Inventory1 + slot - 1 : throw new ArgumentException("slots are 1 to 3");

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    // Integers, true/false, x,y,z vectors and x,y,z,w rotations.
    private static object Argument(string text)
    {
        if (int.TryParse(text, out int number))
        {
            return number;
        }

        if (bool.TryParse(text, out bool flag))
        {
            return flag;
        }

        float[] parts = text.Split(',').Select(Number).ToArray();
        return parts.Length == 3 ? new Vector3(parts[0], parts[1], parts[2])
            : parts.Length == 4 ? new Quaternion(parts[0], parts[1], parts[2], parts[3])
            : throw new ArgumentException("not an argument: " + text);
    }
}
