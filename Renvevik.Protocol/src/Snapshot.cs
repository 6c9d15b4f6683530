using MessagePack;
using Renvevik.Sim;

namespace Renvevik.Protocol;

/// <summary>
/// What a server sends each tick: the player's own state relative to the last input it applied,
/// plus every other entity within that player's interest set, and the selected target's detail.
/// </summary>
[MessagePackObject]
public sealed class Snapshot
{
    /// <summary>The server's current tick (wire key 0).</summary>
    [Key(0)] public long Tick { get; set; }

    /// <summary>The last input sequence the server applied; the client replays inputs after it.</summary>
    [Key(1)] public uint LastAppliedSequence { get; set; }

    /// <summary>The receiving player's own state (wire key 2).</summary>
    [Key(2)] public SelfState Self { get; set; } = new();

    /// <summary>Other entities within the interest set (wire key 3).</summary>
    [Key(3)] public EntityState[] Others { get; set; } = [];

    /// <summary>The selected target's detail, null when none (wire key 4).</summary>
    [Key(4)] public TargetInfo? Target { get; set; }
}

/// <summary>
/// The player's own authoritative state. Velocity here is also the client's prediction correction
/// input.
/// </summary>
[MessagePackObject]
public sealed class SelfState
{
    /// <summary>Server entity id (wire key 0).</summary>
    [Key(0)] public int Id { get; set; }

    /// <summary>Authoritative position X (wire key 1).</summary>
    [Key(1)] public float X { get; set; }
    /// <summary>Authoritative position Y (wire key 2).</summary>
    [Key(2)] public float Y { get; set; }
    /// <summary>Authoritative position Z (wire key 3).</summary>
    [Key(3)] public float Z { get; set; }

    /// <summary>Velocity X — the client's prediction-correction input (wire key 4).</summary>
    [Key(4)] public float VelocityX { get; set; }
    /// <summary>Velocity Y — the client's prediction-correction input (wire key 5).</summary>
    [Key(5)] public float VelocityY { get; set; }
    /// <summary>Velocity Z — the client's prediction-correction input (wire key 6).</summary>
    [Key(6)] public float VelocityZ { get; set; }
    /// <summary>Facing (wire key 7).</summary>
    [Key(7)] public float Facing { get; set; }

    /// <summary>Current health (wire key 8).</summary>
    [Key(8)] public int Health { get; set; }
    /// <summary>Maximum health (wire key 9).</summary>
    [Key(9)] public int MaxHealth { get; set; }
    /// <summary>Informational flags (wire key 10).</summary>
    [Key(10)] public EntityFlags Flags { get; set; }
    /// <summary>Selected target, -1 for none (wire key 11).</summary>
    [Key(11)] public int TargetId { get; set; }

    /// <summary>
    /// Resets after a realm switch or node handoff (wire key 12).
    /// </summary>
    [Key(12)] public int ResetCounter { get; set; }

    /// <summary>The character's level (wire key 13).</summary>
    [Key(13)] public int Level { get; set; }

    /// <summary>Experience (wire key 14).</summary>
    [Key(14)] public int Xp { get; set; }

    /// <summary>Regenerating secondary power (wire key 15).</summary>
    [Key(15)] public int Resource { get; set; }

    /// <summary>The pool's maximum (wire key 16) — the roof the regeneration fills to.</summary>
    [Key(16)] public int MaxResource { get; set; }

    /// <summary>The tick the global cooldown ends (wire key 17, 0 = closed).</summary>
    [Key(17)] public long GcdEndsTick { get; set; }

    /// <summary>The player's live auras, debuffs included (wire key 18).</summary>
    [Key(18)] public WireAura[] Auras { get; set; } = [];

    /// <summary>The one ability being cast, server ability number, -1 if none (wire key 19).</summary>
    [Key(19)] public int CastAbility { get; set; }

    /// <summary>The world tick the cast started, -1 if none (wire key 20).</summary>
    [Key(20)] public long CastStartTick { get; set; }

    /// <summary>The world tick the cast fires, -1 if none (wire key 21).</summary>
    [Key(21)] public long CastEndTick { get; set; }

    /// <summary>Ticks of release still owed to a finished channel (wire key 22).</summary>
    [Key(22)] public int ReleaseTicksLeft { get; set; }

    /// <summary>The id a resurrection is raising this body from, -1 = not raising (wire key 23).</summary>
    [Key(23)] public int RaiseFromId { get; set; }

    /// <summary>Ticks until this body reverts to the player, 0 = none running (wire key 24).</summary>
    [Key(24)] public int AutoReturnTicksLeft { get; set; }

    /// <summary>The active authored momentum lane, null when idle (wire key 25).</summary>
    [Key(25)] public WireForcedMotion? Forced { get; set; }

    /// <summary>The player's live duel phase, null when not duelling (wire key 26).</summary>
    [Key(26)] public WireDuel? Duel { get; set; }

    /// <summary>The PvP flag toggle, false = off (wire key 27).</summary>
    [Key(27)] public bool PvpToggle { get; set; }

    /// <summary>The PvP flag countdown, 0 = no countdown running (wire key 28).</summary>
    [Key(28)] public int PvpFlagTicksLeft { get; set; }
}
