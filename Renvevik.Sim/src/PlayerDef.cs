using System.Numerics;
namespace Renvevik.Sim;
/// <summary>
/// A point on the ground plane; height is left out.
/// </summary>
public readonly record struct GroundPoint(float X, float Z);

public sealed record CombatStats(
    int MaxHealth,
    float AttackRange,
    int SwingTimerTicks,
    int DamageMin,
    int DamageMax,
    int RespawnTicks);
/// <summary>
/// Velocity is derived from the authored height: with gravity 20 and height 1.6, velocity is
/// sqrt(64) = 8, and air time is 2·8/20 = 0.8 seconds.
/// </summary>
public sealed record JumpStats(float JumpVelocity, float Gravity, float AirControl)
{
    /// <summary>
    /// Builds jump stats from the authored apex height and gravity, so the authored number is the constant
    /// and the velocity its derivation.
    /// </summary>
    public static JumpStats FromHeight(float jumpHeight, float gravity, float airControl) =>
        new(MathF.Sqrt(2f * gravity * jumpHeight), gravity, airControl);

    /// <summary>
    /// Apex height delivered, <c>v² / 2g</c>. Equals the authored jump height by construction (within
    /// float rounding).
    /// </summary>
    public float ApexHeight => JumpVelocity * JumpVelocity / (2f * Gravity);
    /// <summary>
    /// Seconds in the air from lift-off to touchdown, <c>2·v / g</c>.
    /// </summary>
    public float AirTimeSeconds => 2f * JumpVelocity / Gravity;
}

/// <param name="ClassId">The authored class id; null for a player defined without one.</param>
public sealed record PlayerDef(string Id, float MoveSpeed, string StartZoneId, CombatStats Combat, JumpStats Jump,
    string? ClassId = null)
{
    /// <summary>The default ownership length in seconds.</summary>
    public const int DefaultPvpFlagSeconds = 300;
    public int AutoReturnTicks { get; init; }
    /// <summary>
    /// Defaults to 300 seconds, which is 6000 ticks at 20 ticks per second.
    /// </summary>
    public int PvpFlagSeconds { get; init; } = DefaultPvpFlagSeconds;
    /// <summary>The ownership length in ticks: seconds × 20 ticks per second.</summary>
    public int PvpFlagTicks => PvpFlagSeconds * 20;
}
