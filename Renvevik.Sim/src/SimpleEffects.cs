/*
 * Immutable records, each a sealed AbilityEffect subtype holding only its parameters; MoveEffect
 * nests further effects in OnArrival.
 */
using System.Collections.Generic;

namespace Renvevik.Sim;

public sealed record GainResourceEffect(int Amount) : AbilityEffect;
public sealed record StunEffect(int Ticks) : AbilityEffect;
public sealed record SlowEffect(int Percent, int Ticks) : AbilityEffect;
public sealed record RootEffect(int Ticks) : AbilityEffect;
public sealed record RadianceEffect(float Radius) : AbilityEffect;

public sealed record MoveEffect(
    ForcedMotionKind Kind, float Speed, float MaxDistance,
    bool StopAtReach, bool NeedsClearPath,
    IReadOnlyList<AbilityEffect> OnArrival) : AbilityEffect
{
    /// <summary>
    /// Not positional, so it is set through an object initializer and defaults to 0 when omitted.
    /// </summary>
    public float StopDistance { get; init; }
}
