/*
 * Builds a trainer list for a class at a character level, with one row per rank of each offered
 * ability marked Known, Learnable or Later. Rows resolves each offer through SimContent and reads
 * the character's current rank from the knownRank callback. AnyLearnable scans such a list.
 */
using System;
using System.Collections.Generic;

namespace Renvevik.Sim;

public sealed record VendorItemDef(string ItemId, int? Price = null);

public sealed record VendorDef(string Id, IReadOnlyList<VendorItemDef> Items);

public readonly record struct TrainingRow(
    int Ability,
    int Rank,
    int Level,
    long Price,
    TrainingState State);

/// <summary>
/// Pure trainer rules. This intentionally contains no actions.
/// </summary>
public static class TrainerRules
{
    public static IReadOnlyList<TrainingRow> Rows(
        SimContent content, ClassDef cls, int level, Func<int, int> knownRank)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(cls);
        ArgumentNullException.ThrowIfNull(knownRank);

        var rows = new List<TrainingRow>();
        foreach (var offer in cls.Abilities)
        {
            var ability = content.AbilityNumber(offer.AbilityId);
            var def = content.AbilityByNumber(ability);
            // An offer whose ability number has no definition yields no rows.
            if (def is null)
            {
                continue;
            }

            var known = knownRank(ability);
            for (var rank = 1; rank <= def.RankCount; rank++)
            {
                // The ability definition derives the unlock level from the rank and the class
                // offer's level.
                var unlocksAt = def.RankLevel(rank, offer.Level);
                // Only the rank right after the known one can be Learnable, once level reaches its
                // unlock level; with rank 2 known at level 10, rank 3 is Learnable if it unlocks
                // by 10, and ranks 4 and up are Later.
                var state = rank <= known ? TrainingState.Known : rank == known + 1 && level >= unlocksAt
                    ? TrainingState.Learnable
                    : TrainingState.Later;
                rows.Add(new TrainingRow(
                    ability, rank, unlocksAt, def.RankPrice(rank), state));
            }
        }

        return rows;
    }

    public static bool AnyLearnable(IReadOnlyList<TrainingRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        for (var index = 0; index < rows.Count; index++)
        {
            if (rows[index].State == TrainingState.Learnable)
            {
                return true;
            }
        }

        return false;
    }
}
