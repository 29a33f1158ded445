/*
 * Hooks the game's networking and level flow with Harmony and forwards each event to Host or
 * Joiner, which hold the mod's state. Awake binds the settings, then forces the GameAccess type to
 * initialise, so a member it cannot resolve throws right there; on failure it returns before
 * anything is patched. Only after that check does it create a hidden, persistent object carrying
 * the Coordinator component and apply every patch in the assembly, so no hook can fire before the
 * runner exists.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MidGameJoin;

/// <summary>The host patches: keeps the lobby open during a level and admits joiners mid-game.</summary>
[HarmonyPatch(typeof(NetworkManager), "OnPlayerEnteredRoom")]
internal static class PlayerEnteredPatch
{
    /// <summary>
    /// Postfix, so it runs after the game has handled the new player.
    /// </summary>
    private static void Postfix(Photon.Realtime.Player newPlayer) => Host.OnPlayerEntered(newPlayer);
}

[HarmonyPatch(typeof(NetworkManager), "OnPlayerLeftRoom")]
internal static class PlayerLeftPatch
{
    /// <summary>
    /// Prefix, so Host sees the leaving player before the game's own handler runs.
    /// </summary>
    private static void Prefix(Photon.Realtime.Player otherPlayer) => Host.OnPlayerLeft(otherPlayer);
}

[HarmonyPatch(typeof(NetworkManager), "DestroyRunObjects")]
internal static class DestroyRunObjectsPatch
{
    /// <summary>
    /// A Harmony prefix that returns false skips the original, so the game's run-object cleanup
    /// happens only when Host allows it.
    /// </summary>
    private static bool Prefix() => Host.AllowNativeRunObjectCleanup();
}

[HarmonyPatch(typeof(RunManager), "ChangeLevel")]
internal static class ChangeLevelPatch
{
    private static void Prefix(RunManager __instance) => Host.OnChangeLevel(__instance);
}

/// <summary>RPCs sent without a target player may be buffered for late joiners, before the send.</summary>
[HarmonyPatch(typeof(Photon.Pun.PhotonNetwork), "RPC", new[]
{
    typeof(Photon.Pun.PhotonView), typeof(string), typeof(Photon.Pun.RpcTarget), typeof(Photon.Realtime.Player), typeof(bool), typeof(object[]),
})]
internal static class RpcPatch
{
    // Only calls aimed at no single player reach Host. Because target is a ref parameter, Host can
    // change the RpcTarget that the original call then uses.
    private static void Prefix(Photon.Pun.PhotonView view, string methodName,
        ref Photon.Pun.RpcTarget target, Photon.Realtime.Player player)
    {
        if (player == null)
        {
            Host.BufferTarget(view, methodName, ref target);
        }
    }
}

[HarmonyPatch(typeof(Photon.Pun.PhotonNetwork), nameof(Photon.Pun.PhotonNetwork.LoadLevel), typeof(string))]
internal static class LoadLevelPatch
{
    private static void Prefix(string levelName) => Host.OnLoadLevel(levelName);
}

/// <summary>A scene reload clears the joiner's remembered state.</summary>
[HarmonyPatch(typeof(ReloadScene), "Start")]
internal static class ReloadSceneStartPatch
{
    /// <summary>
    /// Postfix on the reload scene's Start, so every reload clears whatever Joiner remembered.
    /// </summary>
    private static void Postfix() => Joiner.Reset();
}

/// <summary>Open the game to players who join or rejoin in the middle of a level.</summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "MidGameJoin";
    public const string Name = "MidGameJoin";
    public const string Version = "1.0.0";

    internal static ManualLogSource Log = null!;

    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<bool> PublicLobbies = null!;
    internal static ConfigEntry<float> JoinTimeout = null!;

    private void Awake()
    {
        Log = Logger;
        Enabled = Config.Bind("General", nameof(Enabled), true,
            "Keep the lobby joinable while a level is running, so players can join or rejoin in the middle of the game. Every player needs the mod.");
        PublicLobbies = Config.Bind("General", nameof(PublicLobbies), false,
            "Also open public (matchmaking) games while a level is running. Only the host's setting is used.");
        // The range keeps the timeout between 15 and 300 seconds, with a default of 60.
        JoinTimeout = Config.Bind("General", nameof(JoinTimeout), 60f, new ConfigDescription(
            "Seconds a joining player waits for the host before finishing the level load on its own.",
            new AcceptableValueRange<float>(15f, 300f)));
        try
        {
            // Resolves every game member by name: an unsupported version fails here, once.
            RuntimeHelpers.RunClassConstructor(typeof(GameAccess).TypeHandle);
        }
        catch (Exception e)
        {
            // GetBaseException unwraps the type-initialiser exception to the lookup error inside
            // it.
            Log.LogError("This game version is not supported, the mod stays inactive: " + e.GetBaseException().Message);
            return;
        }

        var runner = new GameObject(Name);
        // DontDestroyOnLoad keeps the Coordinator alive across scene loads, and HideAndDontSave
        // keeps the object out of the hierarchy and out of saved scenes.
        UnityEngine.Object.DontDestroyOnLoad(runner);
        runner.hideFlags = HideFlags.HideAndDontSave;
        runner.AddComponent<Coordinator>();
        new Harmony(Guid).PatchAll();
    }
}
