namespace Renvevik.Content.Typed;

/// <summary>The four statistics (docs/07-progression.md): Brawn, Grace, Heart and Wits.</summary>
public sealed record StatsDto
{
    public required int Brawn { get; init; }
    public required int Grace { get; init; }
    public required int Heart { get; init; }
    public required int Wits { get; init; }
}

/// <summary>Marks a monster as a quest giver.</summary>
public sealed record QuestGiverDto;
