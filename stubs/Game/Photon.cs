// Stand-in for Photon PUN. One process is one peer: an RPC aimed at the local peer is invoked at
// once with the local player as sender; one aimed at remote peers is written to the console. The
// members marked "driving only" play the room and the remote peers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; internal set; }

        public override string ToString() => "#" + ActorNumber;
    }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool SetCustomProperties(Hashtable properties)
        {
            foreach (KeyValuePair<object, object> pair in properties)
            {
                // The values apply at once and no OnRoomPropertiesUpdate callback follows, whereas
                // in an online PUN room they change only when the server sends the update back and
                // that callback is then raised.
                CustomProperties[pair.Key] = pair.Value;
            }

            Console.WriteLine("[Photon] room properties: " + string.Join(", ", CustomProperties.Select(p => $"{p.Key}={p.Value}")));
            return true;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender)
        {
            Sender = sender;
        }

        public Player Sender { get; }
    }

    public static class PhotonNetwork
    {
        private static readonly List<Player> Players = new List<Player>();

        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer { get; } = new Player { ActorNumber = 1 };
        public static Player MasterClient { get; private set; }
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        /// <summary>Driving only: the players in the room.</summary>
        public static IReadOnlyList<Player> PlayerList => Players;

        /// <summary>Driving only: this peer opens a room and is its master.</summary>
        public static void HostRoom()
        {
            Enter(new Room(), 1);
            MasterClient = LocalPlayer;
            Callback(target => target.OnJoinedRoom());
        }

        /// <summary>Driving only: this peer joins the room of a remote master (actor 1) that already holds properties.</summary>
        public static void JoinRoom(Hashtable properties)
        {
            Room room = new Room();
            foreach (KeyValuePair<object, object> pair in properties)
            {
                room.CustomProperties[pair.Key] = pair.Value;
            }

            Enter(room, 2);
            MasterClient = new Player { ActorNumber = 1 };
            Players.Insert(0, MasterClient);
            Callback(target => target.OnJoinedRoom());
        }

        /// <summary>Driving only: back to single player.</summary>
        public static void Disconnect()
        {
            CurrentRoom = null;
            MasterClient = null;
            Players.Clear();
            LocalPlayer.ActorNumber = 1;
        }

        /// <summary>Driving only: a remote player enters the room.</summary>
        public static Player AddRemotePlayer()
        {
            Player player = new Player { ActorNumber = Players.Max(p => p.ActorNumber) + 1 };
            Players.Add(player);
            Callback(target => target.OnPlayerEnteredRoom(player));
            return player;
        }

        /// <summary>Driving only: a remote player leaves the room.</summary>
        public static void RemovePlayer(Player player)
        {
            Players.Remove(player);
            Callback(target => target.OnPlayerLeftRoom(player));
        }

        /// <summary>Driving only: the room hands the master role to a player.</summary>
        public static void SetMasterClient(Player player)
        {
            MasterClient = player;
            Callback(target => target.OnMasterClientSwitched(player));
        }

        /// <summary>Driving only: the player of that actor number, or null.</summary>
        public static Player Find(int actorNumber) => Players.FirstOrDefault(p => p.ActorNumber == actorNumber);

        private static void Enter(Room room, int localActor)
        {
            Disconnect();
            CurrentRoom = room;
            LocalPlayer.ActorNumber = localActor;
            Players.Add(LocalPlayer);
        }

        private static void Callback(Action<MonoBehaviourPunCallbacks> call)
        {
            foreach (MonoBehaviourPunCallbacks target in UnityEngine.GameObject.all.Where(o => o.activeInHierarchy)
                .SelectMany(o => o.GetComponents<MonoBehaviourPunCallbacks>()).Where(t => t.enabled).ToList())
            {
                call(target);
            }
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private MonoBehaviour[] rpcReceivers = new MonoBehaviour[0];

        public int ViewID { get; set; }
        public Player Owner { get; set; }

        private void Awake()
        {
            RefreshRpcMonoBehaviourCache();
        }

        // RPCs reach only the behaviours cached here.
        public void RefreshRpcMonoBehaviourCache() => rpcReceivers = GetComponents<MonoBehaviour>();

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool local = target == RpcTarget.All || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            if (!local || target == RpcTarget.All)
            {
                Announce(methodName, target.ToString(), parameters);
            }

            if (local)
            {
                Receive(methodName, PhotonNetwork.LocalPlayer, parameters);
            }
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer == PhotonNetwork.LocalPlayer)
            {
                Receive(methodName, PhotonNetwork.LocalPlayer, parameters);
            }
            else
            {
                Announce(methodName, "player " + targetPlayer, parameters);
            }
        }

        /// <summary>Also driving: an RPC from sender arriving at this view.</summary>
        public void Receive(string methodName, Player sender, params object[] parameters)
        {
            foreach (MonoBehaviour receiver in rpcReceivers.Where(r => r != null))
            {
                // A method is picked by name alone and only the first behaviour that has it is
                // called, with the arguments cut or padded with null to fit; PUN instead checks
                // the argument types against the method's parameters and reports an error when
                // none match.
                MethodInfo method = receiver.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null || !method.IsDefined(typeof(PunRPC)))
                {
                    continue;
                }

                ParameterInfo[] expected = method.GetParameters();
                object[] arguments = new object[expected.Length];
                Array.Copy(parameters, arguments, Math.Min(parameters.Length, expected.Length));
                if (expected.Length > 0 && expected[expected.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                {
                    arguments[expected.Length - 1] = new PhotonMessageInfo(sender);
                }

                method.Invoke(receiver, arguments);
                return;
            }

            Console.WriteLine($"[Photon] no RPC method {methodName} on {name}");
        }

        private void Announce(string methodName, string target, object[] parameters) =>
            Console.WriteLine($"[Photon] RPC {methodName}({string.Join(", ", parameters)}) on {name} (view {ViewID}) sent to {target}");
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView cachedView;

        public PhotonView photonView => cachedView ??= GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnJoinedRoom()
        {
        }

        public virtual void OnMasterClientSwitched(Player newMasterClient)
        {
        }

        public virtual void OnPlayerEnteredRoom(Player newPlayer)
        {
        }

        public virtual void OnPlayerLeftRoom(Player otherPlayer)
        {
        }
    }
}
