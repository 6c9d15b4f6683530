namespace Renvevik.WorldApi;

using System.Globalization;
using Renvevik.Sim;

/// <summary>
/// The words a client draws around the inventory: coin spelled out, a failure
/// code said in full, a slot named the way its tooltip names it, and the lines
/// of that tooltip. English, and English only - the one language the server
/// speaks.
/// </summary>
public static class ItemText
{
    /// <summary>
    /// Index 0 is an empty placeholder so an EquipSlot value indexes the array directly, and
    /// SlotName guards the range 1 to 6.
    /// </summary>
    private static readonly string[] Slots = ["", "Weapon", "Off hand", "Head", "Chest", "Legs", "Feet"];

    /// <summary>
    /// Coin as the window prints it: the three denominations that are not zero,
    /// largest first, the way the tooltip shows a price - <c>1g 1s 50c</c> -
    /// with the gold printed with digit grouping. Zero is a plain <c>0c</c>;
    /// a negative amount is the positive one with a leading minus.
    /// </summary>
    public static string Money(long copper)
    {
        if (copper <= 0)
        {
            return copper == 0 ? "0c" : "-" + Money(-copper);
        }

        // For example, 11_050 copper splits into g = 1, s = 10 and c = 50, which prints "1g 10s
        // 50c", and 10_000 prints just "1g".
        long g = copper / 10_000;
        long s = (copper / 100) % 100;
        long c = copper % 100;
        var parts = new List<string>(3);
        if (g > 0)
        {
            // Invariant N0 groups with commas and no decimals, so 1_234_567 gold prints
            // "1,234,567g" whatever the user's culture.
            parts.Add(g.ToString("N0", CultureInfo.InvariantCulture) + "g");
        }

        if (s > 0)
        {
            parts.Add(s.ToString(CultureInfo.InvariantCulture) + "s");
        }

        if (c > 0)
        {
            parts.Add(c.ToString(CultureInfo.InvariantCulture) + "c");
        }

        return string.Join(' ', parts);
    }

    /// <summary>
    /// The words for a denied inventory action - the tooltip of a refused
    /// drop's cursor, and the line in chat when it was a remote move and there
    /// is nothing there to draw the tooltip on.
    /// </summary>
    public static string Refusal(InventoryFailure reason) => reason switch
    {
        InventoryFailure.InvalidSlot => "You can't put that there.",
        InventoryFailure.EmptySlot => "There is nothing there.",
        InventoryFailure.InvalidCount => "You don't have that many.",
        InventoryFailure.WrongSlot => "That doesn't go there.",
        InventoryFailure.LevelTooLow => "Your level is too low to use that.",
        InventoryFailure.WrongClass => "Your class can't use that.",
        InventoryFailure.BagNotEmpty => "Empty the bag first.",
        InventoryFailure.BagInsideItself => "A bag can't go inside itself.",
        InventoryFailure.StackFull => "That stack is full.",
        InventoryFailure.BagsFull => "Your bags are full.",
        _ => string.Empty,
    };

    /// The name of an equipment slot, the way its empty one is labelled: Head, Off hand.
    public static string SlotName(EquipSlot slot) =>
        (int)slot is >= 1 and <= 6 ? Slots[(int)slot] : string.Empty;

    /// <summary>
    /// Where a slot is, the way a client says it aloud: <c>Backpack 5</c>,
    /// <c>Bag 2 slot 3</c>, the bags' own place (<c>Bag slot 3</c>), or an
    /// equipment slot's name. Any other area has no name.
    /// </summary>
    public static string PlaceName(ItemSlot slot) => slot.Area switch
    {
        InventoryArea.Backpack => $"Backpack {slot.Index + 1}",
        InventoryArea.Bag1 or InventoryArea.Bag2 or InventoryArea.Bag3 or InventoryArea.Bag4
            => $"Bag {slot.BagIndex + 1} slot {slot.Index + 1}",
        InventoryArea.BagSlots => $"Bag slot {slot.Index + 1}",
        InventoryArea.Equipment => SlotName((EquipSlot)(byte)(slot.Index + 1)),
        _ => string.Empty,
    };

    /// <summary>
    /// One item's name with its stack beside it - <c>Gnoll Fang Shiv x5</c>
    /// for a stack, the bare name for one, and a fallback name for an item
    /// the content does not know.
    /// </summary>
    public static string StackName(SimContent content, ItemStack stack)
    {
        ArgumentNullException.ThrowIfNull(content);
        // An item number the content does not know still gets a readable name rather than
        // throwing.
        string name = content.ItemByNumber(stack.Item)?.Name ?? "Unknown item";
        // A count of 1 or less shows the bare name, with no "x1".
        return stack.Count > 1 ? $"{name} x{stack.Count}" : name;
    }

    /// <summary>
    /// The tooltip's lines, built from a definition alone: the name, the kind
    /// with its slot, the weapon's damage, the guard, the non-zero bonuses,
    /// the bag size, the required level, the required classes, the stack size,
    /// the vendor price. A line a given item has nothing for is not a line.
    /// </summary>
    public static IReadOnlyList<string> Tooltip(ItemDef item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var lines = new List<string> { item.Name };
        string kind = item.Kind switch
        {
            ItemKind.Weapon => "weapon",
            ItemKind.Armor => "armor",
            ItemKind.Bag => "bag",
            ItemKind.Consumable => "consumable",
            ItemKind.Quest => "quest item",
            _ => "junk",
        };
        string slot = item.Slot != EquipSlot.None ? " (" + SlotName(item.Slot) + ")" : string.Empty;
        lines.Add($"{item.Quality} {kind}{slot}");
        if (item.Weapon is { } w)
        {
            // Swing time is converted at 20 ticks a second, so 30 ticks prints "1.5 s" and 40
            // ticks prints "2.0 s".
            lines.Add(
                $"{w.DamageMin}-{w.DamageMax} damage every "
                + $"{(w.SwingTicks / 20f).ToString("0.0#", CultureInfo.InvariantCulture)} s (+ Brawn)");
        }

        if (item.Guard > 0)
        {
            lines.Add($"Guard {item.Guard}");
        }

        var stats = item.Stats;
        var bonuses = new List<string>(4);
        AddStat(bonuses, "Brawn", stats.Brawn);
        AddStat(bonuses, "Grace", stats.Grace);
        AddStat(bonuses, "Heart", stats.Heart);
        AddStat(bonuses, "Wits", stats.Wits);
        if (bonuses.Count > 0)
        {
            lines.Add(string.Join("  ", bonuses));
        }

        if (item.BagSize > 0)
        {
            lines.Add($"{item.BagSize} slot bag");
        }

        // Level and class requirements are shown only for things that can be worn or equipped as a
        // bag, and a level requirement of 1 is left out.
        if (item.Slot != EquipSlot.None || item.Kind == ItemKind.Bag)
        {
            if (item.RequiredLevel > 1)
            {
                lines.Add($"Requires level {item.RequiredLevel}");
            }

            if (item.Classes.Count > 0)
            {
                lines.Add("Classes: " + string.Join(", ", item.Classes));
            }
        }

        if (item.StackSize > 1)
        {
            lines.Add($"Stacks to {item.StackSize}");
        }

        // The price line is always the last line, and an item with no price still says so.
        lines.Add(item.SellPrice > 0 ? "Sells for " + Money(item.SellPrice) : "Can't be sold");
        return lines;
    }

    /// <summary>
    /// Where a quick move sends the stack at <paramref name="from"/>, or
    /// <c>null</c> when there is nowhere to put it: a stack out of a worn
    /// slot or the bags' own place goes to the first empty place in the
    /// backpack or the bags - never into the bag being moved - and a stack
    /// out of the backpack or a bag goes into an empty slot of its own kind:
    /// a wearable piece to its slot, a bag to the next empty bag slot.
    /// </summary>
    public static ItemSlot? QuickMoveTarget(InventoryView inventory, SimContent content, ItemSlot from)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(content);
        ItemStack stack = inventory.At(from);
        if (stack.IsEmpty || content.ItemByNumber(stack.Item) is not { } def)
        {
            return null;
        }

        // A stack from a worn slot or the bag row leaves for storage, and a bag leaving the bag
        // row passes its own index so it is never chosen as its own destination.
        if (!from.IsContainer)
        {
            return FirstEmptyPlace(
                inventory,
                except: from.Area == InventoryArea.BagSlots ? from.Index : -1);
        }

        // A wearable goes to its definition's slot; this does not check whether that slot is
        // occupied.
        if (def.Slot != EquipSlot.None)
        {
            return ItemSlot.Equipped(def.Slot);
        }

        if (def.Kind == ItemKind.Bag)
        {
            // A bag takes the lowest-numbered empty bag slot.
            for (int i = 0; i < inventory.BagSlots.Count; i++)
            {
                if (inventory.BagSlots[i].IsEmpty)
                {
                    return ItemSlot.BagSlot(i);
                }
            }
        }

        // Other items in storage, such as consumables, have no quick-move destination.
        return null;
    }

    /// <summary>
    /// The first empty place the inventory has, searching the backpack and
    /// then its bags in index order, skipping the bag numbered
    /// <paramref name="except"/>, or <c>null</c> when there is none - the
    /// rule a quick move leaves by.
    /// </summary>
    public static ItemSlot? FirstEmptyPlace(InventoryView inventory, int except = -1)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        // This walks the area values from Backpack to Bag4 numerically, so it relies on those enum
        // values being contiguous and in that order.
        for (int a = (byte)InventoryArea.Backpack; a <= (byte)InventoryArea.Bag4; a++)
        {
            var area = (InventoryArea)a;
            // The except value is the 0-based bag number counted from Bag1, and the default of -1
            // matches no bag.
            if (area != InventoryArea.Backpack && a - (byte)InventoryArea.Bag1 == except)
            {
                continue;
            }

            int n = inventory.SlotCount(area);
            for (int i = 0; i < n; i++)
            {
                // The first empty slot in backpack-then-bag order is the one returned, which keeps
                // quick moves predictable.
                if (inventory.At(new ItemSlot(area, i)).IsEmpty)
                {
                    return new ItemSlot(area, i);
                }
            }
        }

        return null;
    }

    private static void AddStat(List<string> into, string name, int value)
    {
        // Zero bonuses are dropped, so an item with no stats gets no bonus line at all.
        if (value != 0)
        {
            into.Add($"+{value} {name}");
        }
    }
}
