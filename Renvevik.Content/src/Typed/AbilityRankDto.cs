using System.Text.Json.Serialization;

namespace Renvevik.Content.Typed;

/// <summary>
/// One rank of an ability's stat progression. Fields are optional and
/// interpreted per the ability's Kind: a Heal rank reads Amount/Percent
/// (only one may be set — the validator enforces mutual exclusion); a Shield
/// rank reads Amount + DurationTicks; a Regen rank reads Amount + DurationTicks;
/// a Penalty rank reads Percent + DurationTicks; a ResourceCost / RangeBonus /
/// Threshold rank reads Cost / Bonus / Min,Max respectively. The validator
/// checks the per-ability-shape; UIs / the first-pass sim renderer read
/// whichever fields the kind needs.
/// </summary>
public sealed record AbilityRankDto
{
    /// <summary>
    /// Minimum ability level for this rank to apply (inclusive).
    /// </summary>
    public required int Level { get; init; }

    /// <summary>
    /// Upgrade-point cost to train this rank. 0 is allowed only as an
    /// explicit free-baseline-rank marker (e.g. Guard level 0 Price=0);
    /// the validator rejects Price=0 above rank index 0.
    /// </summary>
    public required int Price { get; init; }

    /// <summary>
    /// Magicka cost at this rank, in stat points (uses the Magicka stat
    /// for the ResourceCost overlay's ability). Kind=ResourceCost reads this.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int? Cost { get; init; }

    /// <summary>
    /// Flat bonus value at this rank. Kind=RangeBonus reads this as the
    /// flat +N range gain for the ability's activation at this rank.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int? Bonus { get; init; }

    /// <summary>
    /// Lower bound for a range-valued stat (Threshold kind; reserved).
    /// Unused by the v1 content set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int? Min { get; init; }

    /// <summary>
    /// Upper bound for a range-valued stat (Threshold kind; reserved).
    /// Unused by the v1 content set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int? Max { get; init; }

    /// <summary>
    /// Defensive-gain percent for defensive-gain rows (reserved for a
    /// future magitek passive). Unused by the v1 content set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int? Gain { get; init; }

    /// <summary>
    /// Duration in ticks (for shield / regen / penalty ranks). Used by
    /// buff-shape abilities (Phasing, Collector's Haste, Warding Rune, etc.)
    /// and aura-effect ranks.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int? DurationTicks { get; init; }

    /// <summary>
    /// Aura-amount provider override for the given magnitude rank. When
    /// set, the aura's amount uses this data-provided value regardless of
    /// which <see cref="AuraEffect.AmountStat"/> the aura declares: an
    /// aura can scale with Willpower, Alacrity, or any other ladder by
    /// just supplying the right per-rank value. Takes precedence over
    /// <see cref="AuraEffect.AmountStat"/> when set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int? AuraAmount { get; init; }

    /// <summary>
    /// Aura-percent provider override for the given magnitude rank.
    /// Percent analogue of <see cref="AuraAmount"/> — takes precedence
    /// over <see cref="AuraEffect.PercentStat"/> when set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int? AuraPercent { get; init; }
}
