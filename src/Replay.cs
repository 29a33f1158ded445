/*
 * Host-side resync of a running level for a newcomer. World sends one player targeted RPCs for
 * enemies, extraction points and haul, dead avatars, held items and battery charge, reading the
 * host's state through GameAccess. In the shop it also refreshes prices locally. Inventory works
 * separately: it reattaches held items that have no owner avatar to a given avatar and broadcasts
 * that to everyone.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace MidGameJoin;

/// <summary>What a joining player needs that no late-join machinery already sends: the rest of the level.</summary>
internal static class Replay
{
    /// <summary>The world as the host knows it, re-sent to one player.</summary>
    internal static void World(Player player)
    {
        Enemies(player);
        Extraction(player);
        DeadPlayers(player);
        EquippedItems(player);
        Batteries(player);
        // ShopUpdateCost is a local call, not an RPC to player.
        if (SemiFunc.RunIsShop())
        {
            SemiFunc.ShopUpdateCost();
        }
    }

    internal static void Inventory(string steamId, PlayerAvatar avatar)
    {
        var inventory = StatsManager.instance;
        var spots = new[]
        {
            inventory.playerInventorySpot1,
            inventory.playerInventorySpot2,
            inventory.playerInventorySpot3,
        };
        // Looked up once and reused for all three spots.
        var items = Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None);
        // Each spot maps a steamId to an item hash, and a missing entry skips that spot. For
        // example, if spot 1 holds hash H, the first held item with no owner whose instance-name
        // hash is H is sent Held, 1 and the avatar's view ID, and the search for that spot stops
        // there.
        for (var spot = 0; spot < spots.Length; spot++)
        {
            if (!spots[spot].TryGetValue(steamId, out var hash))
            {
                continue;
            }
            foreach (var item in items)
            {
                if (item && GameAccess.ItemState(item) == ItemEquippable.ItemState.Held
                    && !OwnerAvatar(item) && TryInstanceHash(item, out var itemHash) && itemHash == hash)
                {
                    item.photonView.RPC("RPC_UpdateItemState", RpcTarget.All,
                        (int)ItemEquippable.ItemState.Held, spot, avatar.photonView.ViewID);
                    break;
                }
            }
        }
    }

    private static void Enemies(Player player)
    {
        var director = EnemyDirector.instance;
        if (!director || director.enemiesSpawned == null)
        {
            return;
        }
        foreach (var enemy in director.enemiesSpawned)
        {
            if (enemy)
            {
                // The RPC is chosen for each enemy from its current spawn flag and is sent with no
                // arguments.
                enemy.photonView.RPC(GameAccess.EnemySpawned(enemy) ? "SpawnRPC" : "DespawnRPC", player);
            }
        }
    }

    private static void Extraction(Player player)
    {
        var director = RoundDirector.instance;
        if (!director)
        {
            return;
        }
        var view = director.GetComponent<PhotonView>();
        var active = GameAccess.PointCurrent(director);
        // The active point is announced first, and only when the director both flags a point as
        // active and has one set.
        if (GameAccess.PointActive(director) && active)
        {
            view.RPC("ExtractionPointActivateRPC", player, active.GetComponent<PhotonView>().ViewID);
        }
        var shop = SemiFunc.RunIsShop();
        PhotonView? pointView = null;
        foreach (var point in Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
        {
            var pv = point.GetComponent<PhotonView>();
            if (!pv)
            {
                continue;
            }
            // This is assigned before the idle check, so the surplus goes out on whichever point
            // with a view came last in the loop. With no such point, the surplus is not sent.
            pointView = pv;
            var settled = Settled(GameAccess.PointState(point), shop);
            if (settled == ExtractionPoint.State.Idle)
            {
                continue;
            }
            // A haul goal of zero or less is not sent; a positive goal goes out ahead of the
            // state.
            if (point.haulGoal > 0)
            {
                pv.RPC("HaulGoalSetRPC", player, point.haulGoal);
            }
            pv.RPC("StateSetRPC", player, settled);
        }
        var surplus = GameAccess.PointSurplus(director);
        if (surplus != 0 && pointView)
        {
            pointView.RPC("ExtractionPointSurplusRPC", player, surplus);
        }
        if (GameAccess.AllPointsCompleted(director))
        {
            view.RPC("ExtractionCompletedAllRPC", player);
        }
        // The total haul is always sent, even when it is zero.
        PunManager.instance.GetComponent<PhotonView>().RPC("SyncHaul", player, GameAccess.TotalHaul(director));
    }

    /// <summary>The point as the host shows it now. In the shop, a finished point is not replayed.</summary>
    private static ExtractionPoint.State Settled(ExtractionPoint.State state, bool shop)
    {
        // Every in-progress state collapses to Active and both success states to Success. In the
        // shop, the success states become Idle instead and the caller skips them. Any other state
        // is Idle. For example, Overcharge outside the shop replays as Active.
        switch (state)
        {
            case ExtractionPoint.State.Active:
            case ExtractionPoint.State.Overcharge:
            case ExtractionPoint.State.Complete:
            case ExtractionPoint.State.Shopping:
            case ExtractionPoint.State.Capitalism:
            case ExtractionPoint.State.Credits:
                return ExtractionPoint.State.Active;
            case ExtractionPoint.State.Success:
            case ExtractionPoint.State.CreditsSuccess:
                return shop ? ExtractionPoint.State.Idle : ExtractionPoint.State.Success;
            default:
                return ExtractionPoint.State.Idle;
        }
    }

    private static void DeadPlayers(Player player)
    {
        foreach (var avatar in GameDirector.instance.PlayerList)
        {
            // Skips the joiner's own avatar, and the death RPC goes only to the joiner.
            if (avatar && avatar.photonView.OwnerActorNr != player.ActorNumber && GameAccess.DeadSet(avatar))
            {
                avatar.photonView.RPC("PlayerDeathRPC", player, -1);
            }
        }
    }

    private static void EquippedItems(Player player)
    {
        foreach (var item in Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None))
        {
            if (!item || GameAccess.ItemState(item) != ItemEquippable.ItemState.Held)
            {
                continue;
            }
            var owner = OwnerAvatar(item);
            // Held items with no owner avatar fail this test; Inventory matches exactly those.
            // Items held by the joiner's own avatar are skipped as well.
            if (owner && owner.photonView.OwnerActorNr != player.ActorNumber)
            {
                item.photonView.RPC("RPC_UpdateItemState", player,
                    (int)ItemEquippable.ItemState.Held, GameAccess.ItemSpot(item), owner.photonView.ViewID);
            }
        }
    }

    private static void Batteries(Player player)
    {
        foreach (var battery in Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None))
        {
            var view = battery.GetComponent<PhotonView>();
            if (view)
            {
                // Sent for every battery that has a view, whatever its charge.
                view.RPC("BatteryFullPercentChangeRPC", player,
                    GameAccess.BatteryBars(battery), false, battery.batteryLife, false);
            }
        }
    }

    private static PlayerAvatar? OwnerAvatar(ItemEquippable item)
    {
        var view = PhotonView.Find(GameAccess.ItemOwner(item));
        // Yields null when the owner's view ID finds no view, or when that view has no
        // PlayerAvatar.
        return view ? view.GetComponent<PlayerAvatar>() : null;
    }

    private static bool TryInstanceHash(ItemEquippable item, out int hash)
    {
        var attributes = item.GetComponent<ItemAttributes>();
        var name = attributes ? GameAccess.InstanceName(attributes) : null;
        // No ItemAttributes, or an empty instance name, gives false with a hash of 0. Otherwise
        // the result is the hash of the name.
        hash = string.IsNullOrEmpty(name) ? 0 : name.GetHashCode();
        return !string.IsNullOrEmpty(name);
    }
}
