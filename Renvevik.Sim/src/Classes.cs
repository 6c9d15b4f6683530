/*
 * Computes a class's stats for a level from base stats plus per-level gains stored in tenths, and
 * finds the class's ability offers by id. StatsAt applies one gain rate up to LaterGain.FromLevel
 * and a second rate beyond it, adding the two parts with the + operator.
 */
using System;
using System.Collections.Generic;

namespace Renvevik.Sim;

public readonly record struct StatBlock(int Brawn, int Grace, int Heart, int Wits)
{
    public static StatBlock operator +(StatBlock a, StatBlock b) =>
        new(a.Brawn + b.Brawn, a.Grace + b.Grace, a.Heart + b.Heart, a.Wits + b.Wits);

    /// <summary>
    /// Gains are multiplied by whole steps before dividing by 10, so fractions carry across levels:
    /// 15 tenths at level 5 is 4 steps, giving 60 / 10 = 6.
    /// </summary>
    public static StatBlock AtLevel(StatBlock baseStats, StatBlock gainTenthsPerLevel, int level)
    {
        // Level 1 and below add nothing, so base stats are returned.
        var steps = Math.Max(0, level - 1);
        return new StatBlock(
            baseStats.Brawn + gainTenthsPerLevel.Brawn * steps / 10,
            baseStats.Grace + gainTenthsPerLevel.Grace * steps / 10,
            baseStats.Heart + gainTenthsPerLevel.Heart * steps / 10,
            baseStats.Wits + gainTenthsPerLevel.Wits * steps / 10);
    }
}

public sealed record LaterGainDef(int FromLevel, StatBlock GainTenthsPerLevel);

public sealed record ClassDef(
    string Id,
    string Name,
    StatBlock BaseStats,
    StatBlock GainTenthsPerLevel)
{
    public ResourceDef? Resource { get; init; }
    public IReadOnlyList<ClassAbilityDef> Abilities { get; init; } = Array.Empty<ClassAbilityDef>();
    public IReadOnlyList<StartingItemDef> StartingItems { get; init; } = Array.Empty<StartingItemDef>();
    public LaterGainDef? LaterGain { get; init; }

    public StatBlock StatsAt(int level)
    {
        var gain = LaterGain;
        if (gain is null || level <= gain.FromLevel)
        {
            return StatBlock.AtLevel(BaseStats, GainTenthsPerLevel, level);
        }

        var earlyLevel = gain.FromLevel;
        var laterSteps = level - earlyLevel;
        var later = gain.GainTenthsPerLevel;
        // Past FromLevel, the later rate counts only the extra levels; FromLevel 10 and level 13
        // give 9 early steps plus 3 later steps, each divided by 10 separately.
        return StatBlock.AtLevel(BaseStats, GainTenthsPerLevel, earlyLevel) + new StatBlock(
            later.Brawn * laterSteps / 10,
            later.Grace * laterSteps / 10,
            later.Heart * laterSteps / 10,
            later.Wits * laterSteps / 10);
    }

    /// <summary>
    /// Returns the first offer matching by ordinal (case-sensitive) comparison, or null.
    /// </summary>
    public ClassAbilityDef? FindAbility(string abilityId)
    {
        foreach (var offer in Abilities)
        {
            if (string.Equals(offer.AbilityId, abilityId, StringComparison.Ordinal))
            {
                return offer;
            }
        }

        return null;
    }
}
