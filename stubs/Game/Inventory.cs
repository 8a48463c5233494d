// Stand-in for the game's inventory (Inventory, Humanoid.GetInventory): a list of item stacks, counted and
// removed by the items' shared names.
using System.Collections.Generic;
using System.Linq;

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        m_inventory.Add(item);
        return true;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name && i.m_stack > 0);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    /// <summary>Takes that many from the stacks of that name, emptied stacks leaving the inventory.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int taken = System.Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
    }
}

public partial class Humanoid
{
    protected readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}
