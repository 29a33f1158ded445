/*
 * The host's part for one level of the game: builds the run and the scene's objects the way the
 * game's scenes hold them (singletons, spawn points, an enemy, an extraction point, a valuable, a
 * battery, the death head and tumble prefabs) and the players' avatars. The example and the tests
 * play the game through it.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace MidGameJoin.Example;

public sealed class Scene
{
    readonly List<GameObject> objects = new();
    public readonly RunManager Run;
    public GameDirector Director = null!;
    public NetworkManager Network = null!;
    public NetworkConnect Connect = null!;
    public LevelGenerator Generator = null!;
    public StatsManager Stats = null!;
    public EnemyParent Enemy = null!;
    public ExtractionPoint Point = null!;
    public RoundDirector Round = null!;
    public ValuableObject Valuable = null!;

    /// <summary>A new run in the lobby, out of any room, with everything but the plug-in's runner gone.</summary>
    public Scene()
    {
        Engine.Reset();
        PhotonServer.Reset();
        Run = new GameObject("Run Manager").AddComponent<RunManager>();
        Run.levels = [new Level { name = "Level One" }, new Level { name = "Level Two" }];
        Run.levelShop = new Level { name = "Shop" };
        Run.levelCurrent = Run.levelLobby = new Level { name = "Lobby" };
        Load();
    }

    /// <summary>Loads the scene of the run's current level: the old scene's objects go, new ones come.</summary>
    public void Load()
    {
        foreach (var gameObject in objects) Object.Destroy(gameObject);
        objects.Clear();
        Director = Add<GameDirector>("Game Director");
        Network = Add<NetworkManager>("Network Manager");
        Connect = Add<NetworkConnect>("Network Connect");
        Stats = Add<StatsManager>("Stats Manager");
        Add<SteamLobbyManager>("Steam Lobby Manager");
        Add<GameManager>("Game Manager");
        Set(Add<AssetManager>("Asset Manager"), "physDisabledPosition", new Vector3(0, -500, 0));
        Add<PunManager>("Pun Manager", 1);
        Add<Map>("Map");
        Add<TruckSafetySpawnPoint>("Truck Safety Spawn Point").transform.position = new Vector3(0, 0, -20);
        Add<SpawnPoint>("Spawn Point").transform.position = new Vector3(5, 0, 5);
        Add<SpawnPoint>("Debug Spawn Point").debug = true;

        Generator = Add<LevelGenerator>("Level Generator");
        Generator.PlayerDeathHeadPrefab = Prefab<PlayerDeathHead>("PlayerDeathHead");
        Generator.PlayerTumblePrefab = Prefab<PlayerTumble>("PlayerTumble");

        Enemy = Add<EnemyParent>("Enemy", 2);
        Set(Enemy, "Spawned", true);
        Add<EnemyDirector>("Enemy Director").enemiesSpawned.Add(Enemy);

        Point = Add<ExtractionPoint>("Extraction Point", 3);
        Point.haulGoal = 5000;
        Set(Point, "currentState", ExtractionPoint.State.Active);
        Round = Add<RoundDirector>("Round Director", 4);
        Set(Round, "extractionPointActive", true);
        Set(Round, "extractionPointCurrent", Point);
        Set(Round, "totalHaul", 1200);

        Valuable = Add<ValuableObject>("Valuable", 5);
        Set(Valuable, "dollarValueOriginal", 1000f);
        Set(Valuable, "dollarValueCurrent", 900f);
        Set(Valuable, "discovered", true);
        Add<ValuableDirector>("Valuable Director").valuableList.Add(Valuable);

        var battery = Add<ItemBattery>("Battery", 6);
        battery.batteryLife = 80f;
        Set(battery, "batteryLifeInt", 4);
    }

    /// <summary>A player's avatar appears in the scene, owned by that player.</summary>
    public PlayerAvatar AddAvatar(Player owner, string steamId)
    {
        var avatar = Add<PlayerAvatar>("Avatar " + owner.NickName, owner.ActorNumber * 1000 + 1);
        avatar.photonView.OwnerActorNr = owner.ActorNumber;
        Set(avatar, "steamID", steamId);
        if (owner == PhotonNetwork.LocalPlayer)
        {
            Set(avatar, "isLocal", true);
            PlayerAvatar.instance = avatar;
        }
        Director.PlayerList.Add(avatar);
        return avatar;
    }

    /// <summary>Plays frames of the given length until the condition holds (at most the given count).</summary>
    public static void Play(float seconds, int frames, System.Func<bool>? until = null)
    {
        for (var frame = 0; frame < frames && until?.Invoke() != true; frame++) Engine.Frame(seconds);
    }

    /// <summary>Sets a private field of the game by name, as the mod reaches it.</summary>
    public static void Set<T, TField>(T instance, string field, TField value) where T : class =>
        AccessTools.FieldRefAccess<T, TField>(field)(instance) = value;

    /// <summary>A scene object with its component, and with a room network view when a view ID is given.</summary>
    public T Add<T>(string name, int viewId = 0) where T : Component
    {
        var gameObject = new GameObject(name);
        objects.Add(gameObject);
        if (viewId != 0) gameObject.AddComponent<PhotonView>().ViewID = viewId;
        return gameObject.AddComponent<T>();
    }

    GameObject Prefab<T>(string name) where T : Component
    {
        var prefab = Add<T>(name).gameObject;
        PhotonServer.RegisterPrefab(prefab);
        return prefab;
    }
}
