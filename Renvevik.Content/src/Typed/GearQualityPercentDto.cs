namespace Renvevik.Content.Typed;

/// <summary>
/// Quality multipliers over the shared heart amounts.
/// </summary>
public sealed record GearQualityPercentDto
{
    /// <summary>
    /// Percent multipliers: with 100 for Common and 120 for Rare, a rare item gets 1.2 times the
    /// amount.
    /// </summary>
    public required int Poor { get; init; }
    public required int Common { get; init; }
    public required int Uncommon { get; init; }
    public required int Rare { get; init; }
}
