using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renvevik.Content.Typed;

/// <summary>
/// The talent-tree sub-object model, modeled by hand. The identity members (path `id`,
/// talent `id`) are required members.
/// </summary>
public sealed record TalentTreeDto
{
    public required string Id { get; init; }
    public required int Version { get; init; }
    public required IReadOnlyList<TalentPathDto> Paths { get; init; }
}

public sealed record TalentPathDto
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required IReadOnlyList<TalentDto> Talents { get; init; }
}

/// <summary>
/// One talent node. It may carry a passive (`passive`), a `changes` array, or both.
/// `requires`/`unlocks` are optional edges to other talents.
/// </summary>
public sealed record TalentDto
{
    /// <summary>
    /// Required members must be present when read, or deserialization throws.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required int Tier { get; init; }
    public required int Ranks { get; init; }
    /// <summary>
    /// Requires and Unlocks each hold one talent id string, not a list. When null, the key is left
    /// out on write.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Requires { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Unlocks { get; init; }
    /// <summary>
    /// Passive and Changes are set independently, so a talent may carry either, both or neither.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public TalentPassiveDto? Passive { get; init; }
    /// <summary>
    /// Only null is left out on write. An empty Changes list is still written as [].
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public IReadOnlyList<TalentChangeDto>? Changes { get; init; }
}

public sealed record TalentPassiveDto
{
    public required string Stat { get; init; }
    public required int PercentPerRank { get; init; }
}

public sealed record TalentChangeDto
{
    public required string Ability { get; init; }
    /// <summary>
    /// Number is a string rather than a numeric type, while PerRank is an int.
    /// </summary>
    public required string Number { get; init; }
    public required int PerRank { get; init; }
}
