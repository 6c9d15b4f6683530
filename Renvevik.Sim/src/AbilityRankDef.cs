namespace Renvevik.Sim;

/// <summary>
/// One rank of an ability's ladder: the class level it is trained at, its price, the changes
/// from the rank below, and — once materialized by <see cref="AbilityDef.WithRanks"/> — the
/// finished ability.
/// </summary>
public sealed record AbilityRankDef(int Level, long Price, AbilityRankChanges Changes)
{
    /// <summary>The finished ability for this rank, set when the ladder is built.</summary>
    public AbilityDef? Ability { get; init; }
}
