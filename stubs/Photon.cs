// Stand-in for Photon PUN, the network layer: one process and one room; an RPC to this client runs at once, one to remote players is only logged as sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player(int actorNumber, string nickName, bool isLocal = false)
    {
        public int ActorNumber { get; } = actorNumber;

        public string NickName { get; set; } = nickName;

        public string UserId { get; set; } = Guid.NewGuid().ToString();

        public bool IsLocal { get; } = isLocal;

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }
}

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public static class PhotonNetwork
    {
        private static readonly SortedDictionary<int, Player> room = [];

        /// <summary>
        /// The local actor number is fixed at 1, whereas in PUN the server assigns it on joining.
        /// </summary>
        public static Player LocalPlayer { get; } = new(1, "Player", true);

        public static Player MasterClient { get; private set; }

        public static bool IsMasterClient => MasterClient == LocalPlayer;

        public static bool TryGetPlayer(int actorNumber, out Player player) => room.TryGetValue(actorNumber, out player);

        /// <summary>Creates the room and joins it as its master client.</summary>
        public static void CreateRoom(string roomName)
        {
            // The room is created and joined at once, and its callbacks run before this returns.
            // In PUN, CreateRoom only sends a request, and the callbacks arrive later from the
            // server.
            room[LocalPlayer.ActorNumber] = LocalPlayer;
            MasterClient = LocalPlayer;
            Console.WriteLine($"[Photon] Created and joined room '{roomName}'");
            Callbacks(c => c.OnCreatedRoom());
            Callbacks(c => c.OnJoinedRoom());
        }

        /// <summary>A remote player enters the room.</summary>
        public static void EnterRoom(Player player)
        {
            room[player.ActorNumber] = player;
            Console.WriteLine($"[Photon] {player} entered the room");
            Callbacks(c => c.OnPlayerEnteredRoom(player));
        }

        internal static bool HasRemotePlayers => room.Values.Any(p => !p.IsLocal);

        private static void Callbacks(Action<MonoBehaviourPunCallbacks> call)
        {
            foreach (MonoBehaviourPunCallbacks callbacks in UnityEngine.Object.FindObjectsByType<MonoBehaviourPunCallbacks>(FindObjectsSortMode.None))
            {
                call(callbacks);
            }
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public Player Owner { get; set; }

        /// <summary>To all: runs here at once, and is sent to the other players.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Run(methodName, parameters);

            if (PhotonNetwork.HasRemotePlayers)
            {
                Console.WriteLine($"[Photon] RPC {methodName}({string.Join(", ", parameters)}) sent to the other players");
            }
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer.IsLocal)
            {
                Run(methodName, parameters);
            }
            else
            {
                Console.WriteLine($"[Photon] RPC {methodName}({string.Join(", ", parameters)}) sent to {targetPlayer}");
            }
        }

        /// <summary>Runs the [PunRPC] method of that name on this object's components.</summary>
        private void Run(string methodName, object[] parameters)
        {
            foreach (Component component in gameObject.components.ToArray())
            {
                MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // A method name that no component marks with PunRPC is skipped silently here,
                // whereas PUN logs an error for an RPC method it cannot find.
                if (method != null && method.IsDefined(typeof(PunRPC)))
                {
                    method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, parameters, null);
                }
            }
        }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();

        public virtual void OnCreatedRoom()
        {
        }

        public virtual void OnJoinedRoom()
        {
        }

        public virtual void OnPlayerEnteredRoom(Player newPlayer)
        {
        }
    }
}
