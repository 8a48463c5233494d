// Stand-in for the game's start-up and world (FejdStartup, Game, ObjectDB, ZoneSystem): the title screen
// holds the player prefab, the object database holds the item prefabs, the game spawns the local player.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_playerPrefab;

    public void Awake()
    {
        instance = this;
        if (m_playerPrefab == null) m_playerPrefab = BuildPlayerPrefab();
    }

    /// <summary>
    /// This is an empty body, unlike the game's, which sets up the title screen and its menus.
    /// </summary>
    private void Start() { }

    /// <summary>The player prefab that the game's scene holds.</summary>
    private static GameObject BuildPlayerPrefab()
    {
        GameObject prefab = new GameObject("Player");
        HostLoop.MakePrefab(prefab);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<Skills>();
        prefab.AddComponent<Player>();
        prefab.AddComponent<PlayerController>();
        AddPlayerRig(prefab);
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
        if (m_items.Count == 0) m_items.AddRange(GameItems());
        UpdateRegisters();
    }

    /// <summary>The game's own materials.</summary>
    private static IEnumerable<GameObject> GameItems()
    {
        foreach (string name in new[] { "Wood", "FineWood", "Stone", "Iron", "BlackMetal", "Silver", "Carapace", "Eitr", "FlametalNew", "SurtlingCore" })
        {
            GameObject item = HostLoop.MakePrefab(new GameObject(name));
            ItemDrop drop = item.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            drop.m_itemData.m_shared.m_maxStackSize = 50;
            yield return item;
        }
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
    public float m_waterLevel = 30f;
    /// <summary>The terrain's height, flat in this stand-in.</summary>
    public float m_groundHeight = 32f;

    private void Awake() => instance = this;
    private void Start() { }

    /// <summary>
    /// This stub always reports success with the same height. The game samples the terrain at that
    /// point and can fail where none is found.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = m_groundHeight;
        return true;
    }
}

/// <summary>The game's prefabs by name, with the game's own building pieces.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        GameObject workbench = HostLoop.MakePrefab(new GameObject("piece_workbench"));
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        workbench.AddComponent<Piece>().m_name = "$piece_workbench";
        m_prefabs.Add(workbench);
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
}

/// <summary>Reads the buttons of the local player each physics step and hands them to the player.</summary>
public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake() => m_character = GetComponent<Player>();

    private void FixedUpdate()
    {
        if (m_character != Player.m_localPlayer) return;
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        m_character.SetControls(move, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"), ZInput.GetButtonDown("Crouch"), ZInput.GetButton("Run"), false);
    }
}
