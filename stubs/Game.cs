/*
 * Stand-in for the game's own classes, in the global namespace as in the game's assembly: only
 * the members the mod uses, singletons set in Awake, and bodies only where the mod's jobs show
 * through them (level generation and change, the room's players, avatars, the lobby lock).
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class Level : ScriptableObject;

public class RunManager : MonoBehaviour
{
    public static RunManager instance = null!;
    public Level levelCurrent = null!;
    public int levelsCompleted;
    public List<Level> levels = new();
    public Level levelShop = null!;
    public Level levelLobby = null!;
    bool restarting;
    bool levelIsShop;

    void Awake() => instance = this;

    public void UpdateLevel(string _levelName, int _levelsCompleted, bool _gameOver)
    {
        levelCurrent = levels.Append(levelShop).Append(levelLobby).First(level => level.name == _levelName);
        levelsCompleted = _levelsCompleted;
    }

    // The next level (the same one while restarting), the run's objects cleared, then the Reload scene.
    public void ChangeLevel(bool _completedLevel)
    {
        if (!restarting)
        {
            if (_completedLevel) levelsCompleted++;
            levelCurrent = levels[(levels.IndexOf(levelCurrent) + 1) % levels.Count];
        }
        NetworkManager.instance.DestroyRunObjects();
        PhotonNetwork.LoadLevel("Reload");
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main }

    public static GameDirector instance = null!;
    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new();

    void Awake() => instance = this;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance = null!;
    public bool Generated;
    public GameObject PlayerDeathHeadPrefab = null!;
    public GameObject PlayerTumblePrefab = null!;

    void Awake() => Instance = this;

    void Start() => StartCoroutine(Generate());

    IEnumerator Generate()
    {
        PlayerSpawn();
        while (!Generated)
        {
            yield return null;
            GenerateDoneApply();
        }
    }

    void GenerateDoneApply() => Generated = true;

    void PlayerSpawn()
    {
        var points = Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None);
        var list = GameDirector.instance.PlayerList;
        for (var index = 0; index < list.Count && points.Length > 0; index++)
        {
            var point = points[index % points.Length].transform;
            list[index].Spawn(point.position, point.rotation, false);
        }
    }
}

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance = null!;

    void Awake() => instance = this;

    public void OnPlayerEnteredRoom(Player newPlayer) { }

    public void OnPlayerLeftRoom(Player otherPlayer)
    {
        var avatar = GameDirector.instance.PlayerList.FirstOrDefault(a => a.photonView.OwnerActorNr == otherPlayer.ActorNumber);
        if (avatar == null) return;
        GameDirector.instance.PlayerList.Remove(avatar);
        Destroy(avatar.gameObject);
    }

    // Every room network object, persistent or not.
    public void DestroyRunObjects()
    {
        foreach (var view in FindObjectsByType<PhotonView>(FindObjectsSortMode.None))
            if (view.IsRoomView) Destroy(view.gameObject);
    }

    public void KickPlayer(Player _player) => PhotonNetwork.CurrentRoom.Players.Remove(_player.ActorNumber);
}

public class NetworkConnect : MonoBehaviour
{
    public void OnConnectedToMaster() { }
    public void OnJoinedRoom() { }
}

public class ReloadScene : MonoBehaviour
{
    void Start() { }
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool RunIsLevel() => RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);
    public static bool RunIsShop() => IsLevelShop(RunManager.instance.levelCurrent);
    public static bool RunIsLobby() => RunManager.instance.levelCurrent == RunManager.instance.levelLobby;
    public static bool IsLevelShop(Level _level) => _level == RunManager.instance.levelShop;
    public static void ShopUpdateCost() { }
}

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance = null!;
    public bool lobbyLocked = true;

    void Awake() => instance = this;

    public void UnlockLobby(bool _open) => lobbyLocked = false;
    public void LockLobby() => lobbyLocked = true;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance = null!;
    bool connectRandom;

    void Awake() => instance = this;
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance = null!;
    Vector3 physDisabledPosition;

    void Awake() => instance = this;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance = null!;
    public Dictionary<string, int> playerInventorySpot1 = new();
    public Dictionary<string, int> playerInventorySpot2 = new();
    public Dictionary<string, int> playerInventorySpot3 = new();
    public bool statsSynced;

    void Awake() => instance = this;
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance = null!;

    void Awake() => instance = this;

    public void SyncAllDictionaries() { }
}

public class PlayerAvatar : MonoBehaviourPun
{
    /// <summary>The local player's avatar.</summary>
    public static PlayerAvatar instance = null!;
    string steamID = "";
    bool isDisabled;
    bool deadSet;
    bool isLocal;
    bool levelAnimationCompleted;
    PlayerDeathHead? playerDeathHead;
    PlayerTumble? tumble;

    public void Spawn(Vector3 position, Quaternion rotation, bool _)
    {
        transform.position = position;
        transform.rotation = rotation;
    }

    public void PlayerDeath(int enemyIndex) => deadSet = true;
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar = null!;
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar = null!;
}

public class SpawnPoint : MonoBehaviour
{
    public bool debug;
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance = null!;

    void Awake() => instance = this;
}

public class ItemEquippable : MonoBehaviourPun
{
    public enum ItemState { Idle, Held }

    ItemState currentState;
    int ownerPlayerId;
    int inventorySpotIndex;
}

public class ItemAttributes : MonoBehaviour
{
    string instanceName = "";
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife;
    int batteryLifeInt;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance = null!;
    public List<EnemyParent> enemiesSpawned = new();

    void Awake() => instance = this;
}

public class EnemyParent : MonoBehaviourPun
{
    bool Spawned;
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Overcharge, Complete, Shopping, Capitalism, Credits, Success, CreditsSuccess }

    State currentState;
    public int haulGoal;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance = null!;
    bool extractionPointActive;
    ExtractionPoint? extractionPointCurrent;
    bool allExtractionPointsCompleted;
    int extractionPointSurplus;
    int totalHaul;

    void Awake() => instance = this;
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance = null!;
    public List<ValuableObject> valuableList = new();

    void Awake() => instance = this;
}

public class ValuableObject : MonoBehaviour
{
    float dollarValueOriginal;
    float dollarValueCurrent;
    bool dollarValueSet;
    bool discovered;
}

public class Map : MonoBehaviour
{
    public static Map Instance = null!;
    public List<ValuableObject> valuables = new();

    void Awake() => Instance = this;

    public void AddValuable(ValuableObject _valuable) => valuables.Add(_valuable);
}
