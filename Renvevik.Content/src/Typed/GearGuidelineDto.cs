using System.Text.Json.Serialization;

namespace Renvevik.Content.Typed;

/// <summary>
/// The single item power guideline: the flat weapon-DPS and attribute curves
/// by item level, plus the per-slot, per-quality and guard multipliers.
/// </summary>
public sealed record GearGuidelineDto
{
    /// <summary>
    /// Tenths fixed point: a value of 125 means 12.5 DPS at the curve's base.
    /// </summary>
    public required int WeaponDpsBaseTenths { get; init; }
    public required int WeaponDpsTenthsPerLevel { get; init; }
    /// <summary>
    /// Percent of the curve a caster weapon (spellfocus/arcane source) carries.
    /// </summary>
    public required int CasterWeaponPercent { get; init; }
    /// <summary>
    /// Percent of the curve a two-handed martial weapon carries — it sits on
    /// top of the source scaling (greatsword over longsword).
    /// </summary>
    public required int GreatWeaponPercent { get; init; }
    /// <summary>
    /// Plus/minus percent a weapon's damage varies from the curve by its
    /// authored position in the level bucket.
    /// </summary>
    public required int WeaponSpreadPercent { get; init; }
    /// <summary>
    /// Hundredths fixed point: 150 adds 1.5 attribute points per item level.
    /// </summary>
    public required int StatHundredthsPerLevel { get; init; }
    /// <summary>
    /// Slot, quality and guard percents multiply the curve, so 100 leaves a value unchanged.
    /// </summary>
    public required GearSlotPercentDto SlotPercent { get; init; }
    public required GearQualityPercentDto QualityPercent { get; init; }
    public required GearGuardPercentDto GuardPercent { get; init; }
    /// <summary>
    /// Vendor price in copper per item-level squared (times the quality
    /// multiplier); weapons double it.
    /// </summary>
    public required int PriceCopperPerLevelSquared { get; init; }

    /// <summary>
    /// A later guideline band. Only emitted when set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public GearGuidelineLaterDto? Later { get; init; }
}

/// <summary>
/// One later-level band of the item guideline: its own curve slopes applying
/// from <c>FromLevel</c>, with optional heart percents per weight class.
/// </summary>
public sealed record GearGuidelineLaterDto
{
    /// <summary>
    /// From this item level on, these slopes replace the base slopes.
    /// </summary>
    public required int FromLevel { get; init; }
    /// <summary>
    /// Tenths per level, like the base slope, so the same unit scaling applies.
    /// </summary>
    public required int WeaponDpsTenthsPerLevel { get; init; }
    public required int StatHundredthsPerLevel { get; init; }
    /// <summary>
    /// Left out of the JSON when null, so a band without heart percents round-trips without the
    /// key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public GearHeartPercentDto? HeartPercent { get; init; }
}

/// <summary>
/// Heart percent per item-weight class.
/// </summary>
public sealed record GearHeartPercentDto
{
    public required int Light { get; init; }
    public required int Medium { get; init; }
    public required int Heavy { get; init; }
}
