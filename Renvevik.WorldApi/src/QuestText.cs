using System.Globalization;
using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// The quest surface's prose: the reason a turn-in was refused, an objective's progress, the
/// rewards an offer shows, and the small marks above a head and beside a title.
/// </summary>
/// <remarks>
/// Kept apart from <see cref="ItemText"/> and the rest because this is the first slice whose
/// ids name a <i>failure</i> rather than an item, and the words are the client's half: this
/// table is the only place that changes when they do.
/// </remarks>
public static class QuestText {
    /// <summary>What a refusal is saying to the player, as the log prints it red.</summary>
    public static string Refusal(QuestFailure reason) => reason switch {
        QuestFailure.NotThere => "They don't have that quest for you.",
        QuestFailure.TooFar => "You are too far away.",
        QuestFailure.Dead => "You can't do that while you are dead.",
        QuestFailure.LevelTooLow => "Your level is too low for that quest.",
        QuestFailure.NeedPreviousQuest => "You must finish another quest first.",
        QuestFailure.AlreadyDone => "You have already finished that quest.",
        QuestFailure.AlreadyOnQuest => "You are already on that quest.",
        QuestFailure.LogFull => "Your quest log is full (25 quests).",
        QuestFailure.NotOnQuest => "That quest isn't in your log.",
        QuestFailure.NotDone => "That quest isn't done yet.",
        QuestFailure.BagsFull => "Your bags are full.",
        QuestFailure.ChooseReward => "Choose a reward first.",
        QuestFailure.PurseFull => "Your purse can't hold any more money.",
        _ => string.Empty,
    };

    /// <summary>The detail view's objective lines, with each one's progress against its need.</summary>
    public static IReadOnlyList<ObjectiveLine> Objectives(SimContent content, QuestDef quest,
            QuestEntryView? entry, InventoryView? inventory) {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(quest);
        Func<int, long> count = QuestTracker.CountOf(inventory);
        List<ObjectiveLine> result = new(quest.Objectives.Count);
        for (int i = 0; i < quest.Objectives.Count; i++) {
            QuestObjectiveDef objective = quest.Objectives[i];
            // An entry whose count list is shorter than the objectives reads as zero for the
            // missing ones rather than throwing.
            int had = entry is not null && i < entry.Counts.Count ? entry.Counts[i] : 0;
            // With no log entry the quest isn't taken, so progress shows as zero even if the bags
            // already hold the items.
            int progress = entry is null ? 0 : QuestRules.Progress(content, quest, i, had, count);
            // Unknown mobs, items or NPCs fall back to the raw target id, so a line always has a
            // subject; every kind other than Kill and Collect is treated as a talk objective.
            string subject = objective.Kind switch {
                QuestObjectiveKind.Kill => (content.FindMob(objective.TargetId)?.Name ?? objective.TargetId) + " slain",
                QuestObjectiveKind.Collect => content.ItemByNumber(content.ItemNumber(objective.TargetId))?.Name
                    ?? objective.TargetId,
                _ => "Talk to " + (content.FindNpc(objective.TargetId)?.Name ?? objective.TargetId),
            };
            // Invariant formatting keeps the digits the same on every client culture, for example
            // "Wolf slain: 3/8".
            string text = FormattableString.Invariant($"{subject}: {progress}/{objective.Count}");
            // The line counts as met once progress reaches the need; progress above the need still
            // counts as met.
            result.Add(new ObjectiveLine(text, progress >= objective.Count));
        }
        return result;
    }

    /// <summary>Every need met, checked directly (no <c>SMSG_QUESTUPDATE_COMPLETE</c> arrives).</summary>
    public static bool IsDone(SimContent content, QuestEntryView entry, InventoryView? inventory) {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(entry);
        // A quest number missing from the content is reported as not done rather than throwing.
        QuestDef? quest = content.QuestByNumber(entry.Quest);
        return quest is not null && QuestRules.IsDone(content, quest, entry.Counts,
            QuestTracker.CountOf(inventory));
    }

    /// <summary>What a quest will give on turn-in, for its offer pane: XP then money.</summary>
    public static string Rewards(SimContent content, QuestDef quest, int level) {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(quest);
        (int xp, long copper) = QuestRules.XpReward(content, quest, level);
        // The quest's fixed money and any copper the XP rule yields are shown as one sum.
        long money = quest.RewardMoney + copper;
        List<string> bits = [];
        // Zero parts are left out, so a quest with neither XP nor money gives an empty string
        // rather than "0 XP".
        if (xp > 0) {
            // N0 with the invariant culture groups thousands with commas, for example 12,500 XP.
            bits.Add(string.Create(CultureInfo.InvariantCulture, $"{xp:N0} XP"));
        }
        if (money > 0) {
            bits.Add(ItemText.Money(money));
        }
        return string.Join(", ", bits);
    }

    /// <summary>The log line a clean finish is flavoured as, once a body accepts the thanks.</summary>
    public static string Done(QuestDef quest) {
        ArgumentNullException.ThrowIfNull(quest);
        return quest.Name + ": done";
    }

    /// <summary>The glyph a client floats above a head, as text; empty when there is no mark.</summary>
    public static string MarkerGlyph(QuestMarker marker) => marker switch {
        QuestMarker.Available or QuestMarker.AvailableLow => "!",
        QuestMarker.ReadyToTurnIn or QuestMarker.InProgress => "?",
        _ => string.Empty,
    };
}
