// Stand-in for the networking service (namespaces ExitGames.Client.Photon, Photon.Pun, Photon.Realtime). It is not the
// service: one in-process room whose seats a host plays in turn. An event waits in each target's queue until the host
// delivers that seat's queue while it is the local one.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions { public static readonly SendOptions SendReliable = new SendOptions(); }
}

namespace Photon.Realtime
{
    public class Player
    {
        internal readonly Queue<EventData> inbox = new Queue<EventData>();
        public int ActorNumber { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        /// <summary>Merges the given keys; every seat shares this object, so all of them see the keys.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var p in propertiesToSet) CustomProperties[p.Key] = p.Value;
            return true;
        }
    }

    public class Room
    {
        public string Name { get; internal set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
    }

    public class RaiseEventOptions { public int[] TargetActors; }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Receive(EventData e) { EventReceived?.Invoke(e); }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom { get { return CurrentRoom != null; } }
        public static Player LocalPlayer { get; private set; }
        public static Player MasterClient { get; private set; }
        public static bool IsMasterClient { get { return InRoom && LocalPlayer == MasterClient; } }

        /// <summary>Host: joins a new room as actor 1, its master.</summary>
        public static void JoinRoom(string roomName)
        {
            CurrentRoom = new Room { Name = roomName };
            LocalPlayer = MasterClient = AddPlayer(1);
        }
        /// <summary>Host: another player joins the room.</summary>
        public static Player AddPlayer(int actorNumber) { return CurrentRoom.Players[actorNumber] = new Player { ActorNumber = actorNumber }; }
        /// <summary>Host: takes that actor's seat.</summary>
        public static void SetLocalPlayer(int actorNumber) { LocalPlayer = CurrentRoom.Players[actorNumber]; }
        public static bool SetMasterClient(Player masterClientPlayer) { MasterClient = masterClientPlayer; return true; }
        public static void LeaveRoom() { CurrentRoom = null; LocalPlayer = MasterClient = null; }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            foreach (int actor in raiseEventOptions.TargetActors)
            {
                if (CurrentRoom.Players.TryGetValue(actor, out Player target)) target.inbox.Enqueue(new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent });
            }
            return true;
        }

        /// <summary>Host, once a frame: hands the local seat's queued events to the client, as the network's own handler does.</summary>
        public static void DeliverEvents()
        {
            while (InRoom && LocalPlayer.inbox.Count > 0) NetworkingClient.Receive(LocalPlayer.inbox.Dequeue());
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public Player Owner;
        public int OwnerActorNr { get { return Owner != null ? Owner.ActorNumber : 0; } }
    }
}
