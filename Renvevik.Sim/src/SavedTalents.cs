namespace Renvevik.Sim;

/// <summary>The engine's slice of the host's record (<see langword="docs/talents.md"/>, Save): which tree was spent and how far this character has been here — the clocks the respec discount reads. The rest of the host's document is not its concern.</summary>
public sealed record SavedTalents(
    int TreeVersion,
    IReadOnlyList<SavedTalent> Ranks,
    int RespecStep,
    long PlayedTicks,
    long TicksSinceRespec)
{
    /// <summary>A character this host has never given a tree.</summary>
    public static SavedTalents None { get; } = new(0, [], 0, 0, 0);

    /// <summary>Two records agree when their clocks agree and their ranks match cell by cell.</summary>
    public bool Equals(SavedTalents? other)
    {
        // Clocks and counts are compared first so that records of different length fail fast; the
        // rank list is then walked in order, so the same cells written in a different order do not
        // match.
        if (other is null || TreeVersion != other.TreeVersion || RespecStep != other.RespecStep
            || PlayedTicks != other.PlayedTicks || TicksSinceRespec != other.TicksSinceRespec
            || Ranks.Count != other.Ranks.Count) return false;
        for (int i = 0; i < Ranks.Count; i++)
            if (Ranks[i] != other.Ranks[i]) return false;
        return true;
    }

    /// <summary>
    /// Only the version, the cell count and the step are hashed, so records differing in ranks or
    /// clocks may share a hash; that is allowed, because equal records always agree on these three.
    /// </summary>
    public override int GetHashCode() => TreeVersion ^ Ranks.Count ^ RespecStep;
}

/// <summary>One written rank-cell: the host's id, the rank spent there.</summary>
public readonly record struct SavedTalent(string TalentId, int Rank);
