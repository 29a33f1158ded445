/*
 * What every test starts from: the plug-in loaded as BepInEx loads it (once per process, after a
 * config file is written), a new run in the lobby out of any room, the settings at their defaults,
 * and the console (where the mod logs) captured.
 */
using System;
using System.IO;
using HarmonyLib;
using MidGameJoin.Example;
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
}
