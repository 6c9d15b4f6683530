namespace Renvevik.Content.Editing;

using System;
using System.Collections.Generic;
using System.Linq;
using Renvevik.Content.Typed;
using Renvevik.Content.Validation;

/// <summary>The quest editor's pure rules: fields, chain, offers, items, problems.</summary>
public static class QuestEdits
{
    /// <summary>The "ends the chain" choice in the Previous list.</summary>
    public const string None = "(none)";

    /// <summary>The file to save a quest to.</summary>
    public static string QuestPath(string id) => $"quests/{id}.json";

    /// <summary>A fresh quest: no objectives, a small XP reward, level 1, and placeholder texts.</summary>
    public static QuestDto NewQuest(string id, string name, string giverNpcId) => new()
    {
        Id = id,
        Name = name,
        Giver = giverNpcId,
        TurnIn = giverNpcId,
        Level = 1,
        MinLevel = 1,
        Summary = "PLACEHOLDER: What to do.",
        OfferText = "PLACEHOLDER: What the giver asks.",
        ProgressText = "PLACEHOLDER: Not done yet?",
        DoneText = "PLACEHOLDER: Well done.",
        Objectives = Array.Empty<QuestObjectiveDto>(),
        Rewards = new QuestRewardsDto { Xp = 100, Money = 0 },
    };

    /// <summary>The Details tab's fields.</summary>
    /// <param name="quest">The quest.</param>
    /// <param name="npcIds">Every NPC id (sorted).</param>
    /// <param name="questIds">Every quest id (sorted), for the chain pickers.</param>
    /// <param name="cap">The level cap.</param>
    /// <exception cref="ArgumentNullException">When an argument is null.</exception>
    public static IReadOnlyList<FormField<QuestDto>> Fields(
        QuestDto quest, IReadOnlyList<string> npcIds, IReadOnlyList<string> questIds, int cap)
    {
        ArgumentNullException.ThrowIfNull(quest);
        ArgumentNullException.ThrowIfNull(npcIds);
        ArgumentNullException.ThrowIfNull(questIds);
        // The quest itself is left out of the chain choices, so it cannot be picked as its own
        // previous. Longer loops are still possible and are reported by Problems.
        var others = new List<string> { None };
        others.AddRange(questIds.Where(q => q != quest.Id));
        var choices = others.ToArray();
        return
        [
            ContentForms.LongTextField<QuestDto>("name", "Name", 60, "The quest's title in the log and the dialog.",
                static q => q.Name, static (q, v) => q with { Name = v }),
            ContentForms.ChoiceField<QuestDto>("giver", "Given by", npcIds, "The NPC that offers it (shows \"!\" over its head).",
                static q => q.Giver, static (q, v) => q with { Giver = v }),
            ContentForms.ChoiceField<QuestDto>("turnIn", "Turned in at", npcIds, "The NPC it ends at (\"?\"): the giver, or another for a deliver quest.",
                static q => q.TurnIn, static (q, v) => q with { TurnIn = v }),
            ContentForms.IntField<QuestDto>("level", "Quest level", 1, cap, "How hard it is. Six or more levels below a player, its \"!\" is dim gray (it still works).",
                static q => q.Level, static (q, v) => q with { Level = v }),
            ContentForms.IntField<QuestDto>("minLevel", "Level needed", 1, cap, "The level needed to accept it (at most the quest's level).",
                static q => q.MinLevel, static (q, v) => q with { MinLevel = v }),
            ContentForms.ChoiceField<QuestDto>("previous", "After quest", choices, "The quest to finish first (a chain), or (none).",
                static q => q.Previous ?? None, static (q, v) => SetPrevious(q, v == None ? null : v)),
            ContentForms.LongTextField<QuestDto>("summary", "Summary", 200, "The short line in the log and the tracker.",
                static q => q.Summary, static (q, v) => q with { Summary = v }),
            ContentForms.LongTextField<QuestDto>("offerText", "Offer text", 2000, "What the giver says when offering it.",
                static q => q.OfferText, static (q, v) => q with { OfferText = v }),
            ContentForms.LongTextField<QuestDto>("progressText", "Progress text", 2000, "What the turn-in NPC says while it isn't done.",
                static q => q.ProgressText, static (q, v) => q with { ProgressText = v }),
            ContentForms.LongTextField<QuestDto>("doneText", "Done text", 2000, "What the turn-in NPC says when it is done.",
                static q => q.DoneText, static (q, v) => q with { DoneText = v }),
            ContentForms.IntField<QuestDto>("xp", "Reward XP", 0, 1000000, "XP at turn-in (at the level cap it is paid as coins).",
                static q => q.Rewards.Xp, static (q, v) => q with { Rewards = q.Rewards with { Xp = v } }),
            ContentForms.IntField<QuestDto>("money", "Reward copper", 0, 1000000, "Copper at turn-in (100 copper = 1 silver).",
                static q => q.Rewards.Money, static (q, v) => q with { Rewards = q.Rewards with { Money = v } }),
        ];
    }

    /// <summary>With another previous quest (or none).</summary>
    /// <exception cref="ArgumentNullException">When quest is null.</exception>
    public static QuestDto SetPrevious(QuestDto quest, string? previousId)
    {
        ArgumentNullException.ThrowIfNull(quest);
        // An empty id is stored as null as well, so the "none" case has one form for the chain
        // listing and for Previous == null checks.
        return quest with { Previous = string.IsNullOrEmpty(previousId) ? null : previousId };
    }

    /// <summary>With an objective appended (a count of 1).</summary>
    /// <exception cref="ArgumentNullException">When quest is null.</exception>
    public static QuestDto AddObjective(QuestDto quest, string kind, string target)
    {
        ArgumentNullException.ThrowIfNull(quest);
        return quest with
        {
            Objectives = quest.Objectives
                .Concat([new QuestObjectiveDto { Kind = kind, Target = target, Count = 1 }])
                .ToArray(),
        };
    }

    /// <summary>With an objective replaced (out of range: unchanged).</summary>
    /// <exception cref="ArgumentNullException">When quest is null.</exception>
    public static QuestDto SetObjective(QuestDto quest, int index, QuestObjectiveDto objective)
    {
        ArgumentNullException.ThrowIfNull(quest);
        // An index out of range returns the same instance rather than throwing, so a stale row
        // index from the form is harmless.
        if (index < 0 || index >= quest.Objectives.Count)
        {
            return quest;
        }

        var objectives = quest.Objectives.ToList();
        objectives[index] = objective;
        // The new list is stored directly as the objectives; it is not shared with the old quest
        // because ToList copied it.
        return quest with { Objectives = objectives };
    }

    /// <summary>With an objective removed.</summary>
    /// <exception cref="ArgumentNullException">When quest is null.</exception>
    public static QuestDto RemoveObjective(QuestDto quest, int index)
    {
        ArgumentNullException.ThrowIfNull(quest);
        // As in SetObjective, an index out of range leaves the quest unchanged.
        if (index < 0 || index >= quest.Objectives.Count)
        {
            return quest;
        }

        var objectives = quest.Objectives.ToList();
        objectives.RemoveAt(index);
        return quest with { Objectives = objectives };
    }

    /// <summary>The objective row's fields.</summary>
    /// <exception cref="ArgumentNullException">When objective is null.</exception>
    public static IReadOnlyList<FormField<QuestObjectiveDto>> ObjectiveFields(
        QuestObjectiveDto objective, IReadOnlyList<string> mobIds, IReadOnlyList<string> itemIds, IReadOnlyList<string> npcIds)
    {
        ArgumentNullException.ThrowIfNull(objective);
        var fields = new List<FormField<QuestObjectiveDto>>
        {
            // Changing the kind re-picks the target from the new kind's world (the old target is meaningless then).
            ContentForms.ChoiceField<QuestObjectiveDto>("kind", "Kind", QuestValidator.Kinds,
                "Kill a mob kind, collect an item (counted from the bags), or talk to an NPC.",
                static o => o.Kind,
                (o, v) => v == o.Kind
                    ? o
                    : o with
                    {
                        Kind = v,
                        Target = KindTargets(v).FirstOrDefault() ?? string.Empty,
                        Count = v == "talkTo" ? 1 : o.Count,
                    }),
            ContentForms.ChoiceField<QuestObjectiveDto>("target", objective.Kind switch { "collect" => "Item", "talkTo" => "NPC", _ => "Mob" },
                KindTargets(objective.Kind), "What it counts.",
                static o => o.Target, static (o, v) => o with { Target = v }),
        };
        // A talkTo objective has no count field; switching to talkTo sets Count to 1, so a hidden
        // count never asks for more than one talk.
        if (objective.Kind != "talkTo")
        {
            fields.Add(ContentForms.IntField<QuestObjectiveDto>("count", "Count", 1, 100, "How many.",
                static o => o.Count, static (o, v) => o with { Count = v }));
        }

        return fields;

        // Any kind other than collect or talkTo, including an unknown one, picks from the mob ids.
        // Keep this in step with the target field's label, which uses the same fallback.
        IReadOnlyList<string> KindTargets(string kind) => kind switch
        {
            "collect" => itemIds,
            "talkTo" => npcIds,
            _ => mobIds,
        };
    }

    /// <summary>One provided/reward item list.</summary>
    /// <exception cref="ArgumentNullException">When quest is null.</exception>
    public static IReadOnlyList<QuestItemDto> Items(QuestDto quest, QuestItemList which)
    {
        ArgumentNullException.ThrowIfNull(quest);
        IReadOnlyList<QuestItemDto>? list = which switch
        {
            QuestItemList.Provided => quest.Provided,
            QuestItemList.Rewards => quest.Rewards.Items,
            _ => quest.Rewards.Choices,
        };
        // A missing list reads as empty, so callers can index and count without null checks.
        // WithItems turns an empty list back into null, so a round trip keeps the saved form.
        return list ?? Array.Empty<QuestItemDto>();
    }

    /// <summary>With an item list (empty becomes absent).</summary>
    /// <exception cref="ArgumentNullException">When an argument is null.</exception>
    public static QuestDto WithItems(QuestDto quest, QuestItemList which, IReadOnlyList<QuestItemDto> items)
    {
        ArgumentNullException.ThrowIfNull(quest);
        ArgumentNullException.ThrowIfNull(items);
        // An empty list is stored as null so the saved quest leaves the list out instead of
        // writing an empty array. The copy keeps later changes to the caller's list out of the
        // quest.
        var value = items.Count == 0 ? null : items.ToArray();
        return which switch
        {
            QuestItemList.Provided => quest with { Provided = value },
            QuestItemList.Rewards => quest with { Rewards = quest.Rewards with { Items = value } },
            _ => quest with { Rewards = quest.Rewards with { Choices = value } },
        };
    }

    /// <summary>With an item appended (1 of the given item).</summary>
    /// <exception cref="ArgumentNullException">When quest is null.</exception>
    public static QuestDto AddItem(QuestDto quest, QuestItemList which, string itemId)
    {
        // Items performs the null check on quest for this method and for SetItem and RemoveItem.
        var items = Items(quest, which);
        return WithItems(quest, which, items.Concat([new QuestItemDto { Item = itemId, Count = 1 }]).ToArray());
    }

    /// <summary>With an item replaced (out of range: unchanged).</summary>
    /// <exception cref="ArgumentNullException">When quest is null.</exception>
    public static QuestDto SetItem(QuestDto quest, QuestItemList which, int index, QuestItemDto item)
    {
        var items = Items(quest, which);
        // An index out of range leaves the quest unchanged, the same as the objective edits.
        if (index < 0 || index >= items.Count)
        {
            return quest;
        }

        var list = items.ToList();
        list[index] = item;
        return WithItems(quest, which, list);
    }

    /// <summary>With an item removed (out of range: unchanged).</summary>
    /// <exception cref="ArgumentNullException">When quest is null.</exception>
    public static QuestDto RemoveItem(QuestDto quest, QuestItemList which, int index)
    {
        var items = Items(quest, which);
        if (index < 0 || index >= items.Count)
        {
            return quest;
        }

        var list = items.ToList();
        list.RemoveAt(index);
        return WithItems(quest, which, list);
    }

    /// <summary>An item row's fields.</summary>
    public static IReadOnlyList<FormField<QuestItemDto>> ItemFields(IReadOnlyList<string> itemIds) => new[]
    {
        ContentForms.ChoiceField<QuestItemDto>("item", "Item", itemIds, "The item.",
            static i => i.Item, static (i, v) => i with { Item = v }),
        ContentForms.IntField<QuestItemDto>("count", "Count", 1, 1000, "How many (at most the item's stack size).",
            static i => i.Count, static (i, v) => i with { Count = v }),
    };

    /// <summary>The level-by-level chain listing: each quest under its previous one, indented (depth 0 = a starter,
    /// also a quest whose previous is unknown; quests in a loop appear at depth 0 after the chains, so every quest is listed).</summary>
    /// <exception cref="ArgumentNullException">When quests is null.</exception>
    public static IReadOnlyList<QuestChainRow> Chains(IEnumerable<QuestDto> quests)
    {
        ArgumentNullException.ThrowIfNull(quests);
        // Sorting by ordinal id first makes the listing stable: roots, children under each parent,
        // and the looped tail all come out in id order whatever order the caller passed.
        var all = quests.OrderBy(q => q.Id, StringComparer.Ordinal).ToArray();
        var ids = all.Select(q => q.Id).ToHashSet(StringComparer.Ordinal);
        var rows = new List<QuestChainRow>();
        var shown = new HashSet<string>(StringComparer.Ordinal);

        void Add(string id, int depth)
        {
            // A quest already listed is skipped, so the recursion ends even when two quests name
            // each other as previous, and no quest appears twice.
            if (!shown.Add(id))
            {
                return;
            }

            rows.Add(new QuestChainRow(id, depth, false));
            // This scans every quest for each listed one, so the listing is quadratic in the
            // number of quests. A quest with several followers shows them all at the next depth,
            // as siblings.
            foreach (var next in all.Where(q => q.Previous == id))
            {
                Add(next.Id, depth + 1);
            }
        }

        // A quest whose previous id is not among the given quests counts as a starter, so a chain
        // pointing at a deleted or renamed quest still shows its tail from depth 0.
        foreach (var root in all.Where(q => q.Previous == null || !ids.Contains(q.Previous)))
        {
            Add(root.Id, 0);
        }

        // Anything still unshown can only be reached through a loop, since every chain from a root
        // has been walked. These rows are flagged true so the listing can mark them; they have no
        // indentation because the loop has no start.
        foreach (var quest in all.Where(q => !shown.Contains(q.Id)))
        {
            rows.Add(new QuestChainRow(quest.Id, 0, true));
        }

        return rows;
    }

    /// <summary>The quests a panel shows: the ones the NPC offers, and the ones it turns in (by id, case-sensitive).</summary>
    /// <exception cref="ArgumentNullException">When quests is null.</exception>
    public static (IReadOnlyList<string> Offers, IReadOnlyList<string> TurnIns) QuestsOf(string npcId, IEnumerable<QuestDto> quests)
    {
        ArgumentNullException.ThrowIfNull(quests);
        // Both lists are in ordinal id order. Ids are matched with ==, so the match is
        // case-sensitive, and a quest given and turned in at the same NPC appears in both lists.
        var all = quests.OrderBy(q => q.Id, StringComparer.Ordinal).ToArray();
        return (all.Where(q => q.Giver == npcId).Select(q => q.Id).ToArray(),
            all.Where(q => q.TurnIn == npcId).Select(q => q.Id).ToArray());
    }

    /// <summary>The quest's problems (the validator's, with the chain loop spelled out), or empty.</summary>
    /// <exception cref="ArgumentNullException">When an argument is null.</exception>
    public static IReadOnlyList<string> Problems(QuestDto quest, QuestReferences refs, IEnumerable<QuestDto> others)
    {
        ArgumentNullException.ThrowIfNull(quest);
        ArgumentNullException.ThrowIfNull(others);
        // The validator's list is copied so the loop message can be appended without changing what
        // the validator returned.
        var problems = new List<string>(QuestValidator.Problems(quest, refs).ToList());
        // ToDictionary throws on a duplicate id among the others. The edited quest is left out
        // here and written back on the next line, so its unsaved Previous is the one the loop
        // check follows, not the stored copy.
        var previousById = others.Where(q => q.Id != quest.Id)
            .ToDictionary(static q => q.Id, static q => q.Previous, StringComparer.Ordinal);
        previousById[quest.Id] = quest.Previous;
        // The loop is looked for starting from this quest only, so a loop elsewhere in the chain
        // that this quest merely leads into is reported by the quests in that loop, not here.
        var loop = QuestValidator.LoopFrom(quest.Id, previousById);
        if (loop is not null)
        {
            problems.Add("the chain loops: " + string.Join(" -> ", loop) + '.');
        }

        return problems;
    }
}

/// <summary>Which item list of a quest; the editor applies the shared list handling to whichever is shown.</summary>
public enum QuestItemList
{
    /// <summary>The couriered items.</summary>
    Provided,
    /// <summary>The always-granted reward items.</summary>
    Rewards,
    /// <summary>The pick-one reward items.</summary>
    RewardChoices,
}
