namespace Renvevik.Content.Typed;

/// <summary>
/// One later band of the mob power guideline: the level it starts at and
/// its per-level health, hit and elite multipliers.
/// </summary>
public sealed record MobGuidelineLaterDto
{
    /// <summary>
    /// Applies from this level onward; earlier levels keep the base mob guideline slopes.
    /// </summary>
    public required int FromLevel { get; init; }
    public required int HealthPerLevel { get; init; }
    public required int HitTenthsPerLevel { get; init; }
    public required int EliteHealthTimesHundredthsPerLevel { get; init; }
    public required int EliteDamagePercentPerLevel { get; init; }
}
