// Stand-in for the game's own classes: plain fields, each static instance set when its object
// wakes, and the methods that the plug-in patches, doing only the game's plain part.
using System.Collections.Generic;
using UnityEngine;

public class Level : ScriptableObject
{
    public List<GameObject> StartRooms;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    public Level levelCurrent;
    Level previousRunLevel;
    public PrefabPool multiplayerPool = new PrefabPool();
    public Dictionary<string, Object> singleplayerPool = new Dictionary<string, Object>();

    void Awake() => instance = this;

    /// <summary>The current level becomes the previous one and a random level is picked.</summary>
    public void SetRunLevel()
    {
        previousRunLevel = levelCurrent;
        levelCurrent = levels[Random.Range(0, levels.Count)];
    }
}

public class PrefabPool
{
    public Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public Level Level;
    public string State;
    public bool Generated;
    public bool AllPlayersReady;
    public bool waitingForSubCoroutine;
    public int ModulesSpawned;
    public int ModuleAmount;
    public int ModulesReadyPlayers;
    public List<GameObject> LevelPathPoints = new List<GameObject>();
    public int playerSpawned;
    public int EnemiesSpawned;
    public int EnemiesSpawnTarget;
    public bool EnemyReady;

    void Awake() => Instance = this;

    void Start()
    {
    }

    public void PrefabsLoad()
    {
    }

    public void PrefabsLoadRemote()
    {
    }
}

public class GameDirector : MonoBehaviour
{
    public enum State
    {
        Load,
        Start,
        Main,
    }

    public static GameDirector instance;
    public State currentState;
    public List<GameObject> PlayerList = new List<GameObject>();

    void Awake() => instance = this;
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public bool setupComplete;

    void Awake() => instance = this;
}

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    public bool levelAnimationStarted;
    public bool levelAnimationCompleted;

    void Awake() => instance = this;
}

public class EnemyHealth : MonoBehaviour
{
    void Awake()
    {
    }
}
