namespace Renvevik.Content.Typed;

/// <summary>What finishing a level at the cap can teach.</summary>
public sealed record TrainingDto
{
    /// <summary>The coin a training offer asks, before the race and class scalars: this times the level squared.</summary>
    public required int CopperPerLevelSquared { get; init; }
}
