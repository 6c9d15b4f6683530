using System.Text.Json.Serialization;

namespace Renvevik.Content.Typed;

/// <summary>The mob-sizing guideline: a typical regular mob's health and hit baselines and per-level growth, and the elite multipliers.</summary>
public sealed record MobGuidelineDto
{
    /// <summary>A regular mob's base health at level 1.</summary>
    public required int HealthBase { get; init; }
    /// <summary>A regular mob's extra health per level above 1.</summary>
    public required int HealthPerLevel { get; init; }
    /// <summary>A regular mob's hit-rating baseline, in tenths.</summary>
    public required int HitBaseTenths { get; init; }
    /// <summary>A regular mob's extra hit rating per level above 1, in tenths.</summary>
    public required int HitTenthsPerLevel { get; init; }

    /// <summary>The elite health multiplier, in whole times (3 = threefold).</summary>
    public required int EliteHealthTimes { get; init; }
    /// <summary>The elite damage multiplier, in percent (150 = one-and-a-half times).</summary>
    public required int EliteDamagePercent { get; init; }

    /// <summary>The later-plateau means, if any.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public MobGuidelineLaterDto? Later { get; init; }
}
