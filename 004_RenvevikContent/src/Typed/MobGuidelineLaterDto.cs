using System.Text.Json.Serialization;

namespace Renvevik.Content.Typed;

/// <summary>The later plateau's means: the lowered health and hit growth from a level on, when learned from the data.</summary>
public sealed record MobGuidelineLaterDto
{
    /// <summary>The level the later plateau begins.</summary>
    public required int FromLevel { get; init; }

    /// <summary>A later-plateau mob's extra health per level above 1.</summary>
    public required int HealthPerLevel { get; init; }
    /// <summary>A later-plateau mob's extra hit rating per level above 1, in tenths.</summary>
    public required int HitTenthsPerLevel { get; init; }
}
