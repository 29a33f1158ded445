/*
 * Loading the plug-in: the settings read from the config file, the hidden runner, and the patches
 * acting on the game from then on.
 */
using System.IO;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace MidGameJoin.Tests;

public class PluginTests : GameTest
{
    [Fact]
    public void Loading_ReadsSettings_KeepsRunner_AndPatchesTheGame()
    {
        LoadPlugin("[General]\nPublicLobbies = true\nJoinTimeout = 500\n");

        Assert.True(Plugin.Enabled.Value);
        Assert.True(Plugin.PublicLobbies.Value);
        Assert.Equal(300f, Plugin.JoinTimeout.Value);
        Assert.Contains("Enabled = True", File.ReadAllText("BepInEx/config/MidGameJoin.cfg"));

        Engine.Reset();
        Assert.True(Coordinator.Instance);
        Assert.Equal(HideFlags.HideAndDontSave, Coordinator.Instance.gameObject.hideFlags);

        new GameObject("Network Connect").AddComponent<NetworkConnect>().OnConnectedToMaster();
        Assert.Equal(1, PhotonNetwork.LocalPlayer.CustomProperties["MidGameJoin"]);
    }
}
