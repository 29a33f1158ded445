/*
 * The host's jobs through the loaded plug-in: the handshake, opening and closing joining, buffering
 * for late joiners, admitting and re-admitting players, and the run-object cleanup.
 */
using System.Linq;
using HarmonyLib;
using MidGameJoin.Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace MidGameJoin.Tests;

/// <summary>
/// Drives the host side of the mod through the test scene and the fake Photon server, then reads
/// the results from room state, the server's list of sent messages and its cache, and the captured
/// log. Each test starts from the fresh scene and default settings that GameTest sets up, and calls
/// its helpers in order: Host makes the local player master and plays the first level, Main puts
/// the director in its Main state, and Enter or Arrive brings in other players. The sections follow
/// the mod's jobs, from the handshake through buffering and admitting to rejoining.
/// </summary>
public class HostTests : GameTest
{
    // a. The handshake.

    [Fact]
    public void Connecting_AnnouncesTheMod_OnlyWhenEnabled()
    {
        // Flipping Enabled between two connections of the same local player shows the setting is
        // honoured at each connection: the "MidGameJoin" property stays unset while disabled and
        // is 1 once enabled.
        Plugin.Enabled.Value = false;
        Scene.Connect.OnConnectedToMaster();
        Assert.Null(PhotonNetwork.LocalPlayer.CustomProperties["MidGameJoin"]);

        Plugin.Enabled.Value = true;
        Scene.Connect.OnConnectedToMaster();
        Assert.Equal(1, PhotonNetwork.LocalPlayer.CustomProperties["MidGameJoin"]);
    }

    [Fact]
    public void EnteringLiveLevel_RemovesPlayersWithoutThisVersion_QueuesModded()
    {
        // Enter announces version 1 unless told otherwise. Without announces nothing and Other
        // announces 2, so both must be removed from the room. Only Friend stays and is logged as
        // joining the running level.
        var room = Host();
        var without = Enter("Without", null);
        var other = Enter("Other", 2);
        var friend = Enter("Friend");

        Assert.Null(room.GetPlayer(without.ActorNumber));
        Assert.Null(room.GetPlayer(other.ActorNumber));
        Assert.NotNull(room.GetPlayer(friend.ActorNumber));
        Assert.Contains("Friend is joining the running level.", Log.ToString());
    }

    // b. Opening joining.

    [Fact]
    public void AfterReload_GeneratedLevelInMain_OpensRoom_WithTheLevel_AndUnlocksLobby()
    {
        var room = Host();
        // One frame after generation is not enough, because the director is not in Main yet, so
        // the room must still be closed.
        Engine.Frame(0.1f);
        Assert.False(room.IsOpen);

        // Main opens the room, but PublicLobbies is false from the base setup, so it stays
        // invisible. The Steam lobby unlocks, and the room carries a positive session, the level
        // name and 0 levels completed for the first level.
        Main();
        Assert.True(room.IsOpen);
        Assert.False(room.IsVisible);
        Assert.False(SteamLobbyManager.instance.lobbyLocked);
        Assert.True(room.CustomProperties["MidGameJoin.Session"] is > 0);
        Assert.Equal("Level One", room.CustomProperties["MidGameJoin.Level"]);
        Assert.Equal(0, room.CustomProperties["MidGameJoin.LevelsCompleted"]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RandomMatchmakingGame_OpensVisible_OnlyWithPublicLobbies(bool publicLobbies)
    {
        Plugin.PublicLobbies.Value = publicLobbies;
        var room = Host();
        // Setting connectRandom makes this a random-matchmaking game. Here the room opens,
        // visible, only when PublicLobbies is true, and the Steam lobby stays locked in both
        // cases.
        Scene.Set(GameManager.instance, "connectRandom", true);
        Main();

        Assert.Equal(publicLobbies, room.IsOpen);
        Assert.Equal(publicLobbies, room.IsVisible);
        Assert.True(SteamLobbyManager.instance.lobbyLocked);
    }

    [Theory]
    [InlineData("no reload")]
    [InlineData("restarting")]
    [InlineData("not the master")]
    public void Room_StaysClosed(string why)
    {
        // Each case breaks one condition for opening. "no reload" skips ChangeLevel before the
        // first level. "restarting" sets the run's restarting flag. "not the master" joins another
        // player's room as a client and then plays a level with NextLevel.
        var room = why == "not the master" ? PhotonServer.JoinRoom("Client", "Host") : Host(reload: why != "no reload");
        if (why == "not the master") NextLevel();
        Scene.Set(Scene.Run, "restarting", why == "restarting");
        Main();

        Assert.False(room.IsOpen);
    }

    // c. Closing joining; g. the run-object cleanup at the level change.

    [Fact]
    public void LevelChange_ClosesHidesAndLocks_ReloadClearsCacheAndSession()
    {
        Plugin.PublicLobbies.Value = true;
        var room = Host();
        Scene.Set(GameManager.instance, "connectRandom", true);
        Main();
        // The room is opened public first so the level change has something to close, hide and
        // lock. One RPC to All on the enemy leaves exactly one cache entry.
        Scene.Enemy.photonView.RPC("HingeBreakRPC", RpcTarget.All);
        Assert.Single(room.Cache);

        // The reloading level change must close, hide and lock the room, empty the cache, reset
        // the session to 0 and log the closing.
        Scene.Run.ChangeLevel(true);

        Assert.False(room.IsOpen);
        Assert.False(room.IsVisible);
        Assert.True(SteamLobbyManager.instance.lobbyLocked);
        Assert.Empty(room.Cache);
        Assert.Equal(0, room.CustomProperties["MidGameJoin.Session"]);
        Assert.Contains("Joining is closed for the level change.", Log.ToString());
    }

    /// <summary>
    /// The columns are: restarting, persistent objects supported, their room closed, and whether
    /// the persistent battery survives.
    /// </summary>
    [Theory]
    [InlineData(false, true, false, true)] // closed by the level change: the mod keeps persistent objects
    [InlineData(true, true, false, false)] // a restart keeps the room open: the game's own cleanup
    [InlineData(false, false, false, false)] // persistent objects unsupported
    [InlineData(false, true, true, false)] // their room is closed
    public void LevelChange_Cleanup(bool restarting, bool supported, bool persistentRoomClosed, bool persistentKept)
    {
        Host();
        Main();
        var persistent = Scene.Add<ItemBattery>("Persistent", 7);
        persistent.GetComponent<PhotonView>().PersistAcrossSceneReset = true;
        Scene.Set(Scene.Run, "restarting", restarting);
        PhotonNetwork.PersistentObjectsOn = supported;
        // The static flag is written by field name through AccessTools.
        AccessTools.StaticFieldRefAccess<bool>(typeof(PhotonNetwork), "persistentObjectsRoomClosed") = persistentRoomClosed;

        Scene.Run.ChangeLevel(true);

        // The enemy is destroyed in every row. Only the first row keeps the persistent object: a
        // normal level change, with persistent objects supported and their room open.
        Assert.False(Scene.Enemy);
        Assert.Equal(persistentKept, (bool) persistent);
    }

    // d. Buffering for late joiners.

    [Fact]
    public void RoomRpcs_Buffered_DuringGeneration_AllButThree_AfterIt_OnlyThree()
    {
        // generate: false keeps generation running, so the first three RPCs go out during
        // generation and the last two after it.
        var room = Host(generate: false);
        var view = Scene.Enemy.photonView;
        view.RPC("OpenDoorRPC", RpcTarget.All);
        view.RPC("SetColorRPC", RpcTarget.Others);
        view.RPC("SpawnRPC", RpcTarget.All);
        Scene.Play(0.1f, 10, () => Scene.Generator.Generated);
        view.RPC("HingeBreakRPC", RpcTarget.Others);
        view.RPC("OpenDoorRPC", RpcTarget.All);

        // The first recorded message is skipped. During generation every RPC is buffered except
        // three names, and SpawnRPC is one of those three, so it goes plain to All. After
        // generation only three names are buffered: HingeBreakRPC is one, OpenDoorRPC is not. That
        // gives three cached entries: OpenDoor, SetColor and HingeBreak.
        Assert.Equal(["AllBuffered", "OthersBuffered", "All", "OthersBuffered", "All"],
            PhotonServer.Sent.Skip(1).Select(s => s.To));
        Assert.Equal(3, room.Cache.Count);
    }

    [Fact]
    public void Rpcs_NotBuffered_ToOnePlayer_OnPlayerOrPersistentViews_OrOutsideActiveLevel()
    {
        // HingeBreakRPC is buffered after generation, so each call tests one exception on it: sent
        // to one player, sent to the master client, sent on a player avatar's view, sent on a
        // persistent view, and sent after LoadLevel leaves the active level. Nothing may reach the
        // cache.
        var room = Host();
        var host = PhotonNetwork.LocalPlayer;
        Scene.Enemy.photonView.RPC("HingeBreakRPC", host);
        Scene.Enemy.photonView.RPC("HingeBreakRPC", RpcTarget.MasterClient);
        Scene.Director.PlayerList[0].photonView.RPC("HingeBreakRPC", RpcTarget.All);
        Scene.Point.GetComponent<PhotonView>().PersistAcrossSceneReset = true;
        Scene.Point.GetComponent<PhotonView>().RPC("HingeBreakRPC", RpcTarget.All);
        PhotonNetwork.LoadLevel("Reload");
        Scene.Enemy.photonView.RPC("HingeBreakRPC", RpcTarget.All);

        Assert.Empty(room.Cache);
    }

    // e. Admitting an arrival.

    [Fact]
    public void Arrival_GetsTheWorld_ASpawn_HeadAndTumble_ThenReady()
    {
        // The host is made dead and holding an item, and the round gets an extraction surplus with
        // all points completed, so that each of these appears in what the arrival is sent.
        var room = Host();
        Main();
        var hostAvatar = Scene.Director.PlayerList[0];
        Scene.Set(hostAvatar, "deadSet", true);
        var item = Scene.Add<ItemEquippable>("Item", 8);
        Scene.Set(item, "currentState", ItemEquippable.ItemState.Held);
        Scene.Set(item, "ownerPlayerId", hostAvatar.photonView.ViewID);
        Scene.Set(Scene.Round, "extractionPointSurplus", 300);
        Scene.Set(Scene.Round, "allExtractionPointsCompleted", true);
        // Entering and the avatar appearing each take a frame. The replay then goes only to "actor
        // N", in the asserted order, and the avatar is placed at the spawn (5, 0, 5) with its
        // death head and tumble linked to it.
        var friend = Enter("Friend");
        Engine.Frame(0.1f);
        var avatar = Scene.AddAvatar(friend, "friend");
        Engine.Frame(0.1f);

        Assert.Equal(["SpawnRPC", "ExtractionPointActivateRPC", "HaulGoalSetRPC", "StateSetRPC",
            "ExtractionPointSurplusRPC", "ExtractionCompletedAllRPC", "SyncHaul", "PlayerDeathRPC",
            "RPC_UpdateItemState", "BatteryFullPercentChangeRPC"], SentTo($"actor {friend.ActorNumber}"));
        Assert.Equal(new Vector3(5, 0, 5), avatar.transform.position);
        Assert.Same(avatar, GameAccess.DeathHead(avatar)!.playerAvatar);
        Assert.Same(avatar, GameAccess.Tumble(avatar)!.playerAvatar);
        // The ready message does not go out in the same frame. It appears 0.5 seconds later, with
        // the room's session in key 1 and false in key 2 for a living arrival. Keys 4 and 5 carry
        // the valuable's original and current values, which are 1000 and 900 in this scene.
        Assert.Null(Ready(friend));

        Engine.Frame(0.5f);
        var ready = Ready(friend)!;
        Assert.Equal(room.CustomProperties["MidGameJoin.Session"], ready[(byte) 1]);
        Assert.Equal(false, ready[(byte) 2]);
        Assert.Equal([5], (int[]) ready[(byte) 3]!);
        Assert.Equal([1000f], (float[]) ready[(byte) 4]!);
        Assert.Equal([900f], (float[]) ready[(byte) 5]!);
        Assert.Equal([true], (bool[]) ready[(byte) 6]!);
        Assert.Contains("Friend joined the level.", Log.ToString());
    }

    [Fact]
    public void ArrivalWithoutSteamId_WaitsTenSeconds_ThenIsAdmittedAsNew()
    {
        // With an empty Steam id, nothing is sent over nine one-second frames. Something is sent
        // after two more, so the wait ends between 9 and 11 seconds.
        Host();
        Main();
        var friend = Enter("Friend");
        Scene.AddAvatar(friend, "");
        Scene.Play(1f, 9);
        Assert.Empty(SentTo($"actor {friend.ActorNumber}"));

        Scene.Play(1f, 2);
        Assert.NotEmpty(SentTo($"actor {friend.ActorNumber}"));
    }

    [Fact]
    public void ArrivalWhoseAvatarNeverAppears_IsDroppedAfter120Seconds()
    {
        // 121 seconds pass before the avatar appears, which is past the 120-second limit. The
        // arrival has been dropped, so nothing is sent even after the avatar shows up.
        Host();
        Main();
        var friend = Enter("Friend");
        Scene.Play(1f, 121);
        Scene.AddAvatar(friend, "friend");
        Scene.Play(1f, 2);

        Assert.Empty(SentTo($"actor {friend.ActorNumber}"));
    }

    [Fact]
    public void LevelWithOnlyDebugSpawnPoints_SpawnsArrivalAtTheTruck()
    {
        Host();
        Main();
        // Destroying the non-debug spawn point leaves only debug ones. The arrival is then
        // expected at the truck, (0, 0, -20), instead of (5, 0, 5).
        Object.Destroy(Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None).First(p => !p.debug).gameObject);

        Assert.Equal(new Vector3(0, 0, -20), Arrive("Friend", "friend").transform.position);
    }

    [Fact]
    public void LiveLevel_SkipsTheGamesPlayerSpawn()
    {
        Host();
        Main();
        var hostAvatar = Scene.Director.PlayerList[0];
        hostAvatar.transform.position = new Vector3(9, 9, 9);
        // PlayerSpawn is called through reflection. In a live level it must be skipped, so the
        // host keeps the position (9, 9, 9) it was moved to.
        AccessTools.Method(typeof(LevelGenerator), "PlayerSpawn").Invoke(Scene.Generator, null);

        Assert.Equal(new Vector3(9, 9, 9), hostAvatar.transform.position);
    }

    /// <summary>
    /// The columns are: the point's state, whether the current level is the shop, and the state
    /// replayed to the arrival, where null means no StateSetRPC. Overcharge replays as Active and
    /// CreditsSuccess as Success.
    /// </summary>
    [Theory]
    [InlineData(ExtractionPoint.State.Overcharge, false, ExtractionPoint.State.Active)]
    [InlineData(ExtractionPoint.State.CreditsSuccess, false, ExtractionPoint.State.Success)]
    [InlineData(ExtractionPoint.State.Success, true, null)]
    [InlineData(ExtractionPoint.State.Idle, false, null)]
    public void ExtractionPoint_ReplaysItsSettledState(ExtractionPoint.State state, bool shop, ExtractionPoint.State? replayed)
    {
        Host();
        Main();
        Scene.Set(Scene.Point, "currentState", state);
        if (shop) Scene.Run.levelCurrent = Scene.Run.levelShop;
        Arrive("Friend", "friend");

        // SingleOrDefault also fails the test if more than one StateSetRPC was sent.
        var sent = PhotonServer.Sent.SingleOrDefault(s => s.Name == "StateSetRPC");
        Assert.Equal(replayed, (ExtractionPoint.State?) ((object[]?) sent?.Content)?[0]);
    }

    // f. Rejoining.

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void Rejoining_SameLevel_RestoresHeldItems_OrDeath_NextLevelIsNew(bool dead, bool nextLevel)
    {
        // Friend arrives, leaves alive or dead, and optionally the next level is played. Friend
        // then comes back under the same Steam id.
        var room = Host();
        Main();
        var avatar = Arrive("Friend", "friend");
        var leaver = room.GetPlayer(avatar.photonView.OwnerActorNr)!;
        var heldBy = avatar.photonView.ViewID;
        Scene.Set(avatar, "deadSet", dead);
        PhotonServer.RemovePlayer(leaver);
        Scene.Network.OnPlayerLeftRoom(leaver);
        if (nextLevel)
        {
            NextLevel();
            Main();
        }
        // The item is marked held by the leaver's old view id and is named, by the hash of its
        // instance name, in inventory spot 2 under "friend".
        var item = Scene.Add<ItemEquippable>("Flashlight", 8);
        Scene.Set(item, "currentState", ItemEquippable.ItemState.Held);
        Scene.Set(item, "ownerPlayerId", heldBy);
        Scene.Set(item.gameObject.AddComponent<ItemAttributes>(), "instanceName", "Flashlight/1");
        Scene.Stats.playerInventorySpot2["friend"] = "Flashlight/1".GetHashCode();

        var back = Arrive("Friend", "friend");

        // An item is handed back only on a same-level, alive return: one RPC_UpdateItemState to
        // All with Held, 1 and the new avatar's view id. The ready flag in key 2 is true only for
        // a same-level dead return. On the next level the player is admitted as new, so "rejoined"
        // is not logged.
        var handedBack = PhotonServer.Sent.Where(s => s.Name == "RPC_UpdateItemState" && s.To == "All").ToArray();
        Assert.Equal(!dead && !nextLevel ? 1 : 0, handedBack.Length);
        if (handedBack.Length == 1)
            Assert.Equal([(int) ItemEquippable.ItemState.Held, 1, back.photonView.ViewID], (object[]) handedBack[0].Content!);
        Assert.Equal(dead && !nextLevel, Ready(room.GetPlayer(back.photonView.OwnerActorNr)!)![(byte) 2]);
        Assert.Equal(!nextLevel, Log.ToString().Contains("rejoined the level"));
    }
}
