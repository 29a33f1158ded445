/*
 * Constants for the mod's messages, plus the handshake that marks a player as running the mod.
 * Announce stores Version under PlayerKey in the local player's custom properties, which Photon
 * syncs to the room, and HasMod reads that value back for any player.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace MidGameJoin;

/// <summary>Everything past the game's own RPCs is sent with these codes and property keys.</summary>
internal static class Protocol
{
    internal const int Version = 1;

    internal const byte ReadyEventCode = 171;

    internal const string PlayerKey = "MidGameJoin"; // actor: { Version }
    internal const string RoomSessionKey = "MidGameJoin.Session";
    internal const string RoomLevelKey = "MidGameJoin.Level";
    internal const string RoomLevelsCompletedKey = "MidGameJoin.LevelsCompleted";

    internal const byte KeyVersion = 0;
    internal const byte KeySession = 1;
    internal const byte KeyDead = 2;
    internal const byte KeyValuableIds = 3;
    internal const byte KeyValuableOriginal = 4;
    internal const byte KeyValuableCurrent = 5;
    internal const byte KeyValuableDiscovered = 6;

    internal static bool HasMod(Player? player)
    {
        // A null player, a missing key or a non-int value all give false. A different Version also
        // fails, so two builds that don't match never treat each other as modded.
        return player?.CustomProperties[PlayerKey] is int v && v == Version;
    }

    internal static void Announce()
    {
        PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { PlayerKey, Version } });
    }
}
