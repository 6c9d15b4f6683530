namespace Renvevik.Sim;

/// <summary>
/// Where one item sits: an area and an index within it.
/// </summary>
public readonly record struct ItemSlot(InventoryArea Area, int Index)
{
    public static ItemSlot Backpack(int index) => new(InventoryArea.Backpack, index);

    /// <summary>
    /// Bag n is the area n past BagFirst; n is not checked against BagLast.
    /// </summary>
    public static ItemSlot InBag(int bag, int index) => new((InventoryArea)((int)InventoryArea.BagFirst + bag), index);

    public static ItemSlot BagSlot(int bag) => new(InventoryArea.BagSlots, bag);

    /// <summary>
    /// EquipSlot values start at 1, so the first equipped index is 0.
    /// </summary>
    public static ItemSlot Equipped(EquipSlot slot) => new(InventoryArea.Equipment, (int)slot - 1);

    /// <summary>True for the bag slots and the bags themselves.</summary>
    public bool IsContainer => Area is >= InventoryArea.Backpack and <= InventoryArea.BagSlots;

    /// <summary>Which bag this is, or -1 when it is not one.</summary>
    public int BagIndex => Area is >= InventoryArea.BagFirst and <= InventoryArea.BagLast ? (int)Area - (int)InventoryArea.BagFirst : -1;
}

/// <summary>One item and how many of it.</summary>
public readonly record struct ItemStack(int Item, int Count)
{
    /// <summary>
    /// Zero or negative counts both read as empty.
    /// </summary>
    public bool IsEmpty => Count <= 0;
}
