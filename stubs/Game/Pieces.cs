// Stand-in for the game's building pieces (Piece, PieceTable, WearNTear, CraftingStation): what a piece
// costs and where it is built, the tool's table of pieces, and whether a piece is supported.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public bool m_enabled = true;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();

    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost) { }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class WearNTear : MonoBehaviour
{
    public Piece m_piece;
    public float m_health = 100f;

    private void Awake() => m_piece = GetComponent<Piece>();

    public void ApplyDamage(float damage) => m_health -= damage;

    /// <summary>A piece is supported when it rests on the ground; one that floats above it is not.</summary>
    public bool HaveSupport()
    {
        float groundHeight = 0f;
        if (ZoneSystem.instance != null) ZoneSystem.instance.GetGroundHeight(transform.position, out groundHeight);
        return transform.position.y <= groundHeight + 0.5f;
    }
}
