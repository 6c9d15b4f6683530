using System.Globalization;
using Renvevik.Content.Typed;

namespace Renvevik.Content.Validation;

/// <summary>
/// The cross-references for the quests validator, read out of the loaded content.
/// </summary>
/// <param name="Npcs">The ids of every NPC.</param>
/// <param name="Mobs">The ids of every mob.</param>
/// <param name="Quests">The ids of every quest.</param>
/// <param name="ItemKinds">Each item's id against its kind.</param>
/// <param name="Stacks">Each item's id against how many fit in one stack.</param>
/// <param name="Dropped">The ids some loot table can give out, not for a quest.</param>
/// <param name="QuestDrops">The item and quest pairs some loot table drops one for.</param>
/// <param name="Sold">The ids some vendor sells.</param>
/// <param name="Cap">The level cap, or <see langword="null"/> with no valid "progression" file.</param>
public sealed record QuestReferences(
    IReadOnlySet<string> Npcs,
    IReadOnlySet<string> Mobs,
    IReadOnlySet<string> Quests,
    IReadOnlyDictionary<string, string> ItemKinds,
    IReadOnlyDictionary<string, int?> Stacks,
    IReadOnlySet<string> Dropped,
    IReadOnlySet<(string Item, string Quest)> QuestDrops,
    IReadOnlySet<string> Sold,
    int? Cap)
{
    /// <summary>Reads every id a quest can point at out of the content set.</summary>
    /// <param name="content">What's loaded from disk.</param>
    /// <returns>The references. Read-only over <paramref name="content"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="content"/> is null.</exception>
    public static QuestReferences From(ContentSet content)
    {
        ArgumentNullException.ThrowIfNull(content);

        var itemKinds = new Dictionary<string, string>(StringComparer.Ordinal);
        // Every raw item id goes in first with an empty kind, so an item whose file fails to parse
        // as an ItemDto still counts as existing. Only files that do parse get their real kind
        // below, so such an item is never treated as a quest item.
        foreach (string id in ZoneValidator.RawIds(content, "items"))
            itemKinds[id] = string.Empty;
        foreach ((_, ItemDto dto) in ContentJson.ReadValid<ItemDto>(content, "items"))
            itemKinds[dto.Id] = dto.Kind;

        var dropped = new HashSet<string>(StringComparer.Ordinal);
        var questDrops = new HashSet<(string Item, string Quest)>();
        foreach ((_, LootTableDto table) in ContentJson.ReadValid<LootTableDto>(content, "loot"))
        {
            foreach (LootEntryDto entry in table.Entries)
                if (entry.Quest is { } quest) questDrops.Add((entry.Item, quest));
                else dropped.Add(entry.Item);

            // Group items have no quest tag, so every one of them counts as a plain drop.
            foreach (LootGroupItemDto item in table.Groups.SelectMany(g => g.Items))
                dropped.Add(item.Item);
        }

        var sold = new HashSet<string>(
            ContentJson.ReadValid<VendorDto>(content, "vendors")
                .SelectMany(v => v.Item2.Items.Select(i => i.Item)),
            StringComparer.Ordinal);

        return new QuestReferences(
            ZoneValidator.RawIds(content, "npcs"),
            ZoneValidator.RawIds(content, "mobs"),
            ZoneValidator.RawIds(content, "quests"),
            itemKinds, LootTableValidator.ItemStacks(content), dropped, questDrops, sold,
            ContentJson.ReadValid<ProgressionDto>(content, "progression")
                .Select(p => (int?)p.Item2.MaxLevel).FirstOrDefault());
    }
}

/// <summary>
/// The quests: each pointed at its NPCs and targets, the chains unlooped, every
/// collected item with a way to be had, each quest item used by one quest only,
/// and the numbers in a quest's own structure sane.
/// </summary>
public sealed class QuestValidator : IContentValidator
{
    /// <summary>The longest a name may run, in characters.</summary>
    public const int MaxNameLength = 60;

    /// <summary>The longest a summary may run, in characters.</summary>
    public const int MaxSummaryLength = 200;

    /// <summary>The longest a quest's own text may run, in characters.</summary>
    public const int MaxTextLength = 2000;

    /// <summary>The most XP the whole quest may hand out.</summary>
    public const int MaxXp = 1_000_000;

    /// <summary>The most money the whole quest may hand out, in copper.</summary>
    public const int MaxMoney = 1_000_000;

    /// <summary>The kinds an objective may be.</summary>
    public static IReadOnlyList<string> Kinds { get; } = ["kill", "collect", "talkTo"];

    /// <inheritdoc/>
    public string Name => "quest";

    /// <inheritdoc/>
    public void Validate(ContentSet content, ContentValidationReport report)
    {
        var refs = QuestReferences.From(content);
        var files = ContentJson.ReadValid<QuestDto>(content, "quests").ToList();
        foreach ((ContentFile file, QuestDto quest) in files)
            foreach (string problem in Problems(quest, refs))
                report.Add(this, file.RelativePath, problem);

        // A later file with the same quest id overwrites the earlier one's previous here.
        var previous = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach ((_, QuestDto quest) in files) previous[quest.Id] = quest.Previous;

        // Each quest in a loop reports the loop as seen from itself. For a loop of A -> B -> A,
        // A's file gets "A -> B -> A" and B's file gets "B -> A -> B".
        foreach ((ContentFile file, QuestDto quest) in files)
            if (LoopFrom(quest.Id, previous) is { } loop)
                report.Add(this, file.RelativePath, "the chain loops: " + string.Join(" -> ", loop) + ".");

        // The dictionary is sorted and each quest adds itself once per item, so the list of users
        // in a message comes out in the same order on every run.
        var questItemsUsedBy = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
        foreach ((_, QuestDto quest) in files)
            foreach (string item in QuestItemsOf(quest, refs).Distinct(StringComparer.Ordinal))
            {
                if (!questItemsUsedBy.TryGetValue(item, out List<string>? users))
                    questItemsUsedBy[item] = users = [];
                users.Add(quest.Id);
            }

        foreach ((ContentFile file, QuestDto quest) in files)
            foreach (string item in QuestItemsOf(quest, refs).Distinct(StringComparer.Ordinal))
                if (questItemsUsedBy[item].Count > 1)
                    report.Add(this, file.RelativePath,
                        $"quest item '{item}' is used by more than one quest " +
                        $"({string.Join(", ", questItemsUsedBy[item])}); give each quest its own.");
    }

    /// <summary>
    /// The chain from <paramref name="id"/> through each <c>previous</c> quest back to
    /// <paramref name="id"/>, or <see langword="null"/> when the chain doesn't come back to it.
    /// </summary>
    /// <param name="id">Who to start at.</param>
    /// <param name="previous">Each quest's id against its <c>previous</c> quest's id, or <see langword="null"/> for none.</param>
    /// <returns>From <paramref name="id"/> up to and including where the loop closes, or <see langword="null"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="previous"/> is null.</exception>
    public static IReadOnlyList<string>? LoopFrom(
        string id, IReadOnlyDictionary<string, string?> previous)
    {
        ArgumentNullException.ThrowIfNull(previous);

        var walked = new List<string> { id };
        // The walk stops after previous.Count steps. A chain that loops back to some other quest
        // instead of to id would otherwise run forever, and the bound makes it end with null.
        // Example: with three quests, walked grows to at most four entries.
        for (string? next = previous.GetValueOrDefault(id);
            next is not null && walked.Count <= previous.Count;
            next = previous.GetValueOrDefault(next))
        {
            walked.Add(next);
            if (string.Equals(next, id, StringComparison.Ordinal)) return walked;
        }
        return null;
    }

    /// <summary>
    /// The problems with one quest's own data on its own (loops in the <c>previous</c>
    /// chain and quest items shared between quests are read across quests instead, in
    /// <see cref="Validate"/>): the words it's shown in, who gives it and who takes it
    /// back, its own level and the level to take it, its objectives (how many of what,
    /// each one something that exists and can be had) and its items, and the numbers it
    /// hands out.
    /// </summary>
    /// <param name="quest">What's in the file.</param>
    /// <param name="refs">What it points at.</param>
    /// <returns>The problems, empty when it's clean.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="quest"/> or <paramref name="refs"/> is null.</exception>
    public static IEnumerable<string> Problems(QuestDto quest, QuestReferences refs)
    {
        ArgumentNullException.ThrowIfNull(quest);
        ArgumentNullException.ThrowIfNull(refs);

        // A name of only whitespace is flagged as if it were empty. Length counts UTF-16 chars.
        if (string.IsNullOrWhiteSpace(quest.Name) || quest.Name.Length > MaxNameLength)
            yield return $"name must be 1 to {MaxNameLength} characters.";

        // A field that is null, empty or whitespace fails the same way as one that is too long.
        // Each field is reported once.
        foreach ((string field, string? text, int max) in new[]
        {
            ("summary", quest.Summary, MaxSummaryLength),
            ("offerText", quest.OfferText, MaxTextLength),
            ("progressText", quest.ProgressText, MaxTextLength),
            ("doneText", quest.DoneText, MaxTextLength)
        })
            if (string.IsNullOrWhiteSpace(text) || text.Length > max)
                yield return $"{field} must be 1 to {max} characters.";

        if (!refs.Npcs.Contains(quest.Giver))
            yield return "giver '" + quest.Giver + "' is not an NPC id.";
        if (!refs.Npcs.Contains(quest.TurnIn))
            yield return "turnIn '" + quest.TurnIn + "' is not an NPC id.";

        string cap = refs.Cap?.ToString(CultureInfo.InvariantCulture) ?? "?";
        // With no cap known, only the lower bound of 1 is checked, and the message shows "?" for
        // the cap.
        if (quest.Level < 1 || (refs.Cap is { } level && quest.Level > level))
            yield return $"level must be from 1 to the level cap ({cap}), was {quest.Level}.";
        // This check compares against the quest's level even when that level failed its own check
        // above.
        if (quest.MinLevel < 1 || quest.MinLevel > quest.Level)
            yield return $"minLevel must be from 1 to the quest's level ({quest.Level}), was {quest.MinLevel}.";

        if (quest.Previous is { } previous)
        {
            // A quest naming itself as previous is caught here, which also keeps LoopFrom from
            // reporting a one-step loop for this quest alone.
            if (string.Equals(previous, quest.Id, StringComparison.Ordinal))
                yield return "previous can't be the quest itself.";
            else if (!refs.Quests.Contains(previous))
                yield return $"previous '{previous}' is not a quest id.";
        }

        foreach (string problem in ObjectiveProblems(quest, refs))
            yield return problem;
        // Provided items may be quest items, since that is how a quest hands one out. The reward
        // lists below set allowQuestItems to false.
        foreach (string problem in ItemListProblems("provided", quest.Provided, refs, allowQuestItems: true))
            yield return problem;

        if (quest.Rewards.Xp is < 0 or > MaxXp)
            yield return $"rewards.xp must be from 0 to {MaxXp}, was {quest.Rewards.Xp}.";
        if (quest.Rewards.Money is < 0 or > MaxMoney)
            yield return $"rewards.money must be from 0 to {MaxMoney} copper, was {quest.Rewards.Money}.";
        foreach (string problem in ItemListProblems("rewards.items", quest.Rewards.Items, refs, allowQuestItems: false))
            yield return problem;
        foreach (string problem in ItemListProblems("rewards.choices", quest.Rewards.Choices, refs, allowQuestItems: false))
            yield return problem;
        // A choices list with one item is flagged here even though the count check above lets it
        // through.
        if (quest.Rewards.Choices is { Count: 1 })
            yield return "rewards.choices needs 2 or more items to choose from; put a single item in rewards.items.";
    }

    private static IEnumerable<string> ObjectiveProblems(QuestDto quest, QuestReferences refs)
    {
        const int MaxObjectives = 8;
        const int MaxCount = 100;

        if (quest.Objectives.Count > MaxObjectives)
            yield return $"objectives must have at most {MaxObjectives} entries, had {quest.Objectives.Count}.";

        var seen = new HashSet<(string Kind, string Target)>();
        for (int i = 0; i < quest.Objectives.Count; i++)
        {
            QuestObjectiveDto objective = quest.Objectives[i];
            string where = $"objectives[{i}]";

            if (!Kinds.Contains(objective.Kind))
            {
                yield return $"{where} kind '{objective.Kind}' is not one of: {string.Join(", ", Kinds)}.";
                // With an unknown kind there is no rule for the count or the target, so the
                // remaining checks for this objective are skipped.
                continue;
            }
            // Duplicates are keyed by kind and target together. Killing and collecting the same id
            // are two separate objectives, but two collects of one item are not.
            if (!seen.Add((objective.Kind, objective.Target)))
                yield return $"{where} asks for {objective.Kind} '{objective.Target}' a second time; one objective each.";

            // A talkTo objective must have exactly 1. Other kinds may range from 1 to MaxCount.
            if (objective.Kind == "talkTo"
                ? objective.Count != 1
                : objective.Count is < 1 or > MaxCount)
                yield return objective.Kind == "talkTo"
                    ? $"{where} (talkTo) count must be 1, was {objective.Count}."
                    : $"{where} count must be from 1 to {MaxCount}, was {objective.Count}.";

            switch (objective.Kind)
            {
                case "kill":
                    if (!refs.Mobs.Contains(objective.Target))
                        yield return $"{where} refers to mob '{objective.Target}', which does not exist.";
                    break;
                case "talkTo":
                    if (!refs.Npcs.Contains(objective.Target))
                        yield return $"{where} refers to NPC '{objective.Target}', which does not exist.";
                    break;
                case "collect":
                    if (!refs.ItemKinds.TryGetValue(objective.Target, out string? kind))
                        yield return $"{where} refers to item '{objective.Target}', which does not exist.";
                    else if (!CanBeHad(quest, objective.Target, refs))
                        yield return kind == "quest"
                            ? $"{where} quest item '{objective.Target}' can't be had: " +
                              $"no loot table drops it for '{quest.Id}' and the quest doesn't give it."
                            : $"{where} item '{objective.Target}' can't be had: no loot table drops it, " +
                              "no vendor sells it, and the quest doesn't give it.";
                    break;
            }
        }
    }

    /// <summary>Whether a player can have the item: something in the quest gives them one, or the world drops or sells it.</summary>
    /// <param name="quest">The quest whose own items count.</param>
    /// <param name="item">The item a collect objective asks for.</param>
    /// <param name="refs">What the world has.</param>
    private static bool CanBeHad(QuestDto quest, string item, QuestReferences refs)
    {
        // Handing the item over in provided is always enough, whatever the item's kind.
        if ((quest.Provided ?? Array.Empty<QuestItemDto>()).Any(p => p.Item == item)) return true;

        // A quest item only counts as obtainable when a loot table drops it for this quest.
        // Another quest's drops, a plain drop, or a vendor sale don't count. A non-quest item
        // counts if any plain drop or any vendor has it.
        return refs.ItemKinds[item] == "quest"
            ? refs.QuestDrops.Contains((item, quest.Id))
            : refs.Dropped.Contains(item) || refs.Sold.Contains(item);
    }

    private static IEnumerable<string> ItemListProblems(
        string field, IReadOnlyList<QuestItemDto>? items, QuestReferences refs, bool allowQuestItems)
    {
        const int MaxItems = 6;
        const int DefaultMaxStack = 1000;

        // A null list means the field was left out, which is allowed. An empty list is flagged
        // below instead.
        if (items is null) yield break;

        if (items.Count is < 1 or > MaxItems)
            yield return $"{field} must have 1 to {MaxItems} entries " +
                $"(leave it out when none), had {items.Count}.";

        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < items.Count; i++)
        {
            QuestItemDto entry = items[i];
            string where = $"{field}[{i}]";
            if (!refs.ItemKinds.TryGetValue(entry.Item, out string? kind))
                yield return $"{where} refers to item '{entry.Item}', which does not exist.";
            else
            {
                // A repeat is reported only for items that exist, so an unknown id listed twice is
                // reported twice as missing and not as a duplicate.
                if (!seen.Add(entry.Item))
                    yield return $"{where} lists '{entry.Item}' twice.";
                if (!allowQuestItems && kind == "quest")
                    yield return $"{where} '{entry.Item}' is a quest item; a reward can't be one.";
                // An item with no stack entry, or with a null stack size, gets DefaultMaxStack.
                // Example: with no entry, counts from 1 to 1000 pass.
                int stack = refs.Stacks.GetValueOrDefault(entry.Item) ?? DefaultMaxStack;
                if (entry.Count < 1 || entry.Count > stack)
                    yield return $"{where} count must be from 1 to the item's stack size ({stack}), was {entry.Count}.";
            }
        }
    }

    /// <summary>
    /// The quest items one quest touches: its own collect objectives and its own
    /// <c>provided</c> items (only those of kind <c>quest</c> in <paramref name="refs"/>;
    /// <see cref="Problems"/> flags whatever else it points at).
    /// </summary>
    /// <param name="quest">What's in the file.</param>
    /// <param name="refs">What it points at.</param>
    /// <exception cref="ArgumentNullException"><paramref name="quest"/> or <paramref name="refs"/> is null.</exception>
    public static IEnumerable<string> QuestItemsOf(QuestDto quest, QuestReferences refs)
    {
        ArgumentNullException.ThrowIfNull(quest);
        ArgumentNullException.ThrowIfNull(refs);

        foreach (QuestObjectiveDto objective in quest.Objectives)
            if (objective.Kind == "collect"
                && refs.ItemKinds.GetValueOrDefault(objective.Target) == "quest")
                yield return objective.Target;
        foreach (QuestItemDto provided in quest.Provided ?? Array.Empty<QuestItemDto>())
            if (refs.ItemKinds.GetValueOrDefault(provided.Item) == "quest")
                yield return provided.Item;
    }
}
