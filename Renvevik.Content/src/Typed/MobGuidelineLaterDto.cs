using System.Text.Json.Serialization;

namespace Renvevik.Content.Typed;

/// <summary>The later plateau's means: the lowered health and hit growth from a level on, when learned from the data.
/// One later band of the mob power guideline: the level it starts at and
/// its per-level health, hit and elite multipliers.
/// </summary>
public sealed record MobGuidelineLaterDto
{
    /// <summary>The level the later plateau begins.
    /// Applies from this level onward; earlier levels keep the base mob guideline slopes.
    /// </summary>
    public required int FromLevel { get; init; }

    /// <summary>A later-plateau mob's extra health per level above 1.</summary>
    public required int HealthPerLevel { get; init; }
    /// <summary>A later-plateau mob's extra hit rating per level above 1, in tenths.</summary>
    public required int HitTenthsPerLevel { get; init; }
    public required int EliteHealthTimesHundredthsPerLevel { get; init; }
    public required int EliteDamagePercentPerLevel { get; init; }
}
