// Stand-in for the game's equipment, attacks and death (Humanoid's hands and worn items, VisEquipment,
// Player.Dodge, Player.OnDeath): an item equipped in a hand (or stored on the back) shows its visual
// (the item prefab's "attach" child) on that hand's bone (or the character); a worn item is shown by
// its prefab hash; the body renderer shows the current body model; only the rules whose results the
// add-on reads.
using UnityEngine;

public partial class Character
{
    public bool m_dead;
    /// <summary>The character's visual: the rig under its Animator.</summary>
    public GameObject m_visual;

    public virtual bool IsDead() => m_dead;
}

public partial class Humanoid
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem;
    public VisEquipment m_visEquipment;
    /// <summary>The hits the attacks dealt.</summary>
    public int m_attackHits;

    /// <summary>A weapon, tool or shield goes into its hand (bows, shields and left-handed weapons the left);
    /// chest, legs, helmet, shoulder and utility items are worn in their slot, replacing the one there;
    /// any other item is not equipped. An equipped item is marked equipped.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                if (m_leftItem != null) UnequipItem(m_leftItem, false);
                m_leftItem = item;
                item.m_equipped = true;
                m_visEquipment?.SetLeftHandEquipped(VisualHash(item));
                return true;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                if (m_rightItem != null) UnequipItem(m_rightItem, false);
                m_rightItem = item;
                item.m_equipped = true;
                m_visEquipment?.SetRightHandEquipped(VisualHash(item));
                return true;
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
                ref ItemDrop.ItemData slot = ref WornSlot(item.m_shared.m_itemType);
                if (slot != null) slot.m_equipped = false;
                slot = item;
                item.m_equipped = true;
                UpdateWornVisuals();
                return true;
            default:
                return false;
        }
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        item.m_equipped = false;
        if (item == m_rightItem)
        {
            m_rightItem = null;
            m_visEquipment?.SetRightHandEquipped(0);
        }
        if (item == m_leftItem)
        {
            m_leftItem = null;
            m_visEquipment?.SetLeftHandEquipped(0);
        }
        ref ItemDrop.ItemData worn = ref WornSlot(item.m_shared.m_itemType);
        if (worn == item)
        {
            worn = null;
            UpdateWornVisuals();
        }
    }

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;

    /// <summary>The worn slot of that item type (utility for any type that is not worn elsewhere).</summary>
    private ref ItemDrop.ItemData WornSlot(ItemDrop.ItemData.ItemType type)
    {
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Chest: return ref m_chestItem;
            case ItemDrop.ItemData.ItemType.Legs: return ref m_legItem;
            case ItemDrop.ItemData.ItemType.Helmet: return ref m_helmetItem;
            case ItemDrop.ItemData.ItemType.Shoulder: return ref m_shoulderItem;
            default: return ref m_utilityItem;
        }
    }

    private void UpdateWornVisuals()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.SetChestEquipped(VisualHash(m_chestItem));
        m_visEquipment.SetLegEquipped(VisualHash(m_legItem));
        m_visEquipment.SetHelmetEquipped(VisualHash(m_helmetItem));
        m_visEquipment.SetShoulderEquipped(VisualHash(m_shoulderItem));
        m_visEquipment.SetUtilityEquipped(VisualHash(m_utilityItem));
    }

    private static int VisualHash(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    /// <summary>Starts an attack with the weapon in hand; a dead or unarmed character does not attack.</summary>
    public bool StartAttack(Character target, bool secondaryAttack) => !IsDead() && (m_rightItem != null || m_leftItem != null);

    /// <summary>The attack animation's hit moment.</summary>
    public void OnAttackTrigger() => m_attackHits++;
}

public partial class Player
{
    /// <summary>Starts a dodge roll: the animator is told to dodge.</summary>
    public void Dodge(Vector3 dodgeDir) => m_zanim?.SetTrigger("dodge");

    public void OnDeath() => m_dead = true;
}

/// <summary>Shows what a character holds, stores on its back and wears (each by the item's prefab hash), and
/// its body: the current body model's mesh on the body renderer.</summary>
public class VisEquipment : MonoBehaviour
{
    /// <summary>A body model of the character (the player has two); its mesh is what the body renderer shows.</summary>
    [System.Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
    }

    public bool m_isPlayer;
    public ZNetView m_nview;
    public ZNetView m_nViewOverride;
    public PlayerModel[] m_models;
    public SkinnedMeshRenderer m_bodyModel;
    /// <summary>Which body model the character uses.</summary>
    public int m_modelIndex;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public GameObject m_leftItemInstance;
    public GameObject m_rightItemInstance;
    public GameObject m_leftBackItemInstance;
    public GameObject m_rightBackItemInstance;
    public int m_currentLeftItemHash;
    public int m_currentRightItemHash;
    public int m_currentLeftBackItemHash;
    public int m_currentRightBackItemHash;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public int m_currentHelmetItemHash;
    public int m_currentShoulderItemHash;
    public int m_currentUtilityItemHash;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    private void LateUpdate() => UpdateEquipmentVisuals();

    public int GetModelIndex() => m_modelIndex;

    /// <summary>Shows the current body model's mesh on the body renderer (each frame).</summary>
    public void UpdateEquipmentVisuals()
    {
        int index = GetModelIndex();
        if (m_bodyModel != null && m_models != null && index >= 0 && index < m_models.Length)
            m_bodyModel.sharedMesh = m_models[index].m_mesh;
    }

    /// <summary>True when the hand's item changed.</summary>
    public bool SetRightHandEquipped(int hash) => SetHand(hash, ref m_currentRightItemHash, ref m_rightItemInstance, m_rightHand);
    public bool SetLeftHandEquipped(int hash) => SetHand(hash, ref m_currentLeftItemHash, ref m_leftItemInstance, m_leftHand);

    /// <summary>The items stored on the back, their visuals on the character; true when either changed.</summary>
    public bool SetBackEquipped(int leftItem, int rightItem)
        => SetHand(leftItem, ref m_currentLeftBackItemHash, ref m_leftBackItemInstance, transform)
            | SetHand(rightItem, ref m_currentRightBackItemHash, ref m_rightBackItemInstance, transform);

    /// <summary>True when the worn item changed.</summary>
    public bool SetChestEquipped(int hash) => SetWorn(hash, ref m_currentChestItemHash);
    public bool SetLegEquipped(int hash) => SetWorn(hash, ref m_currentLegItemHash);
    public bool SetHelmetEquipped(int hash) => SetWorn(hash, ref m_currentHelmetItemHash);
    public bool SetShoulderEquipped(int hash) => SetWorn(hash, ref m_currentShoulderItemHash);
    public bool SetUtilityEquipped(int hash) => SetWorn(hash, ref m_currentUtilityItemHash);

    private static bool SetWorn(int hash, ref int current)
    {
        if (current == hash) return false;
        current = hash;
        return true;
    }

    private static bool SetHand(int hash, ref int current, ref GameObject instance, Transform hand)
    {
        if (current == hash) return false;
        current = hash;
        if (instance != null) Destroy(instance);
        instance = null;
        GameObject prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (attach != null) instance = Instantiate(attach.gameObject, hand, false);
        return true;
    }
}

public partial class FejdStartup
{
    /// <summary>The player's body: a skinned renderer under the visual and the two body models (placeholder meshes).</summary>
    private static void AddPlayerBody(Player player, GameObject visual, VisEquipment vis)
    {
        player.m_visual = visual;
        GameObject body = new GameObject("body");
        body.transform.SetParent(visual.transform, false);
        vis.m_bodyModel = body.AddComponent<SkinnedMeshRenderer>();
        vis.m_models = new[] { new VisEquipment.PlayerModel { m_mesh = new Mesh { name = "body_male" } }, new VisEquipment.PlayerModel { m_mesh = new Mesh { name = "body_female" } } };
        vis.m_isPlayer = true;
    }
}
