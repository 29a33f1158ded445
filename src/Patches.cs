/*
 * Hooks the handshake into the game with Harmony. The mod is announced on reaching the master
 * server, the joiner reacts to joining a room, and both sides reset when the level generator
 * starts. Prefixes that return false skip the generation finish while the joiner waits, and skip
 * the game's player spawn once the host spawns arrivals itself.
 */
using HarmonyLib;

namespace MidGameJoin;

[HarmonyPatch(typeof(NetworkConnect), "OnConnectedToMaster")]
internal static class AnnouncePatch
{
    static void Postfix()
    {
        if (Plugin.Enabled.Value) Protocol.Announce();
    }
}

[HarmonyPatch(typeof(NetworkConnect), "OnJoinedRoom")]
internal static class JoinedRoomPatch
{
    static void Postfix()
    {
        Joiner.OnJoinedRoom();
    }
}

[HarmonyPatch(typeof(LevelGenerator), "Start")]
internal static class LevelStartPatch
{
    static void Prefix()
    {
        Host.OnLevelStart();
        Joiner.OnLevelGeneratorStart();
    }
}

[HarmonyPatch(typeof(LevelGenerator), "GenerateDoneApply")]
internal static class GenerateDonePatch
{
    static bool Prefix()
    {
        return Joiner.AllowGenerateDone();
    }
}

[HarmonyPatch(typeof(LevelGenerator), "PlayerSpawn")]
internal static class PlayerSpawnPatch
{
    static bool Prefix()
    {
        return !Host.SuppressNativeSpawn;
    }
}
