using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// One claimant's standing in its class's talent tree, together with the question of what
/// a client would ask of it next.
/// </summary>
/// <remarks>
/// Rebuilt from a snapshot's ranks plus the content, so the terminal and the GUI share one
/// reading of what is spent, what is left and what is open.
/// </remarks>
public sealed record TalentsView(
    TalentTreeDef Tree,
    byte[] Ranks,
    int Level,
    int Points,
    long RespecPrice,
    TalentResetKind RespecKind,
    ProgressionDef Progression) {
    /// <summary>Points already spent across the whole tree.</summary>
    public int Spent => TalentRules.Spent(Ranks);

    /// <summary>Points left to spend (never negative).</summary>
    public int PointsLeft => Math.Max(0, Points - Spent);

    /// <summary>The claimant's rank in one talent (0 for unknown or unlisted ids).</summary>
    public int RankOf(int number)
        => number >= 1 && number < Ranks.Length ? Ranks[number] : 0;

    /// <summary>Points spent within one tab.</summary>
    public int SpentInPath(int path) => TalentRules.SpentInPath(Tree, Ranks, path);

    /// <summary>
    /// Whether the engine would accept a spend on this talent, and the refusal reason when
    /// not.
    /// </summary>
    public TalentFailure? CanSpend(int number)
        => TalentRules.CanSpend(Tree, Ranks, number, Level, Progression);

    /// <summary>Whether a tab's tier is open (enough points spent in the tab).</summary>
    public bool IsOpen(int path, int tier) => SpentInPath(path) >= TalentRules.PointsToOpen(tier);

    /// <summary>Highest tier in the tree (0 when it lists no talents).</summary>
    public int Tiers => Tree.All.Count != 0
        ? Tree.All.Max(t => t.Tier)
        : 0;
}
