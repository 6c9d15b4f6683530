namespace Renvevik.Content.Typed;

/// <summary>
/// Slot multipliers: each slot's percent share of the guideline curve.
/// </summary>
public sealed record GearSlotPercentDto
{
    /// <summary>
    /// Percent of the curve, so 100 gives a slot the full curve value and 50 half of it.
    /// </summary>
    public required int Weapon { get; init; }
    public required int OffHand { get; init; }
    public required int Head { get; init; }
    public required int Chest { get; init; }
    public required int Legs { get; init; }
    public required int Feet { get; init; }
}
