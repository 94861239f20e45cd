// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon). Offline by
// default; JoinOrCreateRoom enters a loopback room in which this process is actor 1 and the master
// client. Events raised to All come straight back through NetworkingClient.EventReceived, RPCs run
// on the view's own object, and networked instantiation goes through the prefab pool.
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Player
    {
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; } = "";
    }

    public class AuthenticationValues
    {
        public string UserId { get; set; }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        public Player LocalPlayer { get; } = new Player { ActorNumber = -1 };
        internal void Deliver(EventData e) => EventReceived?.Invoke(e);
    }
}

namespace Photon.Pun
{
    using ExitGames.Client.Photon;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonView photonView;
    }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        static int _lastId;

        public int ViewID;
        /// <summary>The actor that owns the view; 0 is the room (the master client).</summary>
        public int OwnerActorNr;

        public bool IsMine => !PhotonNetwork.InRoom || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber || (OwnerActorNr == 0 && PhotonNetwork.IsMasterClient);

        void Awake()
        {
            if (ViewID == 0) ViewID = ++_lastId;
            Views[ViewID] = this;
        }

        internal override void OnCloned() => ViewID = 0;

        internal override void OnDestroyed()
        {
            if (Views.TryGetValue(ViewID, out var v) && ReferenceEquals(v, this)) Views.Remove(ViewID);
        }

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out var v) && v != null ? v : null;

        /// <summary>Runs the named method on this object's components (here, for the targets that include this client).</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered) return;
            if (target == RpcTarget.MasterClient && PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
            parameters ??= new object[0];
            foreach (var c in gameObject.components.ToArray())
            {
                // Any method with this name and a fitting number of parameters is called, and only
                // the first match runs; nothing checks for the PunRPC attribute that PUN requires
                // on a method before it will call it as an RPC.
                foreach (var m in c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != methodName) continue;
                    var ps = m.GetParameters();
                    var args = parameters;
                    if (ps.Length == parameters.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                    {
                        args = new object[ps.Length];
                        parameters.CopyTo(args, 0);
                        args[ps.Length - 1] = new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer, photonView = this };
                    }
                    if (ps.Length != args.Length) continue;
                    m.Invoke(c, args);
                    return;
                }
            }
            Console.WriteLine($"[Photon] PhotonView with ID {ViewID} has no RPC method {methodName}.");
        }
    }

    public static class PhotonNetwork
    {
        static Player _master;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static bool InRoom { get; private set; }
        public static Player MasterClient => InRoom ? _master : null;
        public static bool IsMasterClient => InRoom && _master == LocalPlayer;
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        public static AuthenticationValues AuthValues { get; set; }
        public static IPunPrefabPool PrefabPool { get; set; }

        /// <summary>The loopback room: this client is actor 1 and its master.</summary>
        public static bool JoinOrCreateRoom(string roomName)
        {
            // The room is entered and this client made master before the call returns, with no
            // server round trip or join callbacks; in PUN the call only sends the request and the
            // room is joined later.
            LocalPlayer.ActorNumber = 1;
            _master = LocalPlayer;
            InRoom = true;
            return true;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var to = raiseEventOptions?.Receivers ?? ReceiverGroup.Others;
            // The event reaches EventReceived inside this call, before it returns, whereas PUN
            // hands incoming events to that handler later, when it dispatches received messages.
            if (to == ReceiverGroup.All || (to == ReceiverGroup.MasterClient && IsMasterClient))
                NetworkingClient.Deliver(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber });
            return true;
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!InRoom)
            {
                Console.WriteLine($"[Photon] Failed to Instantiate prefab: {prefabName}. Client should be in a room.");
                return null;
            }
            var go = PrefabPool?.Instantiate(prefabName, position, rotation);
            if (go == null) return null;
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// This destroys the object directly, without the PhotonView check PUN makes and without
        /// going through the prefab pool's Destroy.
        /// </summary>
        public static void Destroy(GameObject targetGo) => UnityEngine.Object.Destroy(targetGo);
    }
}
