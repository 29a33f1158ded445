/*
 * Gives the plugin typed access to non-public game and Photon members. Members of PhotonNetwork
 * are looked up by reflection and wrapped in properties or a call. Instance fields are exposed as
 * Harmony field-ref delegates, which return a reference, so callers can read the field and assign
 * through the same call. Host does this to attach a newcomer's death head, and Joiner does it to
 * write valuable values. Every lookup runs in the static initializer.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace MidGameJoin;

// How MidGameJoin reaches the non-public members it needs. Each is resolved by name in
// this one place, so a missing member fails when this class is first used rather than
// at whichever call happens first in the middle of a run.
internal static class GameAccess
{
    // PhotonNetwork - non-public.
    static readonly FieldInfo PersistentRoomClosedField = Require(
        AccessTools.Field(typeof(PhotonNetwork), "persistentObjectsRoomClosed"), "PhotonNetwork.persistentObjectsRoomClosed");
    /// <summary>
    /// This is a static field, so it is read with a null target, and the boxed result is cast to
    /// bool.
    /// </summary>
    internal static bool PersistentRoomClosed => (bool) PersistentRoomClosedField.GetValue(null)!;

    static readonly MethodInfo PersistentObjectsSupportedMethod = Require(
        AccessTools.Method(typeof(PhotonNetwork), "PersistentObjectsSupported"), "PhotonNetwork.PersistentObjectsSupported");
    /// <summary>
    /// The method is invoked with no target and no arguments, and the returned object is unboxed to
    /// bool.
    /// </summary>
    internal static bool PersistentObjectsSupported => (bool) PersistentObjectsSupportedMethod.Invoke(null, null)!;

    /// <summary>
    /// The overload that takes one bool is chosen explicitly by its parameter types.
    /// </summary>
    static readonly MethodInfo DestroyNonPersistentMethod = Require(
        AccessTools.Method(typeof(PhotonNetwork), "DestroyNonPersistent", new[] { typeof(bool) }),
        "PhotonNetwork.DestroyNonPersistent(bool)");
    /// <summary>
    /// Always passes false. Host calls this in place of the game's own cleanup when a room it
    /// opened has since closed.
    /// </summary>
    internal static void DestroyNonPersistent() => DestroyNonPersistentMethod.Invoke(null, new object[] { false });

    /// <summary>
    /// Returns the member when it was found. A null from AccessTools becomes a
    /// MissingMemberException carrying the readable name. Because it is thrown from a static
    /// initializer, it surfaces as a type initialization failure the first time GameAccess is
    /// touched.
    /// </summary>
    static T Require<T>(T? member, string name) where T : MemberInfo
        => member ?? throw new MissingMemberException(name);

    // PlayerAvatar - non-public fields.
    internal static readonly AccessTools.FieldRef<PlayerAvatar, string> SteamId =
        AccessTools.FieldRefAccess<PlayerAvatar, string>("steamID");
    /// <summary>
    /// Host records a leaver as dead when either this flag or DeadSet is true.
    /// </summary>
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsDisabled =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    /// <summary>
    /// Joiner checks this so that a local player who is already dead is not killed a second time.
    /// </summary>
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> DeadSet =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsLocal =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isLocal");
    /// <summary>
    /// Joiner sets this to true on every avatar that is not local while the game state is at or
    /// before Start.
    /// </summary>
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> LevelAnimationCompleted =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("levelAnimationCompleted");
    /// <summary>
    /// Reads as null or destroyed when the avatar has no death head. Host then creates one and
    /// stores the new component through this same reference, and it does the same with Tumble.
    /// </summary>
    internal static readonly AccessTools.FieldRef<PlayerAvatar, PlayerDeathHead?> DeathHead =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerDeathHead?>("playerDeathHead");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble?> Tumble =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble?>("tumble");

    // ItemEquippable / ItemAttributes - non-public.
    internal static readonly AccessTools.FieldRef<ItemEquippable, ItemEquippable.ItemState> ItemState =
        AccessTools.FieldRefAccess<ItemEquippable, ItemEquippable.ItemState>("currentState");
    internal static readonly AccessTools.FieldRef<ItemEquippable, int> ItemOwner =
        AccessTools.FieldRefAccess<ItemEquippable, int>("ownerPlayerId");
    internal static readonly AccessTools.FieldRef<ItemEquippable, int> ItemSpot =
        AccessTools.FieldRefAccess<ItemEquippable, int>("inventorySpotIndex");
    internal static readonly AccessTools.FieldRef<ItemAttributes, string> InstanceName =
        AccessTools.FieldRefAccess<ItemAttributes, string>("instanceName");

    // ItemBattery - non-public.
    internal static readonly AccessTools.FieldRef<ItemBattery, int> BatteryBars =
        AccessTools.FieldRefAccess<ItemBattery, int>("batteryLifeInt");

    // EnemyParent - non-public.
    internal static readonly AccessTools.FieldRef<EnemyParent, bool> EnemySpawned =
        AccessTools.FieldRefAccess<EnemyParent, bool>("Spawned");

    // ExtractionPoint / RoundDirector - non-public.
    internal static readonly AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> PointState =
        AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("currentState");
    internal static readonly AccessTools.FieldRef<RoundDirector, bool> PointActive =
        AccessTools.FieldRefAccess<RoundDirector, bool>("extractionPointActive");
    internal static readonly AccessTools.FieldRef<RoundDirector, ExtractionPoint?> PointCurrent =
        AccessTools.FieldRefAccess<RoundDirector, ExtractionPoint?>("extractionPointCurrent");
    internal static readonly AccessTools.FieldRef<RoundDirector, bool> AllPointsCompleted =
        AccessTools.FieldRefAccess<RoundDirector, bool>("allExtractionPointsCompleted");
    internal static readonly AccessTools.FieldRef<RoundDirector, int> PointSurplus =
        AccessTools.FieldRefAccess<RoundDirector, int>("extractionPointSurplus");
    internal static readonly AccessTools.FieldRef<RoundDirector, int> TotalHaul =
        AccessTools.FieldRefAccess<RoundDirector, int>("totalHaul");

    // ValuableObject - non-public.
    internal static readonly AccessTools.FieldRef<ValuableObject, float> ValueOriginal =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueOriginal");
    /// <summary>
    /// Host copies the original value, the current value and Discovered of each valuable into the
    /// ready message. Joiner writes them back and then sets ValueSet.
    /// </summary>
    internal static readonly AccessTools.FieldRef<ValuableObject, float> ValueCurrent =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    internal static readonly AccessTools.FieldRef<ValuableObject, bool> ValueSet =
        AccessTools.FieldRefAccess<ValuableObject, bool>("dollarValueSet");
    /// <summary>
    /// Joiner only ever changes this from false to true, and it adds the valuable to the map when
    /// it does.
    /// </summary>
    internal static readonly AccessTools.FieldRef<ValuableObject, bool> Discovered =
        AccessTools.FieldRefAccess<ValuableObject, bool>("discovered");

    // RunManager.
    internal static readonly AccessTools.FieldRef<RunManager, bool> Restarting =
        AccessTools.FieldRefAccess<RunManager, bool>("restarting");
    /// <summary>
    /// Joiner recomputes this from the host's level right after calling UpdateLevel, so a joiner
    /// can end up in a shop level.
    /// </summary>
    internal static readonly AccessTools.FieldRef<RunManager, bool> LevelIsShop =
        AccessTools.FieldRefAccess<RunManager, bool>("levelIsShop");

    // GameManager / AssetManager.
    internal static readonly AccessTools.FieldRef<GameManager, bool> ConnectRandom =
        AccessTools.FieldRefAccess<GameManager, bool>("connectRandom");
    /// <summary>
    /// The position where Host instantiates a newcomer's death head and tumble.
    /// </summary>
    internal static readonly AccessTools.FieldRef<AssetManager, Vector3> PhysDisabledPosition =
        AccessTools.FieldRefAccess<AssetManager, Vector3>("physDisabledPosition");
}
