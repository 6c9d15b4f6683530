namespace Renvevik.Content.Typed;

/// <summary>How a mob's corpse runs out, in simulation ticks: the length is rolled uniformly over the range.</summary>
public sealed record CorpseDto
{
    /// <summary>The shortest a corpse lasts, in ticks.</summary>
    public required int MinTicks { get; init; }
    /// <summary>The longest a corpse lasts, in ticks.</summary>
    public required int MaxTicks { get; init; }
}
