// Stand-in for the game's equipment, attacks and death (Humanoid's hands, VisEquipment, Player.Dodge,
// Player.OnDeath): an item equipped in a hand shows its visual (the item prefab's "attach" child) on
// that hand's bone; only the rules whose results the add-on reads.
using UnityEngine;

public partial class Character
{
    public bool m_dead;

    public virtual bool IsDead() => m_dead;
}

public partial class Humanoid
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public VisEquipment m_visEquipment;
    /// <summary>The hits the attacks dealt.</summary>
    public int m_attackHits;

    /// <summary>A weapon, tool or shield goes into its hand (bows, shields and left-handed weapons the left);
    /// any other item is not equipped.</summary>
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
                m_visEquipment?.SetLeftHandEquipped(VisualHash(item));
                return true;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                if (m_rightItem != null) UnequipItem(m_rightItem, false);
                m_rightItem = item;
                m_visEquipment?.SetRightHandEquipped(VisualHash(item));
                return true;
            default:
                return false;
        }
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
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
    }

    private static int VisualHash(ItemDrop.ItemData item) => item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;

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

/// <summary>Shows what a character holds: each hand's item visual, by the item's prefab hash.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    public GameObject m_leftItemInstance;
    public GameObject m_rightItemInstance;
    public int m_currentLeftItemHash;
    public int m_currentRightItemHash;

    /// <summary>True when the hand's item changed.</summary>
    public bool SetRightHandEquipped(int hash) => SetHand(hash, ref m_currentRightItemHash, ref m_rightItemInstance, m_rightHand);
    public bool SetLeftHandEquipped(int hash) => SetHand(hash, ref m_currentLeftItemHash, ref m_leftItemInstance, m_leftHand);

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
