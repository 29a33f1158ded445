/*
 * Stand-in for Photon PUN with its server in process: network views, RPCs and raised events are
 * recorded as sent (buffered ones in the room's cache), prefabs are instantiated by name, and
 * PhotonServer is the driver that creates or joins a room and adds or removes players.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }

/// <summary>One RPC or event as the server received it; To is a target, "actor N" or "actors N,M".</summary>
public sealed record Sent(PhotonView? View, string Name, string To, object? Content);

public class PhotonView : MonoBehaviour
{
    static readonly Dictionary<int, PhotonView> Views = new();
    int viewId;

    public int ViewID
    {
        get => viewId;
        set => Views[viewId = value] = this;
    }

    public int OwnerActorNr { get; set; }
    public bool IsRoomView => OwnerActorNr == 0;
    public bool PersistAcrossSceneReset { get; set; }

    public static PhotonView? Find(int viewID) => Views.TryGetValue(viewID, out var view) && view ? view : null;

    public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
        PhotonNetwork.RPC(this, methodName, target, null, false, parameters);

    public void RPC(string methodName, Player targetPlayer, params object[] parameters) =>
        PhotonNetwork.RPC(this, methodName, RpcTarget.Others, targetPlayer, false, parameters);
}

public class MonoBehaviourPun : MonoBehaviour
{
    public PhotonView photonView => GetComponent<PhotonView>();
}

public static class PhotonNetwork
{
    internal static bool persistentObjectsRoomClosed;
    // Views that Instantiate makes; the host's part numbers its own views below this.
    static int lastViewId = 10000;

    public static Player LocalPlayer { get; internal set; } = new(-1, "");
    public static Room CurrentRoom { get; internal set; } = null!;
    public static bool InRoom => CurrentRoom != null;
    public static bool IsMasterClient => LocalPlayer.IsMasterClient;
    public static bool IsMessageQueueRunning { get; set; } = true;
    public static LoadBalancingClient NetworkingClient { get; } = new();
    /// <summary>Driver: what PersistentObjectsSupported answers.</summary>
    public static bool PersistentObjectsOn { get; set; } = true;

    public static bool SetRoomOpen(bool open) => CurrentRoom.IsOpen = open;

    public static void LoadLevel(string levelName) => PhotonServer.LoadedLevels.Add(levelName);

    public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
    {
        if (raiseEventOptions.CachingOption == EventCaching.RemoveFromRoomCache) CurrentRoom.Cache.Clear();
        var to = raiseEventOptions.TargetActors is { } actors ? "actors " + string.Join(",", actors) : raiseEventOptions.Receivers.ToString();
        PhotonServer.Sent.Add(new Sent(null, $"event {eventCode}", to, eventContent));
        return true;
    }

    internal static void RPC(PhotonView view, string methodName, RpcTarget target, Player? player, bool encrypt, params object[] parameters)
    {
        var sent = new Sent(view, methodName, player != null ? $"actor {player.ActorNumber}" : target.ToString(), parameters);
        PhotonServer.Sent.Add(sent);
        if (player == null && target is RpcTarget.AllBuffered or RpcTarget.OthersBuffered) CurrentRoom.Cache.Add(sent);
    }

    // A clone of the registered prefab with a fresh view that the local player owns.
    public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation)
    {
        var prefab = PhotonServer.Prefabs[prefabName];
        var clone = new GameObject(prefabName);
        foreach (var component in prefab.components.Where(c => c is not (Transform or PhotonView)))
            clone.AddComponent(component.GetType());
        var view = clone.AddComponent<PhotonView>();
        view.ViewID = ++lastViewId;
        view.OwnerActorNr = LocalPlayer.ActorNumber;
        clone.transform.position = position;
        clone.transform.rotation = rotation;
        return clone;
    }

    internal static bool PersistentObjectsSupported() => PersistentObjectsOn;

    internal static void DestroyNonPersistent(bool includeRoomObjectsOnly)
    {
        foreach (var view in Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None))
            if (!view.PersistAcrossSceneReset) Object.Destroy(view.gameObject);
    }
}

/// <summary>Driver: the in-process server, played by the host's part (the example and the tests).</summary>
public static class PhotonServer
{
    public static readonly List<Sent> Sent = new();
    public static readonly List<string> LoadedLevels = new();
    internal static readonly Dictionary<string, GameObject> Prefabs = new();
    static int lastActorNumber;

    public static void RegisterPrefab(GameObject prefab) => Prefabs[prefab.name] = prefab;

    /// <summary>The local player creates a room and is its master.</summary>
    public static Room CreateRoom(string nickName) => Enter(nickName, 1, null);

    /// <summary>The local player joins a room whose master is another player.</summary>
    public static Room JoinRoom(string nickName, string masterNickName) => Enter(nickName, 2, new Player(1, masterNickName));

    static Room Enter(string nickName, int actorNumber, Player? master)
    {
        PhotonNetwork.LocalPlayer.NickName = nickName;
        PhotonNetwork.LocalPlayer.ActorNumber = lastActorNumber = actorNumber;
        var room = PhotonNetwork.CurrentRoom = new Room { MasterClientId = master?.ActorNumber ?? actorNumber };
        foreach (var player in new[] { master ?? PhotonNetwork.LocalPlayer, PhotonNetwork.LocalPlayer }) room.Players[player.ActorNumber] = player;
        return room;
    }

    public static Player AddPlayer(string nickName)
    {
        var player = new Player(++lastActorNumber, nickName);
        PhotonNetwork.CurrentRoom.Players[player.ActorNumber] = player;
        return player;
    }

    public static void RemovePlayer(Player player) => PhotonNetwork.CurrentRoom.Players.Remove(player.ActorNumber);

    public static void LeaveRoom() => PhotonNetwork.CurrentRoom = null!;

    /// <summary>For tests: out of any room, with nothing sent and the host's flags as at start.</summary>
    public static void Reset()
    {
        LeaveRoom();
        PhotonNetwork.LocalPlayer = new Player(-1, "");
        PhotonNetwork.IsMessageQueueRunning = PhotonNetwork.PersistentObjectsOn = true;
        PhotonNetwork.persistentObjectsRoomClosed = false;
        Sent.Clear();
        LoadedLevels.Clear();
        Prefabs.Clear();
    }
}
