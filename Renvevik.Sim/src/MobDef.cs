/*
 * Describes a mob type as a record with its own value equality: Equals compares every property and
 * checks the Abilities list element by element, so separate lists holding the same ids in the same
 * order count as equal.
 */
using System.Collections.Generic;

namespace Renvevik.Sim;

/// <summary>Definition of a mob type: movement, aggro, combat and progression data.</summary>
public sealed record MobDef(
    string Id,
    string Name,
    float MoveSpeed,
    float AggroRadius,
    float LeashDistance,
    CombatStats Combat,
    int Level = 1,
    int XpBase = 50)
{
    /// <summary>Loot table id (null = no drops).</summary>
    public string? LootTableId { get; init; }
    /// <summary>Ability ids this mob knows.</summary>
    public IReadOnlyList<string> Abilities { get; init; } = System.Array.Empty<string>();
    /// <summary>Faction/tag of this mob.</summary>
    public string? FactionId { get; init; }
    /// <summary>Is this a player-summoned companion?</summary>
    public bool IsCompanion { get; init; }

    public bool Equals(MobDef? other)
    {
        return other is not null
            && Id == other.Id
            && Name == other.Name
            && MoveSpeed.Equals(other.MoveSpeed)
            && AggroRadius.Equals(other.AggroRadius)
            && LeashDistance.Equals(other.LeashDistance)
            && Combat == other.Combat
            && Level == other.Level
            && XpBase == other.XpBase
            && LootTableId == other.LootTableId
            && SameList(Abilities, other.Abilities)
            && FactionId == other.FactionId
            && IsCompanion == other.IsCompanion;
    }

    /// <summary>
    /// Lists of different length are unequal; otherwise ids are compared by position and ordinally,
    /// so order and case matter.
    /// </summary>
    private static bool SameList(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        if (left.Count != right.Count)
            return false;
        for (int i = 0; i < left.Count; i++)
        {
            if (!string.Equals(left[i], right[i], System.StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Only Level and XpBase feed the hash, so equal definitions always hash alike; for Level 2 and
    /// XpBase 50 it is 794 ^ 50 = 808.
    /// </summary>
    public override int GetHashCode() => (Level * 397) ^ XpBase;
}
