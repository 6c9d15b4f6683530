/*
 * Sealed, immutable records hold game tuning values and placement data, with percentages and
 * tenths as ints and positions as floats. Spawn and prop entries share GroundPointDto for
 * position. Every property except HeightOffset is required, so it must be set when an instance is
 * built.
 */
using System.Text.Json.Serialization;

namespace Renvevik.Content.Typed;

public sealed record GearGuardPercentDto
{
    public required int Light { get; init; }
    public required int Medium { get; init; }
    public required int Heavy { get; init; }
}

public sealed record OutOfCombatDto
{
    public required int HealthPercentPerSecond { get; init; }
    public required int ResourcePercentPerSecond { get; init; }
}

public sealed record LevelDifferenceDto
{
    public required int AbovePercentPerLevel { get; init; }
    public required int AboveMaxPercent { get; init; }
    public required int BelowPercentPerLevel { get; init; }
    public required int GrayLevelsBelow { get; init; }
    public required int OrangeLevelsAbove { get; init; }
    public required int RedLevelsAbove { get; init; }
}

public sealed record StatFormulasDto
{
    public required int HealthBase { get; init; }
    public required int HealthPerHeart { get; init; }
    public required int BrawnPerDamageSecond { get; init; }
    public required int CritBaseTenths { get; init; }
    public required int CritTenthsPerGrace { get; init; }
    public required int GuardBase { get; init; }
    public required int GuardPerAttackerLevel { get; init; }
}

/// <summary>
/// As records, two spawns are equal when Id, Mob and Position all match, and Position is compared
/// by its X and Z values.
/// </summary>
public sealed record MobSpawnDto
{
    public required string Id { get; init; }
    public required string Mob { get; init; }
    public required GroundPointDto Position { get; init; }
}

public sealed record PropPlacementDto
{
    public required string Id { get; init; }
    public required string Prop { get; init; }
    public required GroundPointDto Position { get; init; }
    public required float RotationDeg { get; init; }
    public required float Scale { get; init; }
    /// <summary>
    /// Serialization leaves HeightOffset out while it is 0, and input that omits it keeps the
    /// default 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public float HeightOffset { get; init; } = 0f;
}

/// <summary>
/// Holds only X and Z.
/// </summary>
public sealed record GroundPointDto
{
    public required float X { get; init; }
    public required float Z { get; init; }
}
