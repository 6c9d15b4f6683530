/*
 * Immutable records that System.Text.Json fills from content JSON: a monster nests its spawn
 * point, optional size and quest-giver data and names a loot table by string, a loot table holds
 * flat entries plus groups of items, and a quest lists objectives, provided items and rewards.
 * Members marked required must appear in the JSON or deserialization throws a JsonException; the
 * rest fall back to their initializers or type defaults.
 */
using System.Text.Json;

namespace Renvevik.Content.Typed;

/// <summary>
/// JSON DTOs, decoupled from the sim records so that schema evolution
/// is explicit.
/// </summary>

public sealed record MonsterDto
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required int Level { get; init; }
    public required string Ai { get; init; }
    /// <summary>
    /// Defaults to an empty string, so a missing key leaves this non-null.
    /// </summary>
    public string Term { get; init; } = "";
    public bool AntiPlayer { get; init; }
    public required GroundPointDto Spawn { get; init; }
    /// <summary>
    /// These optional stats read as zero when their keys are absent.
    /// </summary>
    public int Hp { get; init; }
    public int Damage { get; init; }
    public float Speed { get; init; }
    public SizeDto? Size { get; init; }
    public string? Mesh { get; init; }
    public bool Hide { get; init; }
    public string? LootTable { get; init; }
    public string? Respawn { get; init; }
    public string? Blueprint { get; init; }
    /// <summary>
    /// Starts as an empty list, so monsters without abilities need no key.
    /// </summary>
    public IReadOnlyList<string> Abilities { get; init; } = [];
    public QuestGiverDto? QuestGiver { get; init; }
}

public sealed record SizeDto
{
    public required float X { get; init; }
    public required float Y { get; init; }
    public required float Z { get; init; }
}

public sealed record LootTableDto
{
    public required string Id { get; init; }
    public required int MoneyMin { get; init; }
    public required int MoneyMax { get; init; }
    public required IReadOnlyList<LootEntryDto> Entries { get; init; }
    public required IReadOnlyList<LootGroupDto> Groups { get; init; }
}

public sealed record LootEntryDto
{
    public required string Item { get; init; }
    public required int Chance { get; init; }
    public required int CountMin { get; init; }
    public required int CountMax { get; init; }

    /// <summary>
    /// With WhenWritingDefault a null Quest is left out when serializing; reading is unaffected.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public string? Quest { get; init; }
}

public sealed record LootGroupDto
{
    /// <summary>
    /// A group has its own Chance, while each item inside it carries a Weight instead.
    /// </summary>
    public required int Chance { get; init; }
    public required IReadOnlyList<LootGroupItemDto> Items { get; init; }
}

public sealed record LootGroupItemDto
{
    public required string Item { get; init; }
    public required int Weight { get; init; }
    public required int CountMin { get; init; }
    public required int CountMax { get; init; }
}

public sealed record QuestDto
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Giver { get; init; }
    public required string TurnIn { get; init; }
    public required int Level { get; init; }
    public required int MinLevel { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public string? Previous { get; init; }

    public required string Summary { get; init; }
    public required string OfferText { get; init; }
    public required string ProgressText { get; init; }
    public required string DoneText { get; init; }
    public required IReadOnlyList<QuestObjectiveDto> Objectives { get; init; }

    /// <summary>
    /// Unlike the required Objectives, Provided may be missing and stays null; null values are
    /// omitted on write.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public IReadOnlyList<QuestItemDto>? Provided { get; init; }

    public required QuestRewardsDto Rewards { get; init; }
}
