/*
 * The start: plays the host's part for one hosted level of the game with the plug-in loaded as
 * BepInEx loads it, and prints the mod's log lines and what was sent to each player.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace MidGameJoin.Example;

public static class Program
{
    public static void Main()
    {
        Step("BepInEx loads the plug-in");
        new GameObject("BepInEx Manager").AddComponent<Plugin>();
        // The Scene comes after the plug-in: its constructor resets the engine and the server,
        // destroying every object that DontDestroyOnLoad does not keep, then builds the lobby's
        // objects.
        var scene = new Scene();

        Step("Connect, create the room as its master");
        scene.Connect.OnConnectedToMaster();
        // The local player becomes actor 1 and the room's master.
        var room = PhotonServer.CreateRoom("Host");
        scene.Connect.OnJoinedRoom();
        Engine.Frame(0.1f);

        Step("Leave the lobby: reload, generate the level, reach Main");
        // The lobby is not in Run.levels, so IndexOf gives -1 and (-1 + 1) % 2 picks Level One;
        // levelsCompleted stays 0 and "Reload" is recorded as loaded.
        scene.Run.ChangeLevel(false);
        scene.Load();
        scene.AddAvatar(PhotonNetwork.LocalPlayer, "76561190000000001");
        // Generate starts on the first frame and sets Generated when it resumes on the next one,
        // so this takes two frames of the ten allowed.
        Scene.Play(0.1f, 10, () => scene.Generator.Generated);
        scene.Director.currentState = GameDirector.gameState.Main;
        Engine.Frame(0.1f);
        Console.WriteLine($"Room open: {room.IsOpen}, properties: {string.Join(", ", room.CustomProperties)}");

        Step("A player without the mod enters");
        // Actor numbers count on from the host's 1: Guest is 2, Friend 3.
        var guest = PhotonServer.AddPlayer("Guest");
        scene.Network.OnPlayerEnteredRoom(guest);
        Console.WriteLine($"Guest still in the room: {room.GetPlayer(guest.ActorNumber) != null}");

        Step("A modded player enters, its avatar appears");
        var friend = PhotonServer.AddPlayer("Friend");
        friend.SetCustomProperties(new Hashtable { { "MidGameJoin", 1 } });
        scene.Network.OnPlayerEnteredRoom(friend);
        Engine.Frame(0.1f);
        var avatar = scene.AddAvatar(friend, "76561190000000002");
        Scene.Play(0.1f, 20, () => PhotonServer.Sent.Exists(s => s.Name == "event 171"));
        Console.WriteLine($"Friend's avatar at {avatar.transform.position}");

        Step("The level changes");
        // A completed level: levelsCompleted becomes 1 and (0 + 1) % 2 picks Level Two.
        scene.Run.ChangeLevel(true);
        Console.WriteLine($"Room open: {room.IsOpen}, scene loaded: {string.Join(", ", PhotonServer.LoadedLevels)}");

        Step("Sent");
        foreach (var sent in PhotonServer.Sent)
            Console.WriteLine($"  {sent.Name,-32} -> {sent.To}");
    }

    static void Step(string what) => Console.WriteLine($"\n== {what}");
}
