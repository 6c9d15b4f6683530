namespace Renvevik.Content.Typed;

/// <summary>The gaps between the player's level and a mob's, in either direction.</summary>
public sealed record LevelDifferenceDto
{
    /// <summary>The gap above the player's level past which the hit chance stops growing.</summary>
    public required int GreyGap { get; init; }
    /// <summary>The numerator of the fractional rematch experience while a kill is grey.</summary>
    public required int GreyPartialPercent { get; init; }
}
