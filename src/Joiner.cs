/*
 * Runs the joining client's half of the handshake. OnJoinedRoom reads the host's session, level
 * name and completed count from the room properties. When the level generator starts, that level
 * is applied and the client begins waiting. AllowGenerateDone holds back the last generation step
 * until OnReady has applied the valuables or the configured timeout has passed. After generation,
 * Tick marks other players' level animation as done. Once the game reaches Main, it kills the
 * local player if the host reported they left dead, then clears all state.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace MidGameJoin;

// The joining client's side of the handshake. It loads the level the host is running
// and holds back the end of generation until the host's ready message has been applied
// or the wait has timed out.
internal static class Joiner
{
    // How long after the level starts a player who left dead is killed again.
    const float DeathDelay = 1.0f;

    // --- per-arrival state ---

    static bool active;
    /// <summary>
    /// The host's level session, which the ready message must match.
    /// </summary>
    static int session;
    static string? levelName;
    static int levelsCompleted;
    /// <summary>
    /// Makes the level apply only on the first generator start after joining.
    /// </summary>
    static bool levelApplied;
    static bool waitingForHost;
    static float waitStart;
    /// <summary>
    /// Taken from the ready message. It kills the returnee DeathDelay seconds after the first Main
    /// frame.
    /// </summary>
    static bool dieOnArrival;
    static float arrivedAt;

    // --- hooks ---

    // A room whose properties carry a level session is a running level.
    internal static void OnJoinedRoom()
    {
        // State from any earlier room is dropped first, and the master client never acts as a
        // joiner.
        Reset();
        if (!Plugin.Enabled.Value || PhotonNetwork.IsMasterClient) return;

        var properties = PhotonNetwork.CurrentRoom?.CustomProperties;
        // A session that is missing, not an int, or not positive, such as the 0 the host sets on a
        // reload, means no level is running.
        if (properties?[Protocol.RoomSessionKey] is not int hostSession || hostSession <= 0) return;

        active = true;
        session = hostSession;
        levelName = properties[Protocol.RoomLevelKey] as string;
        // Falls back to 0 when the count is absent or is not an int.
        levelsCompleted = properties[Protocol.RoomLevelsCompletedKey] is int completed ? completed : 0;
        StatsManager.instance.statsSynced = false;
        Plugin.Log.LogInfo($"Joining a running level ({levelName}).");
    }

    internal static void OnLevelGeneratorStart()
    {
        if (!active || levelApplied) return;

        levelApplied = true;
        var run = RunManager.instance;
        // Without a level name the run keeps its current level, but the wait for the host still
        // starts.
        if (!string.IsNullOrEmpty(levelName))
        {
            run.UpdateLevel(levelName, levelsCompleted, false);
            GameAccess.LevelIsShop(run) = SemiFunc.IsLevelShop(run.levelCurrent);
        }

        waitingForHost = true;
        waitStart = Time.realtimeSinceStartup;
    }

    internal static bool AllowGenerateDone()
    {
        if (!waitingForHost) return true;
        // For example, with a timeout of 30 seconds, a call 12 seconds after the wait began
        // returns false, while one at 31 seconds stops waiting and returns true.
        if (Time.realtimeSinceStartup - waitStart < Plugin.JoinTimeout.Value) return false;

        waitingForHost = false;
        Plugin.Log.LogWarning("The host did not answer in time; the level finishes loading without the saved state.");
        return true;
    }

    // The host's ready message for this level session.
    internal static void OnReady(Hashtable data)
    {
        // Ignored unless the client is still waiting, so a late or repeated message, or one from
        // another session, changes nothing.
        if (!active || !waitingForHost || data[Protocol.KeySession] is not int readySession || readySession != session) return;

        ApplyValuables(data);
        dieOnArrival = data[Protocol.KeyDead] is bool dead && dead;
        waitingForHost = false;
    }

    internal static void Tick()
    {
        if (!active) return;

        if (!PhotonNetwork.InRoom)
        {
            Reset();
            return;
        }

        var generator = LevelGenerator.Instance;
        var director = GameDirector.instance;
        if (!levelApplied || !generator || !director || !generator.Generated) return;

        // The other players' level animation already played; it is not waited on again.
        if (director.currentState <= GameDirector.gameState.Start)
        {
            foreach (var avatar in director.PlayerList)
            {
                if (avatar && !GameAccess.IsLocal(avatar)) GameAccess.LevelAnimationCompleted(avatar) = true;
            }
            return;
        }

        if (director.currentState != GameDirector.gameState.Main) return;

        // Records the first Main frame only once.
        if (arrivedAt <= 0f) arrivedAt = Time.realtimeSinceStartup;

        if (dieOnArrival)
        {
            if (Time.realtimeSinceStartup - arrivedAt < DeathDelay) return;

            var local = PlayerAvatar.instance;
            // Skipped when the local player is already dead.
            if (local && !GameAccess.DeadSet(local)) local.PlayerDeath(-1);
        }

        // Also clears active, so Tick does nothing more until the next join.
        Reset();
    }

    internal static void Reset()
    {
        active = false;
        session = 0;
        levelName = null;
        levelsCompleted = 0;
        levelApplied = false;
        waitingForHost = false;
        waitStart = 0f;
        dieOnArrival = false;
        arrivedAt = 0f;
    }

    // Values and discovery of the host's valuables, matched by view ID.
    static void ApplyValuables(Hashtable data)
    {
        if (data[Protocol.KeyValuableIds] is not int[] ids ||
            data[Protocol.KeyValuableOriginal] is not float[] original ||
            data[Protocol.KeyValuableCurrent] is not float[] current ||
            data[Protocol.KeyValuableDiscovered] is not bool[] discovered)
            return;

        // Only the length of the shortest array is used. For example, 5 IDs with 4 discovery flags
        // applies 4 entries.
        var count = Mathf.Min(Mathf.Min(ids.Length, original.Length), Mathf.Min(current.Length, discovered.Length));
        for (var index = 0; index < count; index++)
        {
            var view = PhotonView.Find(ids[index]);
            var valuable = view ? view.GetComponent<ValuableObject>() : null;
            // An ID with no view here, or a view without a ValuableObject, is skipped.
            if (!valuable) continue;

            GameAccess.ValueOriginal(valuable!) = original[index];
            GameAccess.ValueCurrent(valuable!) = current[index];
            GameAccess.ValueSet(valuable!) = true;

            // Discovery is only ever added, and the valuable is added to the map only when its
            // flag changes.
            if (discovered[index] && !GameAccess.Discovered(valuable!))
            {
                GameAccess.Discovered(valuable!) = true;
                if (Map.Instance) Map.Instance.AddValuable(valuable);
            }
        }
    }
}
