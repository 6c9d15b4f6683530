using System;
using System.Collections.Generic;

namespace Renvevik.Sim;

/// <summary>
/// A character's possessions: backpack, four bags and the slots that hold them, equipment and
/// money. Every change that succeeds bumps <see cref="Version"/>; <see cref="Copy"/> and
/// <see cref="RestoreFrom"/> save and take back the whole of it.
/// </summary>
internal sealed class Inventory
{
    public const int BackpackSlots = 16;
    public const int BagSlotCount = 4;
    public const int EquipmentSlots = 6;
    public const int RareBagSize = 25;
    public const long MaxMoney = 999_999_999_999L;

    private readonly SimContent _content;
    private readonly ItemStack[] _backpack;
    private readonly ItemStack[] _bagSlots;
    private readonly ItemStack[][] _bags;
    private readonly ItemStack[] _equipment;

    public long Money;
    public bool StarterKitGiven;
    public int Version;

    public Inventory(SimContent content)
    {
        _content = content;
        _backpack = new ItemStack[BackpackSlots];
        _bagSlots = new ItemStack[BagSlotCount];
        _bags = new[] { Array.Empty<ItemStack>(), Array.Empty<ItemStack>(), Array.Empty<ItemStack>(), Array.Empty<ItemStack>() };
        _equipment = new ItemStack[EquipmentSlots];
    }

    // -- Reading ------------------------------------------------------------------

    public static IReadOnlyList<int> BagSizes { get; } = [8, 10, 12, 16, 18, 20];

    /// <summary>Every place an item can be, in a fixed order.</summary>
    public static IReadOnlyList<InventoryArea> AllAreas { get; } =
    [
        InventoryArea.Backpack, InventoryArea.Bag1, InventoryArea.Bag2, InventoryArea.Bag3, InventoryArea.Bag4,
        InventoryArea.BagSlots, InventoryArea.Equipment,
    ];

    /// <summary>
    /// This is the most any area can ever hold. SizeOf gives what a bag holds right now, which
    /// depends on the bag worn.
    /// </summary>
    public static int MaxSlots(InventoryArea area) => area switch
    {
        InventoryArea.Backpack => BackpackSlots,
        InventoryArea.BagSlots => BagSlotCount,
        InventoryArea.Equipment => EquipmentSlots,
        >= InventoryArea.Bag1 and <= InventoryArea.Bag4 => RareBagSize,
        _ => 0,
    };

    /// <summary>The number of slots in <paramref name="area"/> right now.</summary>
    public int SizeOf(InventoryArea area) => AreaArray(area)?.Length ?? 0;

    /// <summary>Whether a slot names a place that exists right now.</summary>
    public bool IsValid(ItemSlot slot)
    {
        var place = AreaArray(slot.Area);
        return place is not null && slot.Index >= 0 && slot.Index < place.Length;
    }

    /// <summary>The contents of a slot; an empty stack when there is nothing in it.</summary>
    public ItemStack At(ItemSlot slot) => IsValid(slot) ? AreaArray(slot.Area)![slot.Index] : default;

    /// <summary>How many of <paramref name="item"/> the character has. An equipped item counts.</summary>
    public long CountOf(int item)
    {
        long count = 0;
        foreach (var area in AllAreas)
        foreach (var place in AreaArray(area)!)
            count += place.Item == item ? place.Count : 0;
        return count;
    }

    /// <summary>What the character is carrying, as of the last change this ledger knows about.</summary>
    public InventoryView ToView() => new(_backpack, _bagSlots, _bags, _equipment, Money);

    /// <summary>Moves <paramref name="count"/> of a stack to another slot: into an empty one, onto a
    /// stack of the same item, or by swapping a whole stack with what is there.</summary>
    public InventoryFailure? Move(int level, ClassDef cls, ItemSlot from, ItemSlot to, int count)
    {
        // Moving a slot onto itself is refused, so the merge and swap paths never see from == to.
        if (!IsValid(from) || !IsValid(to) || from == to) return InventoryFailure.InvalidSlot;

        var src = At(from);
        if (src.IsEmpty) return InventoryFailure.EmptySlot;
        if (count < 1 || count > src.Count) return InventoryFailure.InvalidCount;

        var def = _content.ItemByNumber(src.Item);
        var dst = At(to);
        // When the whole stack moves, the source slot ends up empty.
        var whole = count == src.Count;

        if (dst.IsEmpty)
        {
            var failure = Accepts(def, to, level, cls);
            // Only a backpack or bag place may take part of a stack. A bag slot or equipment slot
            // takes a whole stack or nothing.
            if (failure is null && !whole && !to.IsContainer) failure = InventoryFailure.InvalidCount;
            failure ??= Leaves(from, to);
            if (failure is not null) return failure;

            PutInto(from, to, src, count);
        }
        else if (dst.Item == src.Item && to.IsContainer && from.IsContainer)
        {
            // Summed as long so two large counts cannot wrap past StackSize. For example, 15 on a
            // stack of 10 with a StackSize of 20 fails.
            if ((long)dst.Count + count > def.StackSize) return InventoryFailure.StackFull;

            var merged = dst with { Count = dst.Count + count };
            Set(to, merged);
            Set(from, new ItemStack(src.Item, src.Count - count));
        }
        else
        {
            if (!whole) return InventoryFailure.InvalidCount;

            var other = _content.ItemByNumber(dst.Item);
            // Checks run in this order and the first failure is the one reported. Both items must
            // suit their new places, and any bag leaving the bag slots must be empty.
            var failure = Accepts(def, to, level, cls)
                ?? Accepts(other, from, level, cls)
                ?? Leaves(from, to)
                ?? Leaves(to, from);
            if (failure is not null) return failure;

            Swap(from, to);
        }

        Version++;
        return null;
    }

    /// <summary>Destroys <paramref name="count"/> of the stack in a slot. A bag must be empty first.</summary>
    public InventoryFailure? Destroy(ItemSlot slot, int count, out ItemStack destroyed)
    {
        destroyed = default;
        if (!IsValid(slot)) return InventoryFailure.InvalidSlot;

        var stack = At(slot);
        if (stack.IsEmpty) return InventoryFailure.EmptySlot;
        if (count < 1 || count > stack.Count) return InventoryFailure.InvalidCount;
        // A bag in a bag slot can be destroyed only once it holds nothing.
        if (slot.Area == InventoryArea.BagSlots && !BagEmpty(slot.Index)) return InventoryFailure.BagNotEmpty;

        destroyed = new ItemStack(stack.Item, count);
        Set(slot, new ItemStack(stack.Item, stack.Count - count));
        // The bag's contents are dropped only when the whole bag is destroyed. BagEmpty above
        // ensures nothing inside is lost.
        if (slot.Area == InventoryArea.BagSlots && stack.Count == count)
            _bags[slot.Index] = Array.Empty<ItemStack>();

        Version++;
        return null;
    }

    /// <summary>Adds <paramref name="count"/> of an item to the backpack and bags, topping up
    /// stacks already there before opening empty places. Nothing is added unless all of it fits.</summary>
    public InventoryFailure? Add(int item, int count)
    {
        var def = _content.ItemByNumber(item);
        if (count < 1) return InventoryFailure.InvalidCount;
        // Room is checked before anything changes, so a failed Add leaves every place untouched.
        // With StackSize 20, a stack of 15 and two empty places, the room is 5 + 20 + 20 = 45.
        if (Room(item, def.StackSize) < count) return InventoryFailure.BagsFull;

        var left = count;
        // The first pass only tops up existing stacks and the second only fills empty places. For
        // example, adding 30 with StackSize 20 onto a stack of 15 gives 20, then a new stack of 25
        // is not possible, so 5 tops up and 20 of the remaining 25 fill one empty place and 5 the
        // next.
        for (var pass = 0; pass < 2 && left > 0; pass++)
        {
            var topUp = pass == 0;
            foreach (var area in ContainerAreas)
            {
                var places = AreaArray(area)!;
                for (var i = 0; i < places.Length && left > 0; i++)
                {
                    var place = places[i];
                    var fits = topUp
                        ? place.Item == item && !place.IsEmpty && place.Count < def.StackSize
                        : place.IsEmpty;
                    if (!fits) continue;

                    // On the second pass the place is empty, so the new stack starts from zero.
                    var already = topUp ? place.Count : 0;
                    var added = Math.Min(left, def.StackSize - already);
                    places[i] = new ItemStack(item, already + added);
                    left -= added;
                }
            }
        }

        Version++;
        return null;
    }

    /// <summary>Puts one of an item on where it is worn: its equipment slot, or the first free
    /// bag slot for a bag. False when there is no such place or the character may not wear it.</summary>
    public bool TryWear(int item, int level, ClassDef cls)
    {
        var def = _content.ItemByNumber(item);

        ItemSlot? target = null;
        if (def.Slot != EquipSlot.None)
        {
            target = ItemSlot.Equipped(def.Slot);
        }
        else if (def.Kind == ItemKind.Bag)
        {
            for (var bag = 0; bag < BagSlotCount && target is null; bag++)
                target = _bagSlots[bag].IsEmpty ? ItemSlot.BagSlot(bag) : null;
        }

        // Fails when the item has no place to be worn, that place is taken, or level and class
        // forbid it. Nothing changes in that case.
        if (target is not { } slot || !At(slot).IsEmpty || Accepts(def, slot, level, cls) is not null)
            return false;

        Set(slot, new ItemStack(item, 1));
        if (slot.Area == InventoryArea.BagSlots)
            _bags[slot.Index] = new ItemStack[def.BagSize];

        Version++;
        return true;
    }

    /// <summary>Puts a stack back into an empty slot that may hold it, without level or class checks.</summary>
    public bool TryRestore(ItemSlot slot, int item, int count)
    {
        var def = _content.ItemByNumber(item);
        if (def is null || count < 1 || count > def.StackSize || !IsValid(slot) || !At(slot).IsEmpty)
            return false;

        // && binds tighter than ||, so each area is tested with its own rule. Level and class are
        // not checked here.
        if (slot.Area == InventoryArea.Equipment && def.Slot != (EquipSlot)(slot.Index + 1)
            || slot.Area == InventoryArea.BagSlots && def.Kind != ItemKind.Bag)
            return false;

        Set(slot, new ItemStack(item, count));
        if (slot.Area == InventoryArea.BagSlots)
            _bags[slot.Index] = new ItemStack[def.BagSize];

        Version++;
        return true;
    }

    /// <summary>Changes the money by <paramref name="delta"/>, unless that takes it below zero or
    /// above <see cref="MaxMoney"/>.</summary>
    public bool TryChangeMoney(long delta)
    {
        var money = Money + delta;
        if (money < 0 || money > MaxMoney) return false;

        Money = money;
        Version++;
        return true;
    }

    /// <summary>Takes up to <paramref name="max"/> of an item out of the backpack and bags and
    /// returns how many were taken.</summary>
    public long Remove(int item, long max)
    {
        var left = max;
        foreach (var area in ContainerAreas)
        {
            var places = AreaArray(area)!;
            for (var i = 0; i < places.Length && left > 0; i++)
            {
                if (places[i].Item != item || places[i].IsEmpty) continue;

                // The cast cannot overflow, because the result is at most the stack's int Count.
                var taken = (int)Math.Min(left, places[i].Count);
                Set(new ItemSlot(area, i), new ItemStack(item, places[i].Count - taken));
                left -= taken;
            }
        }

        // Version changes only when something was taken. A max of zero or below takes nothing and
        // returns 0.
        if (left != max) Version++;
        return max - left;
    }

    /// <summary>A deep copy of the whole ledger, to be taken back with <see cref="RestoreFrom"/>.</summary>
    public Inventory Copy()
    {
        // The copy gets its own arrays from the constructor before CopyPlaces fills them.
        var copy = new Inventory(_content) { Money = Money, StarterKitGiven = StarterKitGiven, Version = Version };
        CopyPlaces(this, copy);
        return copy;
    }

    /// <summary>Takes back a copy made by <see cref="Copy"/>.</summary>
    public void RestoreFrom(Inventory saved)
    {
        ArgumentNullException.ThrowIfNull(saved);

        Money = saved.Money;
        StarterKitGiven = saved.StarterKitGiven;
        CopyPlaces(saved, this);
        // Version is bumped rather than copied from saved, so anything comparing versions sees
        // that a restore took place.
        Version++;
    }

    /// <summary>Copies every place — backpack, bag slots, equipment and bag contents — from one ledger to the other.</summary>
    private static void CopyPlaces(Inventory from, Inventory to)
    {
        Array.Copy(from._backpack, to._backpack, BackpackSlots);
        Array.Copy(from._bagSlots, to._bagSlots, BagSlotCount);
        Array.Copy(from._equipment, to._equipment, EquipmentSlots);
        for (var bag = 0; bag < BagSlotCount; bag++)
            to._bags[bag] = (ItemStack[])from._bags[bag].Clone();
    }

    /// <summary>The number of an item worn in a slot, or none for an empty slot.</summary>
    public int Worn(EquipSlot slot) => _equipment[(byte)slot - 1].Item;

    public void HashInto(ref StateHasher hasher)
    {
        hasher.Add(Money);
        hasher.Add(StarterKitGiven ? 1 : 0);
        // Areas go in the fixed AllAreas order, and each length is hashed too. Two ledgers with
        // the same items in different bag sizes or slots therefore hash differently.
        foreach (var area in AllAreas)
        {
            var places = AreaArray(area)!;
            hasher.Add(places.Length);
            foreach (var place in places)
            {
                hasher.Add(place.Item);
                hasher.Add(place.Count);
            }
        }
    }

    // -- Changing -----------------------------------------------------------------

    /// <summary>The number of one type of item that could be added right now, counting what
    /// stacking would use.</summary>
    private long Room(int item, int stackSize)
    {
        long room = 0;
        foreach (var area in ContainerAreas)
        foreach (var place in AreaArray(area)!)
            room += place.IsEmpty ? stackSize : place.Item == item ? Math.Max(0, stackSize - place.Count) : 0;
        return room;
    }

    /// <summary>Whether the character may put this item into a bag slot or equipment slot, or the
    /// reason it may not. Any other place takes any item.</summary>
    private static InventoryFailure? Accepts(ItemDef item, ItemSlot place, int level, ClassDef cls)
    {
        switch (place.Area)
        {
            case InventoryArea.BagSlots:
                if (item.Kind != ItemKind.Bag) return InventoryFailure.WrongSlot;
                break;

            case InventoryArea.Equipment:
                // Equipment slot i holds the item whose EquipSlot value is i + 1, so EquipSlot
                // values start at 1 and follow the equipment order. Worn and TryRestore use the
                // same offset.
                if (item.Slot != (EquipSlot)(place.Index + 1)) return InventoryFailure.WrongSlot;
                break;

            default:
                return null;
        }

        if (level < item.RequiredLevel) return InventoryFailure.LevelTooLow;
        if (!item.AllowsClass(cls)) return InventoryFailure.WrongClass;
        return null;
    }

    /// <summary>
    /// A bag may leave the bag slots only while it is empty, and never into itself.
    /// </summary>
    private InventoryFailure? Leaves(ItemSlot from, ItemSlot to) => (from.Area, to.Area) switch
    {
        (InventoryArea.BagSlots, not InventoryArea.BagSlots) when to.BagIndex == from.Index =>
            InventoryFailure.BagInsideItself,
        (InventoryArea.BagSlots, not InventoryArea.BagSlots) when !BagEmpty(from.Index) => InventoryFailure.BagNotEmpty,
        _ => null,
    };

    /// <summary>Carries the moved part of a stack from one slot into an empty one, keeping the
    /// contents of a bag that moves between bag slots.</summary>
    private void PutInto(ItemSlot from, ItemSlot to, ItemStack src, int count)
    {
        Set(to, new ItemStack(src.Item, count));
        Set(from, new ItemStack(src.Item, src.Count - count));

        // A bag moved between bag slots keeps its contents; one leaving the bag slots is closed,
        // and one arriving there opens empty.
        if (from.Area == InventoryArea.BagSlots && to.Area == InventoryArea.BagSlots)
        {
            (_bags[from.Index], _bags[to.Index]) = (_bags[to.Index], _bags[from.Index]);
        }
        else if (from.Area == InventoryArea.BagSlots)
        {
            // A bag leaving the bag slots closes, and its area then has no places. Leaves has
            // already required it to be empty.
            _bags[from.Index] = Array.Empty<ItemStack>();
        }
        else if (to.Area == InventoryArea.BagSlots)
        {
            // A bag arriving in a bag slot opens empty with its item's BagSize places. An unknown
            // item opens none.
            _bags[to.Index] = new ItemStack[BagSizeOf(src.Item)];
        }
    }

    /// <summary>Swaps two places' contents, taking the bag contents with them. Both slots are valid.</summary>
    private void Swap(ItemSlot a, ItemSlot b)
    {
        var first = At(a);
        var second = At(b);
        Set(a, second);
        Set(b, first);

        // When only one side is a bag slot, the bag arriving there opens empty. Leaves has already
        // required the departing bag to be empty.
        if (a.Area == InventoryArea.BagSlots && b.Area == InventoryArea.BagSlots)
            (_bags[a.Index], _bags[b.Index]) = (_bags[b.Index], _bags[a.Index]);
        else if (a.Area == InventoryArea.BagSlots)
            _bags[a.Index] = new ItemStack[BagSizeOf(second.Item)];
        else if (b.Area == InventoryArea.BagSlots)
            _bags[b.Index] = new ItemStack[BagSizeOf(first.Item)];
    }

    /// <summary>The number of places a bag item opens, or 0 for an unknown item.</summary>
    private int BagSizeOf(int item) => _content.ItemByNumber(item)?.BagSize ?? 0;

    private bool BagEmpty(int bag)
    {
        foreach (var place in _bags[bag])
            if (!place.IsEmpty) return false;
        return true;
    }

    /// <summary>
    /// A stack whose count falls to zero or below is stored as the empty default, so IsEmpty stays
    /// the only test for a free place.
    /// </summary>
    private void Set(ItemSlot slot, ItemStack value) => AreaArray(slot.Area)![slot.Index] = value.Count > 0 ? value : default;

    private ItemStack[]? AreaArray(InventoryArea area) => area switch
    {
        InventoryArea.Backpack => _backpack,
        >= InventoryArea.Bag1 and <= InventoryArea.Bag4 => _bags[(int)area - 2],
        InventoryArea.BagSlots => _bagSlots,
        InventoryArea.Equipment => _equipment,
        _ => null,
    };

    static readonly InventoryArea[] ContainerAreas =
    {
        InventoryArea.Backpack, InventoryArea.Bag1, InventoryArea.Bag2, InventoryArea.Bag3, InventoryArea.Bag4,
    };
}

/// <summary>
/// What a character is carrying, as a snapshot to show. The backpack, bag slots and equipment
/// have their fixed sizes; each bag has its own. Immutable.
/// </summary>
public sealed class InventoryView
{
    public InventoryView(
        IReadOnlyList<ItemStack> backpack,
        IReadOnlyList<ItemStack> bagSlots,
        IReadOnlyList<IReadOnlyList<ItemStack>> bags,
        IReadOnlyList<ItemStack> equipment,
        long money)
    {
        ArgumentNullException.ThrowIfNull(backpack);
        ArgumentNullException.ThrowIfNull(bagSlots);
        ArgumentNullException.ThrowIfNull(bags);
        ArgumentNullException.ThrowIfNull(equipment);

        // Each fixed area is padded with empty stacks or cut to its fixed length, whatever the
        // caller passes.
        _backpack = Copy(backpack, Inventory.BackpackSlots);
        _bagSlots = Copy(bagSlots, Inventory.BagSlotCount);
        _equipment = Copy(equipment, Inventory.EquipmentSlots);
        _bags = new ItemStack[Inventory.BagSlotCount][];
        for (var bag = 0; bag < Inventory.BagSlotCount; bag++)
        {
            var contents = bag < bags.Count ? bags[bag] : null;
            // A missing or null bag shows as empty, and no bag shows more than RareBagSize places.
            _bags[bag] = contents is null ? Array.Empty<ItemStack>() : Copy(contents, Math.Min(contents.Count, Inventory.RareBagSize));
        }
        Money = money;
    }

    /// <summary>
    /// Here the backpack, bag slots and equipment still get their full fixed sizes of empty stacks,
    /// and all four bags have no places.
    /// </summary>
    public static InventoryView Empty { get; } = new(
        Array.Empty<ItemStack>(), Array.Empty<ItemStack>(), Array.Empty<IReadOnlyList<ItemStack>>(),
        Array.Empty<ItemStack>(), 0);

    public IReadOnlyList<ItemStack> Backpack => _backpack;
    public IReadOnlyList<ItemStack> BagSlots => _bagSlots;
    public IReadOnlyList<IReadOnlyList<ItemStack>> Bags => _bags;
    public IReadOnlyList<ItemStack> Equipment => _equipment;
    public long Money { get; }

    public int Capacity
    {
        get
        {
            var total = _backpack.Length;
            foreach (var bag in _bags) total += bag.Length;
            return total;
        }
    }

    public int SlotCount(InventoryArea area) => Places(area)?.Length ?? 0;

    public ItemStack At(ItemSlot slot)
    {
        var place = Places(slot.Area);
        return place is not null && slot.Index >= 0 && slot.Index < place.Length ? place[slot.Index] : default;
    }

    public long CountOf(int item)
    {
        long count = 0;
        foreach (var area in Inventory.AllAreas)
        foreach (var place in Places(area)!)
            count += place.Item == item ? place.Count : 0;
        return count;
    }

    public static int MaxSlots(InventoryArea area) => Inventory.MaxSlots(area);

    public static IReadOnlyList<InventoryArea> Areas => Inventory.AllAreas;

    /// <summary>A place's contents; null for an area that isn't one.</summary>
    private ItemStack[]? Places(InventoryArea area) => area switch
    {
        InventoryArea.Backpack => _backpack,
        >= InventoryArea.Bag1 and <= InventoryArea.Bag4 => _bags[(int)area - 2],
        InventoryArea.BagSlots => _bagSlots,
        InventoryArea.Equipment => _equipment,
        _ => null,
    };

    private static ItemStack[] Copy(IReadOnlyList<ItemStack> from, int length)
    {
        var copy = new ItemStack[length];
        // Places beyond from.Count stay empty.
        for (var i = 0; i < length && i < from.Count; i++) copy[i] = from[i];
        return copy;
    }

    private readonly ItemStack[] _backpack;
    private readonly ItemStack[] _bagSlots;
    private readonly ItemStack[][] _bags;
    private readonly ItemStack[] _equipment;
}
