using Renvevik.Content.Typed;
using Renvevik.Sim;

namespace Renvevik.Content.Editing;

/// <summary>
/// Editing loot tables. Loot lives in its own files (<c>loot/&lt;id&gt;.json</c>) and a mob names its
/// table by id (<c>"lootTable"</c>; absent, nothing drops). The drop itself is the engine's job:
/// <c>LootRoll.Roll</c> in Renvevik.Sim, and the preview here is that same roll over a thousand
/// seeded kills.
/// </summary>
public static class LootEdits
{
    /// <summary>Simulated kills per preview.</summary>
    public const int PreviewRolls = 1000;

    /// <summary>The relative server path of a loot table: <c>loot/&lt;id&gt;.json</c>.</summary>
    public static string LootPath(string id) => "loot/" + id + ".json";

    /// <summary>
    /// A new loot table nothing drops from yet but coins — the Loot pane's "new table", and its empty
    /// state: a table with no entries and no groups gives money every kill.
    /// </summary>
    public static LootTableDto NewTable(string id) => new()
    { Id = id, MoneyMin = 1, MoneyMax = 5, Entries = [], Groups = [] };

    /// <summary>The fields of a loot table: its money range, in copper (100 copper = 1 silver).</summary>
    public static IReadOnlyList<FormField<LootTableDto>> TableFields { get; } =
    [
        ContentForms.IntField<LootTableDto>(
            "moneyMin", "Copper min", 0, 1_000_000,
            "Fewest copper per kill (100 copper = 1 silver). 0 and 0: no coins.",
            t => t.MoneyMin, (t, v) => t with { MoneyMin = v }),
        ContentForms.IntField<LootTableDto>(
            "moneyMax", "Copper max", 0, 1_000_000,
            "Most copper per kill. At least copper min.",
            t => t.MoneyMax, (t, v) => t with { MoneyMax = v }),
    ];

    /// <summary>
    /// Entry fields: the item is a choice from every item in the game (what drops), and chance is in
    /// 1/10,000ths — 10,000 always, 2,500 a quarter of the time, 100 one kill in a hundred.
    /// Counts are a range, inclusive both ends.
    /// </summary>
    public static IReadOnlyList<FormField<LootEntryDto>> EntryFields(IReadOnlyList<string> itemIds) =>
    [
        ContentForms.ChoiceField<LootEntryDto>(
            "item", "Item", itemIds, "What drops.",
            e => e.Item, (e, v) => e with { Item = v }),
        ContentForms.IntField<LootEntryDto>(
            "chance", "Chance (1/10,000)", 1, 10_000,
            "How often it drops, in 1/10,000ths: 10,000 always, 2,500 a quarter of the time, 100 one kill in a hundred.",
            e => e.Chance, (e, v) => e with { Chance = v }),
        ContentForms.IntField<LootEntryDto>(
            "countMin", "Count min", 1, PreviewRolls,
            "Fewest that drop.",
            e => e.CountMin, (e, v) => e with { CountMin = v }),
        ContentForms.IntField<LootEntryDto>(
            "countMax", "Count max", 1, PreviewRolls,
            "Most that drop: at least count min, at most the item's stack size.",
            e => e.CountMax, (e, v) => e with { CountMax = v }),
    ];

    /// <summary>
    /// Group fields: one chance for the whole group, and choices. A choice is one of its group's
    /// items, with a weight — its share of all the group's weights — and a count range of its own.
    /// 0 entries and 0 groups is a table that never drops an item (only the coins).
    /// </summary>
    public static IReadOnlyList<FormField<LootGroupDto>> GroupFields { get; } =
    [
        ContentForms.IntField<LootGroupDto>(
            "chance", "Group chance (1/10,000)", 1, 10_000,
            "How often the group gives one of its items (10,000: every kill).",
            g => g.Chance, (g, v) => g with { Chance = v }),
    ];

    /// <summary>
    /// Choice fields: the item is a choice from every item in the game, the weight runs from 1 to
    /// 10,000, and the counts share a drop's range.
    /// </summary>
    public static IReadOnlyList<FormField<LootGroupItemDto>> GroupItemFields(IReadOnlyList<string> itemIds) =>
    [
        ContentForms.ChoiceField<LootGroupItemDto>(
            "item", "Item", itemIds, "One of the choices.",
            i => i.Item, (i, v) => i with { Item = v }),
        ContentForms.IntField<LootGroupItemDto>(
            "weight", "Weight", 1, 10_000,
            "Its share of the group: weight / all the group's weights.",
            i => i.Weight, (i, v) => i with { Weight = v }),
        ContentForms.IntField<LootGroupItemDto>(
            "countMin", "Count min", 1, PreviewRolls,
            "Fewest that drop.",
            i => i.CountMin, (i, v) => i with { CountMin = v }),
        ContentForms.IntField<LootGroupItemDto>(
            "countMax", "Count max", 1, PreviewRolls,
            "Most that drop: at most the item's stack size.",
            i => i.CountMax, (i, v) => i with { CountMax = v }),
    ];

    /// <summary>The table with one more drop rolled on its own every kill.</summary>
    public static LootTableDto AddEntry(LootTableDto table, string itemId)
    {
        ArgumentNullException.ThrowIfNull(table);
        // Concat followed by ToArray builds a new array, so the caller's table and its entries
        // array are left as they were. A chance of 5000 drops the new entry on half of kills.
        return table with
        {
            Entries = table.Entries.Concat(
            [
                new LootEntryDto { Item = itemId, Chance = 5000, CountMin = 1, CountMax = 1 },
            ]).ToArray(),
        };
    }

    /// <summary>The table without the drop at <paramref name="index"/> (out of range: unchanged).</summary>
    public static LootTableDto RemoveEntry(LootTableDto table, int index)
    {
        ArgumentNullException.ThrowIfNull(table);
        // When the index is out of range, the same table instance comes back untouched.
        return index >= 0 && index < table.Entries.Count
            ? table with { Entries = table.Entries.Where((_, i) => i != index).ToArray() }
            : table;
    }

    /// <summary>
    /// The table with the drop at <paramref name="index"/> replaced (out of range: unchanged). This is
    /// the only update the fields need: <see cref="LootEntryDto"/> is immutable, so setting "chance"
    /// builds a new entry that replaces the old one here.
    /// </summary>
    public static LootTableDto SetEntry(LootTableDto table, int index, LootEntryDto entry)
    {
        ArgumentNullException.ThrowIfNull(table);
        // The entry is checked as well as the table, so a null never enters the Entries array.
        ArgumentNullException.ThrowIfNull(entry);
        return index >= 0 && index < table.Entries.Count
            ? table with { Entries = table.Entries.Select((e, i) => i == index ? entry : e).ToArray() }
            : table;
    }

    /// <summary>The table with one more group: a chance of 10,000 (every kill) and one choice.</summary>
    public static LootTableDto AddGroup(LootTableDto table, string itemId)
    {
        ArgumentNullException.ThrowIfNull(table);
        // A chance of 10,000 makes the new group give one of its choices on every kill. With a
        // single choice of weight 1, that choice takes the whole group.
        var group = new LootGroupDto { Chance = 10_000, Items = [NewChoice(itemId)] };
        return table with { Groups = table.Groups.Concat([group]).ToArray() };
    }

    /// <summary>The table without the group at <paramref name="index"/> (every choice with it); out of range: unchanged.</summary>
    public static LootTableDto RemoveGroup(LootTableDto table, int index)
    {
        ArgumentNullException.ThrowIfNull(table);
        return index >= 0 && index < table.Groups.Count
            ? table with { Groups = table.Groups.Where((_, i) => i != index).ToArray() }
            : table;
    }

    /// <summary>
    /// The table with the group at <paramref name="index"/> replaced (out of range: unchanged) — the
    /// group pane's one update, as for <see cref="SetEntry"/>: changing its chance (or a choice's
    /// weight) goes through a new group.
    /// </summary>
    public static LootTableDto SetGroup(LootTableDto table, int index, LootGroupDto group)
    {
        ArgumentNullException.ThrowIfNull(table);
        // The group is checked as well as the table, so Groups never holds a null. Without the
        // checks on the table, the with-expression would throw instead.
        ArgumentNullException.ThrowIfNull(group);
        return index >= 0 && index < table.Groups.Count
            ? table with { Groups = table.Groups.Select((g, i) => i == index ? group : g).ToArray() }
            : table;
    }

    /// <summary>The table with a new choice in the group at <paramref name="group"/>.</summary>
    public static LootTableDto AddChoice(LootTableDto table, int group, string itemId)
    {
        ArgumentNullException.ThrowIfNull(table);
        // The group index is checked here because Groups[group] is read while building SetGroup's
        // argument, before SetGroup's own check runs.
        return group < 0 || group >= table.Groups.Count
            ? table
            : SetGroup(
                table,
                group,
                table.Groups[group] with { Items = table.Groups[group].Items.Concat([NewChoice(itemId)]).ToArray() });
    }

    /// <summary>The table without the choice at (<paramref name="group"/>, <paramref name="index"/>); out of range: unchanged.</summary>
    public static LootTableDto RemoveChoice(LootTableDto table, int group, int index)
    {
        ArgumentNullException.ThrowIfNull(table);
        // Short-circuit order matters here. The group bounds are checked before Groups[group] is
        // read for the choice bound, so a bad group index returns the table instead of throwing.
        return group < 0 || group >= table.Groups.Count || index < 0 || index >= table.Groups[group].Items.Count
            ? table
            : SetGroup(
                table,
                group,
                table.Groups[group] with { Items = table.Groups[group].Items.Where((_, i) => i != index).ToArray() });
    }

    /// <summary>
    /// The table with the choice at (<paramref name="group"/>, <paramref name="index"/>) replaced (out
    /// of range: unchanged) — the choice pane's one update, as for <see cref="SetEntry"/>.
    /// </summary>
    public static LootTableDto SetChoice(LootTableDto table, int group, int index, LootGroupItemDto choice)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(choice);
        // Same order as in RemoveChoice: group bounds first, then the choice index within that
        // group.
        return group < 0 || group >= table.Groups.Count || index < 0 || index >= table.Groups[group].Items.Count
            ? table
            : SetGroup(
                table,
                group,
                table.Groups[group] with
                { Items = table.Groups[group].Items.Select((c, i) => i == index ? choice : c).ToArray() });
    }

    /// <summary>
    /// The mob with its loot table set to <paramref name="tableId"/>: empty writes nothing
    /// — the mob says no table, and nothing drops (<c>MobDto.LootTable</c>).
    /// </summary>
    public static MobDto SetMobLootTable(MobDto mob, string tableId)
    {
        ArgumentNullException.ThrowIfNull(mob);
        // Null and empty both store null, so the mob names no table and nothing drops.
        return mob with { LootTable = string.IsNullOrEmpty(tableId) ? null : tableId };
    }

    /// <summary>
    /// The drops <see cref="PreviewRolls"/> kills of this table would produce: how often each item
    /// drops, the money, and the kills that gave nothing. It is the same roll the game uses:
    /// <see cref="LootRoll.Roll"/> over <see cref="SimContentLoader.MapLootTable"/>, with
    /// <paramref name="seed"/> fixed so the same table always gives the same numbers.
    /// </summary>
    public static LootPreview Preview(LootTableDto table, int rolls = PreviewRolls, ulong seed = 1)
    {
        ArgumentNullException.ThrowIfNull(table);
        // This is the same mapping the game applies when loading, so the preview rolls exactly
        // what the game would.
        var map = SimContentLoader.MapLootTable(table);
        // The same seed and table always give the same sequence, so the preview numbers repeat.
        var rng = new SimRng(seed);
        var drops = new List<(string Item, int Count)>();
        // Ordinal sorting keeps the preview's item order the same for the same ids whatever the
        // current culture.
        var byItem = new SortedDictionary<string, (int Drops, long Total)>(StringComparer.Ordinal);
        // Money is long because rolls can be raised above the default. A thousand kills at the
        // 1,000,000-copper field maximum already reach 1,000,000,000.
        long money = 0;
        int nothing = 0;
        for (var i = 0; i < rolls; i++)
        {
            // The filter passes every item, so the preview shows every possible drop. Because the
            // rng is shared across iterations, each kill continues the one seeded sequence.
            var copper = LootRoll.Roll(map, rng, drops, _ => true);
            money += copper;
            // A kill counts as "nothing" only when it gave neither coins nor items. A kill with
            // coins and no item is not counted here.
            if (copper == 0 && drops.Count == 0)
            {
                nothing++;
            }

            // Distinct means an item that drops from two entries or groups in one kill adds only
            // one to its drop count, while its total still sums every stack. For example, stacks
            // of 2 and 3 of the same item in one kill add 1 to Drops and 5 to Total.
            foreach (var id in drops.Select(d => d.Item).Distinct(StringComparer.Ordinal))
            {
                // The first time an item is seen this yields (0, 0), so no separate insert is
                // needed.
                var (count, total) = byItem.GetValueOrDefault(id);
                // The total is summed as long so that large counts over many kills cannot overflow
                // an int.
                byItem[id] = (count + 1, total + drops.Where(d => d.Item == id).Sum(d => (long)d.Count));
            }
        }

        // Items come out in ordinal id order from the sorted dictionary.
        return new LootPreview(
            rolls,
            money,
            nothing,
            [.. byItem.Select(d => new LootPreviewItem(d.Key, d.Value.Drops, d.Value.Total))]);
    }

    /// <summary>A new group choice: weight 1, one of the item.</summary>
    private static LootGroupItemDto NewChoice(string itemId) => new()
    { Item = itemId, Weight = 1, CountMin = 1, CountMax = 1 };
}
