using System.Numerics;

namespace Renvevik.Sim;

/// <summary>Quest rules: accept checks, objective progress, and rewards, all in ordinal numbers.</summary>
public static class QuestRules
{
    /// <summary>
    /// Accept fails with LogFull once the log holds this many entries.
    /// </summary>
    public const int MaxLog = 25;
    public const int MaxObjectives = 8;
    public const int MaxRewardItems = 6;
    public const int MaxCount = 100;

    /// <summary>Checks in order: unknown quest, already completed, in the log, prerequisite completed, level,
    /// room in the log.</summary>
    public static QuestFailure? CanAccept(SimContent content, int quest, int level, QuestLogView log)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(log);
        var def = content.QuestByNumber(quest);
        if (def is null)
            return QuestFailure.NotThere;
        // Completion is checked before the log, so a finished quest reports AlreadyDone rather than
        // AlreadyOnQuest.
        if (log.IsCompleted(quest))
            return QuestFailure.AlreadyDone;
        if (log.Find(quest) is not null)
            return QuestFailure.AlreadyOnQuest;
        // The prerequisite is resolved to its number here; only a completed prerequisite passes,
        // so one still in the log fails.
        if (def.PreviousQuestId is not null && !log.IsCompleted(content.QuestNumber(def.PreviousQuestId)))
            return QuestFailure.NeedPreviousQuest;
        if (level < def.MinLevel)
            return QuestFailure.LevelTooLow;
        // Room is checked last, which lets AtNpc tell a log-full quest apart from every other
        // refusal.
        if (log.Entries.Count >= MaxLog)
            return QuestFailure.LogFull;
        return null;
    }

    /// <summary>One objective's progress: kills only grow because kills happened, collections refresh every
    /// tick, clamped to the target (over-collection never marks ready).</summary>
    public static int Progress(SimContent content, QuestDef quest, int index, int stored,
        Func<int, long> countOf)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(quest);
        ArgumentNullException.ThrowIfNull(countOf);
        // Index must be within the quest's objectives; out of range throws.
        var objective = quest.Objectives[index];
        // Collect objectives ignore the stored value and read the live count, so dropping items
        // lowers progress again.
        var raw = objective.Kind == QuestObjectiveKind.Collect
            ? countOf(content.ItemNumber(objective.TargetId))
            : stored;
        // Clamped to 0..Count: holding 7 of a 5-item target reports 5.
        return (int)Math.Clamp(raw, 0, objective.Count);
    }

    /// <summary>Every objective at its count (a quest with no objectives is always deliverable).</summary>
    public static bool IsDone(SimContent content, QuestDef quest, IReadOnlyList<int> counts,
        Func<int, long> countOf)
    {
        ArgumentNullException.ThrowIfNull(quest);
        ArgumentNullException.ThrowIfNull(counts);
        for (var i = 0; i < quest.Objectives.Count; i++)
            if (Progress(content, quest, i, i < counts.Count ? counts[i] : 0, countOf)
                < quest.Objectives[i].Count)
                return false;
        return true;
    }

    /// <summary>Quest is gray to a character of the given level.</summary>
    public static bool IsLow(SimContent content, QuestDef quest, int level)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(quest);
        return content.Progression.Difficulty(level, quest.Level) == LevelDifficulty.Gray;
    }

    /// <summary>
    /// The quests <paramref name="npcId"/> stands for, each labelled: quests the character holds that turn in
    /// here (ready or in progress), then quests it offers that the character could accept (a full log does
    /// not hide them), marked low when gray. Matching is exact on giverNpcId/turnInNpcId.
    /// </summary>
    public static IReadOnlyList<(int Quest, QuestStanding Standing)> AtNpc(
        SimContent content, string npcId, int level, QuestLogView log, Func<int, long> countOf)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(log);
        var list = new List<(int Quest, QuestStanding Standing)>();
        // A null NPC id yields an empty list rather than matching quests with no giver or turn-in
        // NPC.
        if (npcId is null)
            return list;
        foreach (var entry in log.Entries)
        {
            var def = content.QuestByNumber(entry.Quest);
            if (def is not null && string.Equals(def.TurnInNpcId, npcId, StringComparison.Ordinal))
                list.Add((entry.Quest,
                    IsDone(content, def, entry.Counts, countOf) ? QuestStanding.Ready : QuestStanding.InProgress));
        }
        // Higher standing first; quest number breaks ties.
        list.Sort((a, b) =>
        {
            // Sorts only the turn-in entries; offered quests are appended after and stay in
            // quest-number order.
            return a.Standing != b.Standing ? b.Standing.CompareTo(a.Standing) : a.Quest.CompareTo(b.Quest);
        });
        // Quest numbers are 1-based: number n is Quests[n - 1].
        for (var number = 1; number <= content.Quests.Count; number++)
        {
            var def = content.Quests[number - 1];
            if (!string.Equals(def.GiverNpcId, npcId, StringComparison.Ordinal))
                continue;
            // A full log still shows the offer; every other refusal hides it.
            if (CanAccept(content, number, level, log) is not (null or QuestFailure.LogFull))
                continue;
            list.Add((number, IsLow(content, def, level) ? QuestStanding.AvailableLow : QuestStanding.Available));
        }
        return list;
    }

    /// <summary>The strongest indicator over <see cref="AtNpc"/>'s standings (for the nameplate icon).</summary>
    public static QuestMarker MarkerFor(
        SimContent content, string npcId, int level, QuestLogView log, Func<int, long> countOf)
    {
        var best = QuestMarker.None;
        foreach (var offering in AtNpc(content, npcId, level, log, countOf))
        {
            var marker = offering.Standing switch
            {
                QuestStanding.Ready => QuestMarker.ReadyToTurnIn,
                QuestStanding.Available => QuestMarker.Available,
                QuestStanding.AvailableLow => QuestMarker.AvailableLow,
                _ => QuestMarker.InProgress,
            };
            // Strictly greater, so among equal ranks the first seen stays.
            best = Rank(marker) > Rank(best) ? marker : best;
        }
        return best;
    }

    private static int Rank(QuestMarker marker) => marker switch
    {
        QuestMarker.ReadyToTurnIn => 4,
        QuestMarker.Available => 3,
        QuestMarker.AvailableLow => 2,
        QuestMarker.InProgress => 1,
        _ => 0,
    };

    /// <summary>
    /// A quest's quest-kind items: the collect objectives' items and the quest's provided items, as item
    /// numbers, duplicates omitted.
    /// </summary>
    public static IReadOnlyList<int> QuestItemsOf(SimContent content, QuestDef quest)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(quest);
        var items = new List<int>();
        foreach (var objective in quest.Objectives)
            AddQuestItem(content, items, objective.Kind == QuestObjectiveKind.Collect ? objective.TargetId : null);
        foreach (var provided in quest.ProvidedItems)
            AddQuestItem(content, items, provided.ItemId);
        return items;
    }

    private static void AddQuestItem(SimContent content, List<int> items, string? itemId)
    {
        var number = content.ItemNumber(itemId);
        // Only positive numbers are looked up; items of any other kind are skipped, and Contains
        // keeps first-seen order without repeats.
        if (number > 0 && content.ItemByNumber(number).Kind == ItemKind.Quest && !items.Contains(number))
            items.Add(number);
    }

    /// <summary>
    /// Quest experience, or copper in its place at the level cap: below the cap the XP is scaled by the
    /// level difference to the quest (at least 1 when the quest grants any); a capped character takes the
    /// quest's XP as copper through the content rate instead.
    /// </summary>
    public static (int Experience, long Copper) XpReward(SimContent content, QuestDef quest, int level)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(quest);
        // At or above the cap no XP is given; 200 XP at a rate of 50 percent pays 100 copper.
        if (level >= content.Progression.MaxLevel)
            return (0, (long)quest.RewardXp * content.Progression.QuestCopperPerXpPercent / 100);
        var percent = content.Progression.QuestXpPercent(level - quest.Level);
        // Widened to long before multiplying so a large reward times the percent does not overflow
        // int; 150 XP at 10 percent gives 15.
        var xp = (int)((long)quest.RewardXp * percent / 100);
        // A nonzero reward never rounds down to nothing: 5 XP at 10 percent gives 1, not 0.
        return (quest.RewardXp > 0 ? Math.Max(1, xp) : 0, 0);
    }
}
