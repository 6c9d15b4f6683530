using System.Collections.Generic;

namespace Renvevik.Content.Typed;

/// <summary>The quest rewards, as round divisors of a level's roll.</summary>
public sealed record QuestProgressionDto
{
    /// <summary>The divisor of the level's quest-copper roll at the cap (an eighth at level 1, eased into between).</summary>
    public required int CopperPerXpPercentAtMaxLevel { get; init; }
    /// <summary>The experience a quest is worth as a percentage of a kill cost for that level, by how many levels it sits below the character's.</summary>
    public required IReadOnlyList<int> XpPercentByLevelsBelow { get; init; }
}
