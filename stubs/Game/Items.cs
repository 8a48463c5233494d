// Stand-in for the game's items and combat data (ItemDrop, HitData, Attack): data holders and the
// methods whose patches the add-on reports.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24 }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_movementModifier;
            public int m_maxQuality = 1;
            public int m_maxStackSize = 1;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public GameObject m_dropPrefab;
        public bool m_equipped;
    }

    public ItemData m_itemData = new ItemData();
}

public class HitData
{
    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }
}

public class Attack
{
    /// <summary>
    /// This stub always returns null. The game looks through the character's inventory for
    /// ammunition that fits the weapon.
    /// </summary>
    public static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon) => null;
}
