using System;
using System.Numerics;

namespace Renvevik.Sim;

/// <summary>
/// Read-only view of an entity for the renderer and UI.
/// Owners build this — the renderer draws from it and never holds a live reference.
/// </summary>
public readonly record struct EntitySnapshot(
    int Id,
    EntityKind Kind,
    Vector3 Position,
    Vector3 Velocity,
    float Facing,
    int Health,
    int MaxHealth,
    bool IsDead,
    int TargetId,
    bool AutoAttacking,
    MobState MobState,
    int SwingTicksLeft,
    bool IsGrounded,
    Vector3 Home,
    int RespawnTicksLeft,
    string MobId,
    bool JumpHeld = false,
    int Level = 1,
    int Xp = 0,
    bool InCombat = false,
    bool IsStunned = false,
    int Resource = 0,
    int MaxResource = 0,
    long GcdEndsTick = 0,
    int InventoryVersion = -1,    // -1 = no inventory; a changed value = re-query items
    int SheetVersion = 0,         // bumps so the client re-queries the character sheet
    string? NpcId = null,         // non-null on NPC snapshots
    int QuestVersion = 0          // bumps so the quest log re-queries
) {
    /// <summary>Ability id while a cast channels (0 = not casting).</summary>
    public int CastAbility { get; init; }

    /// <summary>Tick the windup began (for the cast bar fill).</summary>
    public long CastStartTick { get; init; }

    /// <summary>Tick the windup ends.</summary>
    public long CastEndTick { get; init; }

    /// <summary>Ticks the windup-release animation still plays after the cast ends.</summary>
    public int ReleaseTicksLeft { get; init; }

    /// <summary>Id of the corpse a Raise-Dead pet rises from.</summary>
    public int RaiseFromId { get; init; }

    /// <summary>Forced vertical-motion state; default (inactive) is a no-op.</summary>
    public ForcedMotionState Forced { get; init; }

    /// <summary>True while airborne in a knock rise/arc.</summary>
    public bool InForcedMotion => Forced.IsActive;

    /// <summary>Faction bitmask. Default 0 = no faction seeded.</summary>
    public int Faction { get; init; }

    /// <summary>Player's persistent PvP toggle.</summary>
    public bool PvpToggle { get; init; }

    /// <summary>Transient PvP flag.</summary>
    public bool PvpFlagged { get; init; }

    /// <summary>Ticks left on the PvP flag countdown.</summary>
    public int PvpFlagTicksLeft { get; init; }

    /// <summary>Whether the entity died in PvP.</summary>
    public bool PvpDeath { get; init; }

    /// <summary>Id of the owning entity.</summary>
    public int OwnerId { get; init; }

    /// <summary>0..1 fraction of a channeled cast's windup elapsed at sim tick
    /// <paramref name="tick"/>.</summary>
    public float CastProgress(long tick) =>
        CastAbility != 0 && CastEndTick > CastStartTick
            ? Math.Clamp((float)(tick - CastStartTick) / (CastEndTick - CastStartTick), 0f, 1f)
            : 0f;
}
