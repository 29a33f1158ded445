/*
 * Implements the host's half of joining a running level. Each level start raises a session counter
 * and clears arrivals and departures. Every frame, Tick opens the room, but only after a reload
 * has cleared the cached events, and then works through pending arrivals. Once an arrival's avatar
 * exists, the Admit coroutine replays the world, spawns the avatar, restores a returning player's
 * inventory and, after a short delay, sends the ready message to that player alone. Departures
 * record each leaver's Steam ID, the session and whether they were dead, so a rejoin within the
 * same level is recognised.
 */
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace MidGameJoin;

// The host's side of the handshake. It opens the room while a level is running,
// buffers the level's RPCs for players who arrive late, and admits each arrival with
// the world's state, a spawn and - for a returning player - their saved state.
internal static class Host
{
    /// <summary>
    /// SteamIdWait is how long, in seconds, an avatar may lack a Steam ID before it is admitted as
    /// a new player. AvatarWait is how long a missing avatar is waited for, and ReadyDelay is the
    /// pause before the ready message.
    /// </summary>
    const float SteamIdWait = 10f;
    const float AvatarWait = 120f;
    const float ReadyDelay = 0.5f;

    /// <summary>
    /// Rises once per active level. Admit and departures compare against it so that work begun in
    /// one level is not applied in the next. It is also published in the room properties for the
    /// joiner to match.
    /// </summary>
    static int session;
    static bool levelActive;
    /// <summary>
    /// Set only by OnLoadLevel on a reload and cleared only by Reset, which runs while out of a
    /// room. TryOpenRoom requires it.
    /// </summary>
    static bool cacheClean;
    /// <summary>
    /// True once this level has opened the room. Closing the room and the cleanup override act only
    /// when it is set.
    /// </summary>
    static bool roomOpened;

    // RPCs sent while the level is being generated that are not buffered; every other
    // room RPC sent then is.
    static readonly HashSet<string> GenerationUnbuffered = new()
    {
        "RPC_UpdateItemState",
        "SpawnRPC",
        "DespawnRPC",
    };

    // RPCs that change a generated level and are buffered for arrivals.
    static readonly HashSet<string> LevelBuffered = new()
    {
        "DestroyPhysGrabObjectRPC",
        "HingeBreakRPC",
        "DestroyHingeRPC",
    };

    // Steam IDs of players who left this level, with their state - kept for the rest of
    // the level so a reconnect is let back in with it.
    static readonly Dictionary<string, Departure> departures = new();

    // Players who entered the room during the running level and are not admitted yet.
    static readonly Dictionary<int, Arrival> arrivals = new();

    /// <summary>
    /// A reused snapshot of the arrivals, because AdmitArrivals removes dictionary entries while it
    /// loops.
    /// </summary>
    static readonly List<Arrival> arrivalScratch = new();

    sealed class Arrival
    {
        internal Player Player = null!;
        /// <summary>
        /// realtimeSinceStartup at entry, which is the base for both SteamIdWait and AvatarWait.
        /// </summary>
        internal float Since;
        /// <summary>
        /// Set before Admit starts. The entry stays in arrivals until the ready message is sent,
        /// and this flag stops a second Admit for it in the meantime.
        /// </summary>
        internal bool Admitted;
    }

    struct Departure
    {
        /// <summary>
        /// The session in which the player left. A rejoin counts only when this equals the current
        /// session.
        /// </summary>
        internal int Session;
        internal bool Dead;
    }

    // --- state ---

    static bool IsHost => Plugin.Enabled.Value && SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient;

    /// <summary>
    /// True only once the level the host marked active has finished generating. Before then,
    /// arrivals are not tracked and the game's own spawn runs.
    /// </summary>
    static bool LevelLive =>
        levelActive && LevelGenerator.Instance && LevelGenerator.Instance.Generated;

    // Once the level is live on the host, arrivals are spawned by Admit rather than by
    // the game's own spawn.
    internal static bool SuppressNativeSpawn => LevelLive && IsHost;

    // --- per-level reset ---

    internal static void OnLevelStart()
    {
        // Called from the prefix of LevelGenerator.Start, so departures saved in one level never
        // carry into the next.
        arrivals.Clear();
        departures.Clear();
        roomOpened = false;

        // Only a host marks a level, shop or lobby as active. For example, the session goes from 3
        // to 4 on such a start, while any other scene leaves the level inactive and the session
        // unchanged.
        levelActive = IsHost && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby());
        if (levelActive) session++;
    }

    internal static void Tick()
    {
        // Leaving the room drops all state, including cacheClean, so a new room must go through a
        // reload before it opens.
        if (!PhotonNetwork.InRoom)
        {
            Reset();
            return;
        }

        if (!levelActive || !IsHost) return;

        TryOpenRoom();
        AdmitArrivals();
    }

    // Room RPCs sent to everyone during an active level are buffered so an arrival replays
    // them: while the level is being generated all but GenerationUnbuffered, otherwise
    // only LevelBuffered.
    internal static void BufferTarget(PhotonView view, string methodName, ref RpcTarget target)
    {
        // Only broadcast targets are rewritten. RPCs sent to the master or to a single player stay
        // unbuffered.
        if (target != RpcTarget.All && target != RpcTarget.Others) return;
        // Qualifies only for views owned by the room that do not persist across a scene reset, and
        // only on the host during an active level.
        if (!levelActive || !view || !view.IsRoomView || view.PersistAcrossSceneReset || !IsHost) return;

        var generating = LevelGenerator.Instance && !LevelGenerator.Instance.Generated;
        // For example, during generation a SpawnRPC sent to All stays All while any other RPC
        // becomes AllBuffered. After generation, only the three LevelBuffered names, such as
        // HingeBreakRPC, are buffered. Without a LevelGenerator, the after-generation rule
        // applies.
        if (generating ? GenerationUnbuffered.Contains(methodName) : !LevelBuffered.Contains(methodName)) return;

        // The target is passed by reference, so the caller sends the RPC with the buffered target.
        target = target == RpcTarget.All ? RpcTarget.AllBuffered : RpcTarget.OthersBuffered;
    }

    internal static void OnChangeLevel(RunManager runManager)
    {
        // Any level change other than a restart closes a room that this level opened.
        if (roomOpened && !GameAccess.Restarting(runManager) && IsHost) CloseRoom();
    }

    // A reload ends the level: the room is closed, cached events are removed and the
    // level marker is cleared, so the next level can open the room again.
    internal static void OnLoadLevel(string levelName)
    {
        // Only the Reload scene ends the level this way, and only on the host.
        if (levelName != "Reload" || !PhotonNetwork.InRoom || !IsHost) return;

        var room = PhotonNetwork.CurrentRoom;
        if (roomOpened && room.IsOpen) CloseRoom();

        PhotonNetwork.RaiseEvent(
            0,
            new Hashtable { { (byte) 9, false } },
            new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache, Receivers = ReceiverGroup.MasterClient },
            SendOptions.SendReliable);
        // A session of 0 makes a client who joins now treat the room as idle, because Joiner
        // requires a positive session.
        room.SetCustomProperties(new Hashtable { { Protocol.RoomSessionKey, 0 } });

        // Satisfies the precondition that TryOpenRoom waits for. Arrivals are dropped here, but
        // departures stay until the next level start clears them.
        cacheClean = true;
        levelActive = false;
        roomOpened = false;
        arrivals.Clear();
    }

    /// <summary>
    /// Returns whether the game's own cleanup should run. When this level opened the room and the
    /// room has since closed, the host is master with its message queue running, and persistent
    /// objects are supported and their room is not yet closed, it destroys non-persistent objects
    /// itself and returns false.
    /// </summary>
    internal static bool AllowNativeRunObjectCleanup()
    {
        var room = PhotonNetwork.CurrentRoom;
        if (!roomOpened || room == null || room.IsOpen || !PhotonNetwork.IsMasterClient ||
            !PhotonNetwork.IsMessageQueueRunning || GameAccess.PersistentRoomClosed || !GameAccess.PersistentObjectsSupported)
            return true;

        GameAccess.DestroyNonPersistent();
        return false;
    }

    // --- membership ---

    internal static void OnPlayerEntered(Player player)
    {
        // Players who enter before the level is generated, or on a client that is not the host,
        // are not tracked here.
        if (!LevelLive || !IsHost) return;

        // A player that Protocol.HasMod does not accept is kicked instead of being queued.
        if (!Protocol.HasMod(player))
        {
            Plugin.Log.LogWarning($"{player.NickName} tried to join the running level without MidGameJoin and was removed.");
            NetworkManager.instance.KickPlayer(player);
            return;
        }

        // Keyed by actor number, so a second entry for the same actor replaces the first and
        // restarts its waits.
        arrivals[player.ActorNumber] = new Arrival { Player = player, Since = Time.realtimeSinceStartup };
        Plugin.Log.LogInfo($"{player.NickName} is joining the running level.");
    }

    internal static void OnPlayerLeft(Player player)
    {
        if (player == null) return;

        // The arrival is removed whatever the level state, before the check below.
        arrivals.Remove(player.ActorNumber);
        if (!LevelLive || !IsHost) return;

        var avatar = FindAvatar(player);
        var steamId = avatar ? GameAccess.SteamId(avatar!) : null;
        // A leaver with no avatar or no Steam ID leaves nothing that could be restored.
        if (string.IsNullOrEmpty(steamId)) return;

        var dead = GameAccess.DeadSet(avatar!) || GameAccess.IsDisabled(avatar!);
        // A later departure with the same Steam ID overwrites the earlier record.
        departures[steamId!] = new Departure { Session = session, Dead = dead };
        Plugin.Log.LogInfo($"{player.NickName} left the running level{(dead ? " dead" : string.Empty)}; their state is kept until the level ends.");
    }

    static void Reset()
    {
        levelActive = false;
        cacheClean = false;
        roomOpened = false;
        arrivals.Clear();
        departures.Clear();
    }

    // The room opens once per level, after a reload cleared its cache and while the level
    // is running. Its properties tell a joiner which level to load.
    static void TryOpenRoom()
    {
        // Opens at most once per level: after a reload cleared the cache, while the level is
        // generated, the game is in its Main state and no restart is under way.
        if (roomOpened || !cacheClean || !LevelLive || !GameDirector.instance ||
            GameDirector.instance.currentState != GameDirector.gameState.Main ||
            GameAccess.Restarting(RunManager.instance))
            return;

        // A game found by random matchmaking opens only when public lobbies are allowed.
        var connectRandom = GameAccess.ConnectRandom(GameManager.instance);
        if (connectRandom && !Plugin.PublicLobbies.Value) return;

        var run = RunManager.instance;
        var room = PhotonNetwork.CurrentRoom;
        // The session lets the joiner match the ready message, and the level name and completed
        // count let it load the same level.
        room.SetCustomProperties(new Hashtable
        {
            { Protocol.RoomSessionKey, session },
            { Protocol.RoomLevelKey, run.levelCurrent.name },
            { Protocol.RoomLevelsCompletedKey, run.levelsCompleted }
        });
        PhotonNetwork.SetRoomOpen(true);

        // A random-matchmaking game becomes visible in matchmaking, while any other unlocks its
        // Steam lobby instead.
        if (connectRandom)
            room.IsVisible = true;
        else
            SteamLobbyManager.instance.UnlockLobby(false);

        roomOpened = true;
        // levelsCompleted counts finished levels, so 2 completed logs as level 3.
        Plugin.Log.LogInfo($"Joining is open during level {run.levelsCompleted + 1} ({run.levelCurrent.name}).");
    }

    static void CloseRoom()
    {
        PhotonNetwork.SetRoomOpen(false);
        PhotonNetwork.CurrentRoom.IsVisible = false;
        SteamLobbyManager.instance.LockLobby();
        Plugin.Log.LogInfo("Joining is closed for the level change.");
    }

    static void AdmitArrivals()
    {
        if (arrivals.Count == 0) return;

        arrivalScratch.Clear();
        arrivalScratch.AddRange(arrivals.Values);

        var now = Time.realtimeSinceStartup;
        foreach (var arrival in arrivalScratch)
        {
            // Admitted arrivals remain in the dictionary until Admit sends the ready message.
            if (arrival.Admitted) continue;

            var avatar = FindAvatar(arrival.Player);
            // For example, an avatar still missing 121 seconds after entry drops the arrival,
            // while at 5 seconds it is simply retried on the next frame.
            if (!avatar)
            {
                // An avatar that never appears drops the arrival after a while.
                if (now - arrival.Since > AvatarWait) arrivals.Remove(arrival.Player.ActorNumber);
                continue;
            }

            // Without a Steam ID the player cannot be matched to a saved state; wait
            // briefly, then admit them as a new player.
            var steamId = GameAccess.SteamId(avatar!);
            // For example, with no Steam ID at 4 seconds the arrival keeps waiting. At 10 seconds
            // or later it is admitted with an empty ID, which Admit treats as a new player.
            if (string.IsNullOrEmpty(steamId) && now - arrival.Since < SteamIdWait) continue;

            arrival.Admitted = true;
            Coordinator.Instance.StartCoroutine(Admit(arrival.Player, avatar!));
        }
    }

    static IEnumerator Admit(Player player, PlayerAvatar avatar)
    {
        // Captured so that a level change during the delay can be detected afterwards.
        var admitSession = session;
        var steamId = GameAccess.SteamId(avatar);
        Departure departure = default;
        // A rejoin needs the Steam ID to be recorded in departures under this same session. For
        // example, a departure from session 3 is ignored once the session is 4.
        var rejoin = !string.IsNullOrEmpty(steamId) &&
                     departures.TryGetValue(steamId, out departure) && departure.Session == admitSession;
        var dead = rejoin && departure.Dead;

        // 1. World objects and state for the player, then the stat dictionaries.
        Replay.World(player);
        PunManager.instance.SyncAllDictionaries();

        // 2. The avatar, its death head and its tumble.
        Spawn(avatar);
        EnsureHeadAndTumble(avatar);

        // 3. A returning player's inventory. A dead one carries nothing.
        if (rejoin && !dead) Replay.Inventory(steamId, avatar);

        // 4. Give the buffered RPCs a beat to play out on the client, then announce.
        yield return new WaitForSeconds(ReadyDelay);
        // Stops without sending if a new level session began or the player is no longer in the
        // room during the wait.
        if (admitSession != session || PhotonNetwork.CurrentRoom?.GetPlayer(player.ActorNumber) == null) yield break;

        SendReady(player, admitSession, dead);
        arrivals.Remove(player.ActorNumber);
        Plugin.Log.LogInfo(rejoin
            ? $"{player.NickName} rejoined the level with their saved state{(dead ? " (dead)" : string.Empty)}."
            : $"{player.NickName} joined the level.");
    }

    // The avatar owned by the given player, if it exists yet.
    static PlayerAvatar? FindAvatar(Player player)
    {
        // Matches each avatar by the owner actor of its PhotonView, and the first match in
        // PlayerList wins.
        if (!GameDirector.instance) return null;

        foreach (var avatar in GameDirector.instance.PlayerList)
        {
            if (avatar && avatar.photonView && avatar.photonView.OwnerActorNr == player.ActorNumber)
                return avatar;
        }
        return null;
    }

    // --- the spawn ---

    // A random spawn point of the level, ignoring debug ones.
    static void Spawn(PlayerAvatar avatar)
    {
        // The spawn points are collected again on every admission.
        var points = new List<Transform>();
        foreach (var point in Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None))
            if (point && !point.debug) points.Add(point.transform);

        // No spawn point in the level: the truck's safety spawn point.
        if (points.Count == 0 && TruckSafetySpawnPoint.instance)
            points.Add(TruckSafetySpawnPoint.instance.transform);

        if (points.Count == 0)
        {
            Plugin.Log.LogWarning("The level has no spawn point; the joining player was not moved.");
            return;
        }

        // The integer form of Random.Range excludes its upper bound, so any index from 0 to Count
        // - 1 can be picked.
        var spawn = points[Random.Range(0, points.Count)];
        avatar.Spawn(spawn.position, spawn.rotation, false);
    }

    // The death head and tumble the level creates for each player at its start, made for
    // the arrival if missing, at the physics-disabled position.
    static void EnsureHeadAndTumble(PlayerAvatar avatar)
    {
        var level = LevelGenerator.Instance;
        var parked = GameAccess.PhysDisabledPosition(AssetManager.instance);

        // Each piece is created only if the avatar has none. A failed instantiate or a missing
        // component leaves the field empty.
        if (!GameAccess.DeathHead(avatar))
        {
            // Created over the network by prefab name, so the host owns the new object.
            var head = PhotonNetwork.Instantiate(level.PlayerDeathHeadPrefab.name, parked, Quaternion.identity);
            var deathHead = head ? head.GetComponent<PlayerDeathHead>() : null;
            if (deathHead)
            {
                // The link is set on both sides: the head points to the avatar and the avatar's
                // field points to the head.
                deathHead!.playerAvatar = avatar;
                GameAccess.DeathHead(avatar) = deathHead;
            }
        }

        if (!GameAccess.Tumble(avatar))
        {
            var body = PhotonNetwork.Instantiate(level.PlayerTumblePrefab.name, parked, Quaternion.identity);
            var tumble = body ? body.GetComponent<PlayerTumble>() : null;
            if (tumble)
            {
                tumble!.playerAvatar = avatar;
                GameAccess.Tumble(avatar) = tumble;
            }
        }
    }

    // --- the ready message ---

    // Sent only to the arriving player: the level session, whether they left dead, and the
    // value and discovery state of each valuable as parallel arrays.
    static void SendReady(Player player, int readySession, bool dead)
    {
        // Four lists filled in step, so index i in each list describes the same valuable.
        var ids = new List<int>();
        var original = new List<float>();
        var current = new List<float>();
        var discovered = new List<bool>();

        if (ValuableDirector.instance)
        {
            foreach (var valuable in ValuableDirector.instance.valuableList)
            {
                var view = valuable ? valuable.GetComponent<PhotonView>() : null;
                // A valuable without a network view ID cannot be matched on the joiner, so it is
                // left out.
                if (!view || view!.ViewID == 0) continue;

                ids.Add(view.ViewID);
                original.Add(GameAccess.ValueOriginal(valuable));
                current.Add(GameAccess.ValueCurrent(valuable));
                discovered.Add(GameAccess.Discovered(valuable));
            }
        }

        // The version under KeyVersion is what Coordinator checks before passing the message on.
        // KeySession is what Joiner compares with its session.
        var data = new Hashtable
        {
            { Protocol.KeyVersion, Protocol.Version },
            { Protocol.KeySession, readySession },
            { Protocol.KeyDead, dead },
            { Protocol.KeyValuableIds, ids.ToArray() },
            { Protocol.KeyValuableOriginal, original.ToArray() },
            { Protocol.KeyValuableCurrent, current.ToArray() },
            { Protocol.KeyValuableDiscovered, discovered.ToArray() }
        };

        // Raised as ReadyEventCode, the code Coordinator listens for, reliably and to the arrival's
        // actor only.
        PhotonNetwork.RaiseEvent(
            Protocol.ReadyEventCode,
            data,
            new RaiseEventOptions { TargetActors = new[] { player.ActorNumber } },
            SendOptions.SendReliable);
    }
}
