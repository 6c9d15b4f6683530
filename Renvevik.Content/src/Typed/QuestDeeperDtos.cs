using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renvevik.Content.Typed;

/// <summary>
/// Deeper sub-objects of a quest, modeled by hand. Every listed field is typed. Optional
/// reward lists are left out when written if they hold their default value.
/// </summary>
public sealed record QuestObjectiveDto
{
    /// <summary>
    /// Required members must be present when read, or System.Text.Json throws during
    /// deserialization.
    /// </summary>
    public required string Kind { get; init; }
    public required string Target { get; init; }
    public required int Count { get; init; }
}

public sealed record QuestItemDto
{
    public required string Item { get; init; }
    public required int Count { get; init; }
}

public sealed record QuestRewardsDto
{
    public required int Xp { get; init; }
    public required int Money { get; init; }
    /// <summary>
    /// Left out on write only when null. An empty list is not the default value, so it is still
    /// written as [].
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public IReadOnlyList<QuestItemDto>? Items { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public IReadOnlyList<QuestItemDto>? Choices { get; init; }
}
