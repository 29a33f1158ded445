/*
 * What every test starts from: the plug-in loaded as BepInEx loads it (once per process, after a
 * config file is written), a new run in the lobby out of any room, the settings at their defaults,
 * and the console (where the mod logs) captured.
 */
using System;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using MidGameJoin.Example;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MidGameJoin.Tests;

public abstract class GameTest
{
    static GameTest() => LoadPlugin("");

    protected readonly StringWriter Log = new();
    protected readonly Scene Scene;

    protected GameTest()
    {
        Console.SetOut(Log);
        Scene = new Scene();
        // Out of a room, a frame makes the mod drop what it kept from the test before.
        Engine.Frame(0.1f);
        Plugin.Enabled.Value = true;
        Plugin.PublicLobbies.Value = false;
        Plugin.JoinTimeout.Value = 60f;
    }

    /// <summary>Loads the plug-in with this config file; a plug-in loaded before is removed first.</summary>
    protected static void LoadPlugin(string config)
    {
        if (Coordinator.Instance) UnityEngine.Object.Destroy(Coordinator.Instance.gameObject);
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        File.WriteAllText(Path.Combine("BepInEx", "config", "MidGameJoin.cfg"), config);
        new GameObject("BepInEx Manager").AddComponent<Plugin>();
    }

    /// <summary>The local player connects and creates the room as its master, then plays the first level.</summary>
    protected Room Host(bool reload = true, bool generate = true)
    {
        Scene.Connect.OnConnectedToMaster();
        var room = PhotonServer.CreateRoom("Host");
        Scene.Connect.OnJoinedRoom();
        NextLevel(reload, generate);
        return room;
    }

    /// <summary>The level changes (reloading), the next scene loads with the host's avatar and generates.</summary>
    protected void NextLevel(bool reload = true, bool generate = true)
    {
        if (reload) Scene.Run.ChangeLevel(false);
        Scene.Load();
        Scene.AddAvatar(PhotonNetwork.LocalPlayer, "host");
        Engine.Frame(0.1f);
        if (generate) Scene.Play(0.1f, 10, () => Scene.Generator.Generated);
    }

    protected void Main()
    {
        Scene.Director.currentState = GameDirector.gameState.Main;
        Engine.Frame(0.1f);
    }

    /// <summary>A player enters the room, announcing the given mod version (none when null).</summary>
    protected Player Enter(string name, int? version = 1)
    {
        var player = PhotonServer.AddPlayer(name);
        if (version != null) player.SetCustomProperties(new Hashtable { { "MidGameJoin", version } });
        Scene.Network.OnPlayerEnteredRoom(player);
        return player;
    }

    /// <summary>A modded player enters, its avatar appears, and frames play until the host has told it ready.</summary>
    protected PlayerAvatar Arrive(string name, string steamId)
    {
        var player = Enter(name);
        var avatar = Scene.AddAvatar(player, steamId);
        Scene.Play(0.1f, 10, () => Ready(player) != null);
        return avatar;
    }

    /// <summary>The host's ready message to this player, if it was sent.</summary>
    protected static Hashtable? Ready(Player player) => (Hashtable?) PhotonServer.Sent
        .LastOrDefault(s => s.Name == "event 171" && s.To == $"actors {player.ActorNumber}")?.Content;

    protected static string[] SentTo(string to) => PhotonServer.Sent.Where(s => s.To == to).Select(s => s.Name).ToArray();
}
