/*
 * Holds value records for quest progress: QuestEntryView and QuestLogView name quests by int,
 * while SavedQuests and SavedQuest name them by string id. Each record that holds lists overrides
 * Equals to compare list contents element by element in order, because default record equality
 * would compare the list references. Hash codes use only the quest number, id length and list
 * counts, so equal values always hash equally. IsCompleted binary searches Completed, so that list
 * must be sorted ascending.
 */
using System;
using System.Collections.Generic;

namespace Renvevik.Sim;

/// <summary>One accepted quest's progress. Counts run in the quest's Objectives order.</summary>
public sealed record QuestEntryView(int Quest, IReadOnlyList<int> Counts)
{
    public bool Equals(QuestEntryView? other)
    {
        if (other is null || Quest != other.Quest || Counts.Count != other.Counts.Count)
            return false;

        for (var i = 0; i < Counts.Count; i++)
            if (Counts[i] != other.Counts[i]) return false;

        return true;
    }

    /// <summary>
    /// Only Quest and the count length feed the hash; quest 3 with two counts gives 3 ^ 131072, and
    /// entries that differ only in count values collide.
    /// </summary>
    public override int GetHashCode() => Quest ^ (Counts.Count << 16);
}

/// <summary>What the player has begun and finished.</summary>
public sealed record QuestLogView(
    IReadOnlyList<QuestEntryView> Entries,
    IReadOnlyList<int> Completed)
{
    public static QuestLogView Empty { get; } =
        new([], []);

    /// <summary>
    /// A linear scan returns the first entry with a matching Quest, or null when there is none.
    /// </summary>
    public QuestEntryView? Find(int quest)
    {
        foreach (var entry in Entries)
            if (entry.Quest == quest) return entry;
        return null;
    }

    public bool IsCompleted(int quest) => BinarySearch(Completed, quest);

    // IReadOnlyList has no BinarySearch, so this helper finds an int in the sorted completed set.
    private static bool BinarySearch(IReadOnlyList<int> sorted, int value)
    {
        // On an empty list hi starts at -1, so the loop is skipped and false is returned.
        int lo = 0, hi = sorted.Count - 1;
        while (lo <= hi)
        {
            // With lo 0 and hi 4, mid is 2.
            var mid = (lo + hi) >> 1;
            if (sorted[mid] == value) return true;
            if (sorted[mid] < value) lo = mid + 1;
            else hi = mid - 1;
        }
        return false;
    }
}

public sealed record SavedQuests(
    IReadOnlyList<SavedQuest> Entries,
    IReadOnlyList<string> Completed)
{
    public bool Equals(SavedQuests? other)
    {
        if (other is null || Entries.Count != other.Entries.Count ||
            Completed.Count != other.Completed.Count)
            return false;

        for (var i = 0; i < Entries.Count; i++)
            if (!Entries[i].Equals(other.Entries[i])) return false;

        for (var i = 0; i < Completed.Count; i++)
            if (!string.Equals(Completed[i], other.Completed[i], StringComparison.Ordinal)) return false;

        return true;
    }

    public override int GetHashCode() => Entries.Count ^ (Completed.Count << 8);
}

public sealed record SavedQuest(string QuestId, IReadOnlyList<int> Counts)
{
    public bool Equals(SavedQuest? other)
    {
        // The comparison is ordinal, so ids that differ only in case are unequal.
        if (other is null || string.CompareOrdinal(QuestId, other.QuestId) != 0 ||
            Counts.Count != other.Counts.Count)
            return false;

        for (var i = 0; i < Counts.Count; i++)
            if (Counts[i] != other.Counts[i]) return false;

        return true;
    }

    public override int GetHashCode() => QuestId.Length ^ Counts.Count;
}
