/*
 * Records for the talent progression, weariness and companion content shapes, read through
 * ContentJson's strict options: JSON names are the camelCase property names, an unknown field or a
 * missing required member fails the read, and numbers must be JSON numbers, not quoted strings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Renvevik.Content.Validation;

namespace Renvevik.Content.Typed;

public sealed record TalentProgressionDto
{
    public required int FirstLevel { get; init; }

    /// <summary>
    /// Required and non-nullable, so under RespectNullableAnnotations a JSON null here fails the
    /// read rather than leaving the list null.
    /// </summary>
    public required IReadOnlyList<int> RespecPrices { get; init; }

    public required int RespecDiscountTicks { get; init; }

    public required int FlatRespecBelowLevel { get; init; }

    public required int FlatRespecPrice { get; init; }
}

public sealed record WearinessDto
{
    public required string Id { get; init; }

    public required int StartAfterTicks { get; init; }

    public required int StepTicks { get; init; }

    public required int StepPercent { get; init; }

    public required int FloorPercent { get; init; }

    public required bool Duels { get; init; }

    public required bool Arenas { get; init; }

    /// <summary>
    /// Optional: an absent field leaves it null, and when written a null value is left out.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public WearinessLaterDto? Later { get; init; }
}

public sealed record WearinessLaterDto
{
    public required int FromLevel { get; init; }

    public required int FloorPercent { get; init; }
}

public sealed record CompanionDto
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required int HealthPercent { get; init; }

    public required int DamagePercent { get; init; }

    public required int SwingTimerTicks { get; init; }

    public required float AttackRange { get; init; }

    public required int MoveSpeedPercent { get; init; }

    public required float FollowDistance { get; init; }

    public required float LeashDistance { get; init; }

    public required int GuardPercent { get; init; }

    public required int PvpDamagePercent { get; init; }

    public required int ThreatPercent { get; init; }

    /// <summary>
    /// Nullable and not required, so code using it must handle both an absent field and an explicit
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public IReadOnlyList<string>? Abilities { get; init; }

    public required int Limit { get; init; }

    /// <summary>
    /// Optional: an absent field reads as 0, and 0 is left out when written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int LifetimeTicks { get; init; }

    public required int LostWaitTicks { get; init; }
}
