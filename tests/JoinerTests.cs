/*
 * The joining player's jobs through the loaded plug-in, on a client in a room whose master is
 * another player: joining a running level, coming back dead, the join timeout, the reset, and the
 * round trip of the ready message from the host side of the same code.
 */
using ExitGames.Client.Photon;
using MidGameJoin.Example;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace MidGameJoin.Tests;

/// <summary>
/// Drives the joining side: the local player joins a room created by another player, whose actor 1
/// holds the host avatar and is the default sender of event 171, the ready message. Room properties
/// announce a running level. Join sets them, runs the joined-room callback, loads the scene and
/// adds both avatars. The tests then play frames and check whether generation is held, whether the
/// message's values reach the valuable, and how the hold ends by timeout or reset. The last test
/// delivers a message built by the host side.
/// </summary>
public class JoinerTests : GameTest
{
    /// <summary>The local player joins the host's room with these properties; the level's scene loads.</summary>
    Room Join(Hashtable properties)
    {
        // The properties are set before OnJoinedRoom, so they are in place when the joined-room
        // callback runs.
        var room = PhotonServer.JoinRoom("Friend", "Host");
        room.SetCustomProperties(properties);
        Scene.Connect.OnJoinedRoom();
        Scene.Load();
        Scene.AddAvatar(room.GetPlayer(1)!, "host");
        Scene.AddAvatar(PhotonNetwork.LocalPlayer, "friend");
        return room;
    }

    Room Join(int session) => Join(new Hashtable { { "MidGameJoin.Session", session }, { "MidGameJoin.Level", "Level Two" } });

    static Hashtable ReadyMessage(int session, bool dead = false) => new()
    {
        { (byte) 0, 1 }, { (byte) 1, session }, { (byte) 2, dead },
        { (byte) 3, new[] { 5 } }, { (byte) 4, new[] { 1100f } }, { (byte) 5, new[] { 750f } }, { (byte) 6, new[] { true } },
    };

    /// <summary>
    /// Calls the client's OnEvent directly with code 171, as if the server had delivered it from
    /// sender.
    /// </summary>
    static void Deliver(Hashtable data, int sender = 1) =>
        PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 171, CustomData = data, Sender = sender });

    /// <summary>The values 1100 and 750 and the discovery have been written, and the Map lists the valuable.</summary>
    static void AssertApplied(ValuableObject valuable)
    {
        Assert.Equal(1100f, GameAccess.ValueOriginal(valuable));
        Assert.Equal(750f, GameAccess.ValueCurrent(valuable));
        Assert.True(GameAccess.ValueSet(valuable));
        Assert.True(GameAccess.Discovered(valuable));
        Assert.Contains(valuable, Map.Instance.valuables);
    }

    // a. Joining a running level.

    [Fact]
    public void JoiningRunningLevel_LoadsItsLevel_HoldsGeneration_UntilTheReadyMessage()
    {
        // The properties name the Shop with 2 levels completed. After 10 seconds with no ready
        // message, the run already has that level, but generation is still held.
        Join(new Hashtable { { "MidGameJoin.Session", 4 }, { "MidGameJoin.Level", "Shop" }, { "MidGameJoin.LevelsCompleted", 2 } });
        Scene.Set(Scene.Valuable, "discovered", false);
        Scene.Play(1f, 10);

        Assert.Equal("Shop", Scene.Run.levelCurrent.name);
        Assert.Equal(2, Scene.Run.levelsCompleted);
        Assert.True(GameAccess.LevelIsShop(Scene.Run));
        Assert.False(Scene.Generator.Generated);

        // Session 4 matches the room's and sender 1 is the default. Two frames later generation
        // finishes and the values are applied. The host's avatar, added first, has its level
        // animation completed; the local joiner's does not.
        Deliver(ReadyMessage(4));
        Scene.Play(0.1f, 2);

        Assert.True(Scene.Generator.Generated);
        AssertApplied(Scene.Valuable);
        Assert.True(GameAccess.LevelAnimationCompleted(Scene.Director.PlayerList[0]));
        Assert.False(GameAccess.LevelAnimationCompleted(Scene.Director.PlayerList[1]));
    }

    [Theory]
    [InlineData("not from the master")]
    [InlineData("another session")]
    [InlineData("after the wait")]
    public void ReadyMessage_ChangesNothing(string why)
    {
        // Each case must leave the valuable at its default current value of 900. The cases are a
        // sender other than actor 1, session 5 against the room's 4, and a message after 62
        // seconds, past the default 60-second timeout, when generation has already finished on its
        // own.
        Join(4);
        Scene.Play(1f, 2);
        if (why == "after the wait") Scene.Play(1f, 60);

        Deliver(ReadyMessage(why == "another session" ? 5 : 4), why == "not from the master" ? PhotonServer.AddPlayer("Other").ActorNumber : 1);
        Scene.Play(0.1f, 2);

        Assert.Equal(900f, GameAccess.ValueCurrent(Scene.Valuable));
        Assert.Equal(why == "after the wait", Scene.Generator.Generated);
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData(0, false)]
    [InlineData(4, true)]
    public void NoRunningLevel_OrTheMaster_GenerationIsNotHeld(int? session, bool master)
    {
        // A null session means no running level is announced, and 0 is the value a level change
        // resets the session to. In the master case the local player created the room itself. None
        // of these holds generation.
        var properties = session == null ? new Hashtable() : new Hashtable { { "MidGameJoin.Session", session } };
        if (master) PhotonServer.CreateRoom("Host").SetCustomProperties(properties);
        else PhotonServer.JoinRoom("Friend", "Host").SetCustomProperties(properties);
        Scene.Connect.OnJoinedRoom();
        Scene.Load();
        Scene.Play(0.1f, 3);

        Assert.True(Scene.Generator.Generated);
    }

    // b. Dead on return.

    [Fact]
    public void LeftDead_DiesOneSecondIntoMain()
    {
        Join(4);
        Scene.Play(0.1f, 2);
        // After Main starts, nine 0.1-second frames leave the player alive. Three more pass one
        // second, and the player dies.
        Deliver(ReadyMessage(4, dead: true));
        Scene.Play(0.1f, 2);
        Scene.Director.currentState = GameDirector.gameState.Main;
        Scene.Play(0.1f, 9);
        Assert.False(GameAccess.DeadSet(PlayerAvatar.instance));

        Scene.Play(0.1f, 3);
        Assert.True(GameAccess.DeadSet(PlayerAvatar.instance));
    }

    // c. Join timeout.

    [Fact]
    public void NoReadyMessage_GenerationFinishesAfterJoinTimeout_WithAWarning()
    {
        // With a 15-second timeout, generation is still held after fifteen one-second frames and
        // finishes with a warning after two more.
        Plugin.JoinTimeout.Value = 15f;
        Join(4);
        Scene.Play(1f, 15);
        Assert.False(Scene.Generator.Generated);

        Scene.Play(1f, 2);
        Assert.True(Scene.Generator.Generated);
        Assert.Contains("The host did not answer in time", Log.ToString());
    }

    // d. Reset.

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ReloadSceneOrLeavingTheRoom_ForgetsTheJoin(bool reload)
    {
        PhotonServer.JoinRoom("Friend", "Host").SetCustomProperties(new Hashtable { { "MidGameJoin.Session", 4 } });
        Scene.Connect.OnJoinedRoom();
        // Either a ReloadScene object appears or the room is left before the frame. Generation
        // must then not wait, even though session 4 was announced.
        if (reload) Scene.Add<ReloadScene>("Reload Scene");
        else PhotonServer.LeaveRoom();
        Engine.Frame(0.1f);
        Scene.Load();
        Scene.Play(0.1f, 3);

        Assert.True(Scene.Generator.Generated);
    }

    // e. Round trip.

    [Fact]
    public void ReadyMessageFromTheHostSide_IsAppliedInFull()
    {
        // The host side builds a real ready message from values of 1100 and 750. That exact
        // message is then delivered, from actor 1, to a fresh joiner scene in a room with the same
        // session, and must be applied in full.
        var hostRoom = Host();
        Main();
        Scene.Set(Scene.Valuable, "dollarValueOriginal", 1100f);
        Scene.Set(Scene.Valuable, "dollarValueCurrent", 750f);
        var avatar = Arrive("Friend", "friend");
        var ready = Ready(hostRoom.GetPlayer(avatar.photonView.OwnerActorNr)!)!;
        var session = (int) hostRoom.CustomProperties["MidGameJoin.Session"]!;

        var joiner = new Scene();
        Engine.Frame(0.1f);
        var room = PhotonServer.JoinRoom("Friend", "Host");
        room.SetCustomProperties(new Hashtable { { "MidGameJoin.Session", session } });
        joiner.Connect.OnJoinedRoom();
        joiner.Load();
        Scene.Set(joiner.Valuable, "discovered", false);
        Scene.Play(0.1f, 2);
        Deliver(ready);
        Scene.Play(0.1f, 2);

        Assert.True(joiner.Generator.Generated);
        AssertApplied(joiner.Valuable);
    }
}
