/*
 * Declares the content records for player defaults, mobs and factions. The player and mob records
 * share their combat tuning through ICombatDto, so code can read the same fields from either one.
 * Required properties must be set when a record is built. Optional ones are left out of written
 * JSON while they hold their default value.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renvevik.Content.Typed;

// DTOs are the wire shape (strings, kebab-case enum strings, the $kind discriminator for
// NPC behaviors). ContentCompiler converts them to Renvevik.Sim's strongly-typed core type.
// init-only record properties are immutable.

/// <summary>Shared combat-defaults surface (player + mob), tuned to the OSRS-faithful feel.
/// One shared-interface because the tuning vocabulary is identical.</summary>
public interface ICombatDto
{
    /// <summary>
    /// Each implementing record meets these getters with its own required init property of the same
    /// name and type.
    /// </summary>
    string Id { get; }
    float MoveSpeed { get; }
    float AttackRange { get; }
    int SwingTimerTicks { get; }
    int DamageMin { get; }
    int DamageMax { get; }
    int RespawnTicks { get; }
}

/// <summary>
/// Adds start placement and jump physics on top of the shared combat fields.
/// </summary>
public sealed record PlayerDefaultsDto : ICombatDto
{
    public required string Id { get; init; }
    public required float MoveSpeed { get; init; }
    public required string StartZone { get; init; }
    public required string StartClass { get; init; }
    public required float AttackRange { get; init; }
    public required int SwingTimerTicks { get; init; }
    public required int DamageMin { get; init; }
    public required int DamageMax { get; init; }
    public required int RespawnTicks { get; init; }
    /// <summary>
    /// AutoReturnTicks is not required, so input without it reads as 0, and a 0 is dropped again on
    /// write.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int AutoReturnTicks { get; init; }
    /// <summary>Seconds a player stays PvP-flagged after attacking.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int PvpFlagSeconds { get; init; }
    public required float JumpHeight { get; init; }
    public required float Gravity { get; init; }
    public required float AirControl { get; init; }
}

public sealed record MobDto : ICombatDto
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required int Level { get; init; }
    public required int XpBase { get; init; }
    /// <summary>
    /// LootTable, Abilities and Faction stay null when absent, and null values are omitted on
    /// write.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? LootTable { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public IReadOnlyList<string>? Abilities { get; init; }
    public required int MaxHealth { get; init; }
    public required float MoveSpeed { get; init; }
    public required float AggroRadius { get; init; }
    public required float LeashDistance { get; init; }
    public required float AttackRange { get; init; }
    public required int SwingTimerTicks { get; init; }
    public required int DamageMin { get; init; }
    public required int DamageMax { get; init; }
    public required int RespawnTicks { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Faction { get; init; }
}

/// <summary>
/// FactionDto does not implement ICombatDto; it only describes a faction and where its players
/// start.
/// </summary>
public sealed record FactionDto
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required string Capital { get; init; }
    public required string StartArea { get; init; }
    public required string Color { get; init; }
    public required string StartZone { get; init; }
    /// <summary>
    /// StartPosition is a nested object that must be present like the other required members.
    /// </summary>
    public required GroundPointDto StartPosition { get; init; }
    public required float StartFacingDeg { get; init; }
}
