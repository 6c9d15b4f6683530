using System.Text.Json.Serialization;

namespace Renvevik.Content.Typed;

/// <summary>The later plateau, reached past the planned region.</summary>
public sealed record LaterPlateauDto
{
    /// <summary>The level the later plateau begins; the base value holds at and below it.</summary>
    public required int FromLevel { get; init; }

    /// <summary>The kills-worth the later plateau holds.</summary>
    public required int KillsWorth { get; init; }
}
