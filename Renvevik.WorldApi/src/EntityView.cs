using System.Numerics;

namespace Renvevik.WorldApi;

/// <summary>
/// One entity as a client renders it: the shared id and kind, where it stands and faces,
/// and how it ended up looking.
/// </summary>
public readonly record struct EntityView(
    int Id,
    Renvevik.Sim.EntityKind Kind,
    Vector3 Position,
    float Facing,
    int Health,
    int MaxHealth,
    bool IsDead,
    bool IsGrounded = true,
    int Level = 1,
    string? Name = null,
    int CastAbility = 0,
    float CastProgress = 0f,
    int Faction = 0,
    bool IsPvpFlagged = false,
    bool IsCompanion = false)
{
    public bool IsCasting => CastAbility != 0;

    /// <summary>
    /// A max health of zero or less gives 0, so there is no division by zero, and the result is
    /// clamped to 0..1 even when health goes past the max.
    /// </summary>
    public float HealthFraction => MaxHealth <= 0 ? 0f : Math.Clamp((float)Health / MaxHealth, 0f, 1f);
}
