using MessagePack;
using Renvevik.Sim;

namespace Renvevik.Protocol;

/// <summary>
/// One other entity within a player's interest set.
/// </summary>
[MessagePackObject]
public sealed class EntityState
{
    /// <summary>Server entity id (wire key 0).</summary>
    [Key(0)] public int Id { get; set; }

    /// <summary>The kind of entity (wire key 1).</summary>
    [Key(1)] public EntityKind Kind { get; set; }

    /// <summary>Informational flags (wire key 2).</summary>
    [Key(2)] public EntityFlags Flags { get; set; }

    /// <summary>Fixed-point position X (wire key 3).</summary>
    [Key(3)] public int X { get; set; }
    /// <summary>Fixed-point position Y (wire key 4).</summary>
    [Key(4)] public int Y { get; set; }
    /// <summary>Fixed-point position Z (wire key 5).</summary>
    [Key(5)] public int Z { get; set; }

    /// <summary>Facing as a 256-step fraction of a turn (wire key 6).</summary>
    [Key(6)] public byte Facing { get; set; }

    /// <summary>Current health (wire key 7).</summary>
    [Key(7)] public int Health { get; set; }
    /// <summary>Maximum health (wire key 8).</summary>
    [Key(8)] public int MaxHealth { get; set; }

    /// <summary>
    /// The entity's own target (wire key 9); the client resolves the id among the entities it
    /// holds.
    /// </summary>
    [Key(9)] public int TargetId { get; set; }

    /// <summary>
    /// A mob's behavior state (wire key 10).
    /// </summary>
    [Key(10)] public MobState MobState { get; set; }

    /// <summary>
    /// A mob's catalog index (wire key 11).
    /// </summary>
    [Key(11)] public int MobIndex { get; set; }

    /// <summary>The entity's level (wire key 12).</summary>
    [Key(12)] public int Level { get; set; }

    /// <summary>An NPC's index (wire key 13).</summary>
    [Key(13)] public int NpcIndex { get; set; }

    /// <summary>The entity's current cast ability number, -1 if none (wire key 14).</summary>
    [Key(14)] public int CastAbility { get; set; }

    /// <summary>How far through the cast (wire key 15).</summary>
    [Key(15)] public byte CastProgress { get; set; }

    /// <summary>The entity's faction (wire key 16).</summary>
    [Key(16)] public byte Faction { get; set; }
}
