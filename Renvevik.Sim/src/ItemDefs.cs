using System.Collections.Generic;

namespace Renvevik.Sim;

/// <summary>A weapon's combat profile. Damage ranges over [DamageMin, DamageMax] per swing;
/// SwingTicks is the delay between swings in sim ticks.</summary>
public sealed record WeaponStats(int DamageMin, int DamageMax, int SwingTicks);

/// <summary>One made item. <see cref="Slot"/> = where it equips (<see cref="EquipSlot.None"/> = carry-only);
/// <see cref="Stats"/> are worn bonuses, <see cref="Guard"/> a shield's block chance %, <see cref="Weapon"/> a weapon's
/// swing profile; <see cref="Classes"/> empty = anyone may use it, otherwise class ids; <see cref="BagSize"/> &gt; 0 makes
/// a container with that many slots. <see cref="StackSize"/> &gt; 1 lets several stack per slot. Buying/selling at a shop uses
/// <see cref="BuyPrice"/> and a flat <see cref="SellPercent"/>.</summary>
public sealed record ItemDef(
    string Id,
    string Name,
    ItemQuality Quality,
    ItemKind Kind)
{
    /// <summary>
    /// Sell price rounds down: a BuyPrice of 7 sells for 1 (7 * 25 / 100 = 1.75).
    /// </summary>
    public const int SellPercent = 25;

    public EquipSlot Slot { get; init; }

    /// <summary>
    /// Defaults to 1, so items without a set level are usable from the start.
    /// </summary>
    public int RequiredLevel { get; init; } = 1;

    public IReadOnlyList<string> Classes { get; init; } = System.Array.Empty<string>();

    public StatBlock Stats { get; init; }

    /// <summary>
    /// Block chance in percent; only meaningful on shields.
    /// </summary>
    public int Guard { get; init; }

    public WeaponStats? Weapon { get; init; }

    public int BagSize { get; init; }

    /// <summary>
    /// Default 1 means one item per slot; a value of 0 or below is not rejected here.
    /// </summary>
    public int StackSize { get; init; } = 1;

    public int BuyPrice { get; init; }

    /// <summary>What resellers pay for one of these (a flat percentage of the buy price).</summary>
    public int SellPrice => (int)(BuyPrice * (long)SellPercent / 100);

    /// <summary>
    /// A null class is allowed only when Classes is empty; otherwise null never matches and the
    /// item is refused.
    /// </summary>
    public bool AllowsClass(ClassDef? cls)
    {
        if (Classes.Count == 0) return true;
        for (int i = 0; i < Classes.Count; i++)
            if (cls is not null && string.Equals(Classes[i], cls.Id, System.StringComparison.Ordinal)) return true;
        return false;
    }
}

/// <summary>A (starting) character item: an item id (key into <see cref="Catalog.Items"/>) and its count.</summary>
public sealed record StartingItemDef(string ItemId, int Count);

/// <summary>
/// A mob's loot: weighted item pools (<see cref="Groups"/>), independent chance-per-10000 items
/// (<see cref="Entries"/>) and a money range.
/// </summary>
public sealed record LootTableDef(
    string Id,
    int MoneyMin, int MoneyMax,
    IReadOnlyList<LootEntryDef> Entries,
    IReadOnlyList<LootGroupDef> Groups)
{
    /// <summary>Entry chances are per ChanceScale (10000 = 100%).</summary>
    public const int ChanceScale = 10000;
}
