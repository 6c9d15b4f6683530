/*
 * Checks loot tables: the coin range, each fixed entry and each weighted group choice against
 * known item ids and stack sizes, quest-only drops against that quest's collect objectives, and
 * the chance and weight ranges. Validate builds the ItemStacks and QuestCollects maps once, then
 * runs Problems for each validly read table. Both maps are public, so Problems can also be fed
 * maps built elsewhere. Problems and ItemProblems are yield iterators, and their messages carry an
 * entries[i] or groups[i].items[j] path prefix.
 */
namespace Renvevik.Content.Validation;

using Renvevik.Content.Typed;

public sealed class LootTableValidator : IContentValidator
{
    public const int MaxMoney = 1_000_000;
    public const int MaxGroupItems = 50;

    public string Name => "loot";

    public void Validate(ContentSet content, ContentValidationReport report)
    {
        IReadOnlyDictionary<string, int?> items = ItemStacks(content);
        IReadOnlyDictionary<string, IReadOnlySet<string>> questCollects = QuestCollects(content);
        foreach ((ContentFile file, LootTableDto table)
            in ContentJson.ReadValid<LootTableDto>(content, "loot"))
        {
            foreach (string problem in Problems(table, items, questCollects))
                report.Add(this, file.RelativePath, problem);
        }
    }

    /// <summary>Each quest id mapped to the targets of its collect objectives.</summary>
    public static IReadOnlyDictionary<string, IReadOnlySet<string>> QuestCollects(
        ContentSet content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Every raw quest id starts with an empty set, so a quest that did not read validly is
        // still a known id; an entry naming it is then reported as not collecting its item, not as
        // an unknown quest.
        Dictionary<string, IReadOnlySet<string>> targets = new(StringComparer.Ordinal);
        foreach (string id in ZoneValidator.RawIds(content, "quests"))
            targets[id] = new HashSet<string>(StringComparer.Ordinal);
        foreach ((_, QuestDto quest) in ContentJson.ReadValid<QuestDto>(content, "quests"))
            targets[quest.Id] = quest.Objectives
                .Where(o => o.Kind == "collect")
                .Select(o => o.Target)
                .ToHashSet(StringComparer.Ordinal);
        return targets;
    }

    /// <summary>Item id to its stack size; an id whose item did not read validly has none.</summary>
    public static IReadOnlyDictionary<string, int?> ItemStacks(ContentSet content)
    {
        ArgumentNullException.ThrowIfNull(content);
        Dictionary<string, int?> stacks = new(StringComparer.Ordinal);
        foreach (string id in ZoneValidator.RawIds(content, "items"))
            stacks[id] = null;
        foreach ((_, ItemDto item) in ContentJson.ReadValid<ItemDto>(content, "items"))
            stacks[item.Id] = item.StackSize;
        return stacks;
    }

    public static IEnumerable<string> Problems(LootTableDto table,
        IReadOnlyDictionary<string, int?> items,
        IReadOnlyDictionary<string, IReadOnlySet<string>>? questCollects = null)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(items);

        // Also rejects a minimum above the maximum: 50-20 fails, while 0-0 passes here and counts
        // toward the drops-nothing check at the end.
        if (table.MoneyMin < 0 || table.MoneyMax > MaxMoney
            || table.MoneyMin > table.MoneyMax)
        {
            yield return $"money must be from 0 to {MaxMoney} copper with moneyMin not above "
                + $"moneyMax, was {table.MoneyMin}-{table.MoneyMax}.";
        }
        for (int i = 0; i < table.Entries.Count; i++)
        {
            LootEntryDto entry = table.Entries[i];
            string where = $"entries[{i}]";
            foreach (string problem in ItemProblems(
                where, entry.Item, entry.CountMin, entry.CountMax, items))
                yield return problem;
            // The quest cross-check runs only when a collect map is supplied; callers that pass
            // none skip it.
            if (entry.Quest is { } quest && questCollects is not null)
            {
                if (!questCollects.TryGetValue(quest, out IReadOnlySet<string>? collected))
                    yield return where + " quest '" + quest + "' is not a quest id.";
                else if (!collected.Contains(entry.Item))
                    yield return $"{where} drops '{entry.Item}' only for quest '{quest}', "
                        + "which doesn't collect it.";
            }
            // Chance is in ten-thousandths, so 10000 means 10000/10000 and 2500 means one quarter.
            if (ChanceProblem(where, entry.Chance) is { } chanceProblem)
                yield return chanceProblem;
        }
        for (int i = 0; i < table.Groups.Count; i++)
        {
            LootGroupDto group = table.Groups[i];
            string where = $"groups[{i}]";
            if (ChanceProblem(where, group.Chance) is { } chanceProblem)
                yield return chanceProblem;
            if (group.Items.Count is < 1 or > MaxGroupItems)
                yield return $"{where} must have 1 to {MaxGroupItems} items, "
                    + $"had {group.Items.Count}.";
            for (int choice = 0; choice < group.Items.Count; choice++)
            {
                LootGroupItemDto item = group.Items[choice];
                string at = $"{where}.items[{choice}]";
                foreach (string problem in ItemProblems(
                    at, item.Item, item.CountMin, item.CountMax, items))
                    yield return problem;
                if (item.Weight is < 1 or > 10000)
                    yield return $"{at}.weight must be from 1 to 10000, "
                        + $"was {item.Weight}.";
            }
        }
        // A MoneyMax of zero flags the table only when it also has no entries and no groups.
        if (table.MoneyMax == 0 && table.Entries.Count == 0 && table.Groups.Count == 0)
            yield return "the table drops nothing: give it coins, an entry or a group.";
    }

    /// <summary>Returns a message when <paramref name="chance"/> is outside 1 to 10,000.</summary>
    private static string? ChanceProblem(string where, int chance)
    {
        if (chance is < 1 or > 10000)
            return $"{where}.chance must be from 1 to 10000 "
                + $"(1/10,000ths), was {chance}.";
        return null;
    }

    private static IEnumerable<string> ItemProblems(string where, string item,
        int countMin, int countMax,
        IReadOnlyDictionary<string, int?> items)
    {
        // An unknown id leaves stack null, and so does an id whose item failed to read; in both
        // cases the stack-size comparison below is skipped.
        if (!items.TryGetValue(item, out int? stack))
            yield return where + ".item '" + item + "' is not an item id.";
        // The count order is checked first, and the stack limit only when that order is valid:
        // counts 2-5 for an item that stacks to 1 yield the stack message, and counts 0-5 yield
        // only the count message.
        if (countMin < 1 || countMin > countMax)
        {
            yield return $"{where} counts must be 1 or more with countMin not above countMax, "
                + $"was {countMin}-{countMax}.";
        }
        else if (stack is int stackSize && countMax > stackSize)
        {
            yield return $"{where}.countMax {countMax} is above the stack size of "
                + $"'{item}' ({stackSize}).";
        }
    }
}
