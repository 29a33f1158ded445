/*
 * Stand-in for Photon Realtime: players and the room as the in-process server keeps them, the
 * options of a raised event, and the client whose EventReceived the server raises.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime;

public enum EventCaching { DoNotCache, RemoveFromRoomCache }

public enum ReceiverGroup { Others, All, MasterClient }

public class Player(int actorNumber, string nickName)
{
    public int ActorNumber { get; internal set; } = actorNumber;
    public string NickName { get; internal set; } = nickName;
    public Hashtable CustomProperties { get; } = new();
    public bool IsMasterClient => PhotonNetwork.CurrentRoom?.MasterClientId == ActorNumber;

    public bool SetCustomProperties(Hashtable propertiesToSet) => Merge(CustomProperties, propertiesToSet);

    internal static bool Merge(Hashtable into, Hashtable from)
    {
        foreach (var pair in from) into[pair.Key] = pair.Value;
        return true;
    }
}

public class Room
{
    public Dictionary<int, Player> Players { get; } = new();
    public int MasterClientId { get; internal set; }
    public Hashtable CustomProperties { get; } = new();
    public bool IsOpen { get; set; }
    public bool IsVisible { get; set; }
    /// <summary>Driver: the buffered calls the server replays to a player who joins.</summary>
    public List<Sent> Cache { get; } = new();

    public Player? GetPlayer(int id) => Players.GetValueOrDefault(id);

    public bool SetCustomProperties(Hashtable propertiesToSet) => Player.Merge(CustomProperties, propertiesToSet);
}

public class RaiseEventOptions
{
    public EventCaching CachingOption;
    public ReceiverGroup Receivers;
    public int[]? TargetActors;
}

public class LoadBalancingClient
{
    public event Action<EventData>? EventReceived;

    /// <summary>The server delivering an event to this client.</summary>
    public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
}
