// Stand-in for the game's start-up and world (FejdStartup, Game, ObjectDB, ZoneSystem): the title screen
// holds the player prefab, the object database holds the item prefabs, the game spawns the local player.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_playerPrefab;

    private void Awake()
    {
        instance = this;
        if (m_playerPrefab == null) m_playerPrefab = BuildPlayerPrefab();
    }

    private void Start() { }

    /// <summary>The player prefab that the game's scene holds.</summary>
    private static GameObject BuildPlayerPrefab()
    {
        GameObject prefab = new GameObject("Player");
        HostLoop.MakePrefab(prefab);
        prefab.AddComponent<Skills>();
        prefab.AddComponent<Player>();
        return prefab;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public GameObject m_playerPrefab;

    private void Awake() => instance = this;

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        return player;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items.Where(i => i != null))
            m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private void Awake() => instance = this;
    private void Start() { }
}
