namespace Renvevik.Sim;

/// <summary>A loot roll wire view.</summary>
public readonly record struct LootItemView(int Index, int Item, int Count);

/// <summary>A corpse loot wire state.</summary>
public sealed record LootView(int CorpseId, long Money, IReadOnlyList<LootItemView> Items)
{
    /// <summary>Whether every item and the coin have been taken.</summary>
    public bool IsEmpty => Money == 0 && Items.Count == 0;
}

/// <summary>One loose loot entry: a quest-gated item independent of the drop chance.</summary>
public sealed record LootEntryDef(string ItemId, int Chance, int CountMin, int CountMax)
{
    /// <summary>The quest that must need this item for it to drop, if any.</summary>
    public string? QuestId { get; init; }
}

/// <summary>One weighted item of a loot group.</summary>
public sealed record LootGroupItemDef(string ItemId, int Weight, int CountMin, int CountMax);

/// <summary>A loot group: a chance to include, then one weighted item selected.</summary>
public sealed record LootGroupDef(int Chance, IReadOnlyList<LootGroupItemDef> Items);

/// <summary>Small deterministic loot helpers.</summary>
public static class LootRoll
{
    /// <summary>Rolls a table in order, writing item pairs to the caller's scratch list.</summary>
    public static int Roll(LootTableDef table, SimRng rng,
        List<(string Item, int Count)> items, Func<LootEntryDef, bool>? needs = null)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(rng);
        ArgumentNullException.ThrowIfNull(items);
        items.Clear();
        // Money is drawn first, then entries, then groups. This fixed draw order keeps a roll
        // repeatable for the same RNG state.
        var money = Between(rng, table.MoneyMin, table.MoneyMax);
        foreach (var entry in table.Entries)
        {
            // Quest items that no quest needs are skipped before their chance roll, so they
            // consume no RNG draws.
            if (entry.QuestId is not null && (needs is null || !needs(entry))) continue;
            if (!Chance(rng, entry.Chance)) continue;
            items.Add((entry.ItemId, Between(rng, entry.CountMin, entry.CountMax)));
        }
        foreach (var group in table.Groups)
        {
            if (group.Items.Count == 0 || !Chance(rng, group.Chance)) continue;
            var total = 0;
            foreach (var item in group.Items) total += Math.Max(0, item.Weight);
            // Picks uniformly in [0, total); with weights 3 and 1, a pick of 0 to 2 lands on the
            // first item and a pick of 3 on the second. A single item or zero total weight draws
            // nothing.
            var pick = group.Items.Count == 1 || total <= 0 ? 0 : rng.NextInt(0, total);
            foreach (var item in group.Items)
            {
                pick -= Math.Max(0, item.Weight);
                // When total is zero, the first item is always taken.
                if (pick >= 0 && total > 0) continue;
                items.Add((item.ItemId, Between(rng, item.CountMin, item.CountMax)));
                break;
            }
        }
        return money;
    }

    /// <summary>
    /// Chance is out of 10000: 10000 or more always passes, and zero or less never passes. Neither
    /// case draws from the RNG, which keeps later draws aligned.
    /// </summary>
    private static bool Chance(SimRng rng, int chance) => chance >= 10000 || (chance > 0 && rng.NextInt(0, 10000) < chance);

    /// <summary>
    /// The upper bound is inclusive, so NextInt gets max + 1. When max is not above min, no RNG
    /// draw is made and the result is min clamped to 0.
    /// </summary>
    private static int Between(SimRng rng, int min, int max) => max > min ? rng.NextInt(min, max + 1) : Math.Max(0, min);
}
