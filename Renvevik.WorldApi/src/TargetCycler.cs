using System.Numerics;

namespace Renvevik.WorldApi;

/// <summary>
/// Tab cycling over the world that client and tooling share: the mobs (or players) in
/// range, nearest first, stepping on from the current target and wrapping around.
/// </summary>
public static class TargetCycler
{
    /// <summary>The default cycling range.</summary>
    public const float MaxRange = 40f;

    /// <summary>The next live mob in range after <paramref name="currentTargetId"/>, nearest first; null when none is.</summary>
    public static int? Next(IReadOnlyList<EntityView> entities, int? localPlayerId, int? currentTargetId, float maxRange = MaxRange) =>
        Cycle(entities, localPlayerId, currentTargetId, maxRange, static (e, _) => e.Kind == Renvevik.Sim.EntityKind.Mob && !e.IsDead && !e.IsCompanion);

    /// <summary>The next OTHER player in range after <paramref name="currentTargetId"/>, nearest first: the target the heals take.</summary>
    public static int? NextFriendly(IReadOnlyList<EntityView> entities, int? localPlayerId, int? currentTargetId, float maxRange = MaxRange) =>
        Cycle(entities, localPlayerId, currentTargetId, maxRange, static (e, self) => e.Kind == Renvevik.Sim.EntityKind.Player && e.Id != self);

    private static int? Cycle(IReadOnlyList<EntityView> entities, int? localPlayerId, int? currentTargetId, float maxRange, Func<EntityView, int?, bool> candidate)
    {
        ArgumentNullException.ThrowIfNull(entities);
        // When ids repeat, the last entity with the player's id gives the position.
        Vector3? self = null;
        foreach (var who in entities)
        {
            if (who.Id == localPlayerId)
            {
                self = who.Position;
            }
        }

        // Without the local player among the entities there is no point to measure from, so
        // nothing is picked.
        if (self is not Vector3 from)
        {
            return null;
        }

        // Distance squared with the id as the tie-breaker: equidistant mobs cycle in a fixed order.
        var inRange = new List<(float DistanceSq, int Id)>();
        foreach (var e in entities)
        {
            if (!candidate(e, localPlayerId))
            {
                continue;
            }

            // Height is ignored: range and order use only the horizontal X and Z distance.
            var dx = e.Position.X - from.X;
            var dz = e.Position.Z - from.Z;
            var distanceSq = dx * dx + dz * dz;
            // Comparing squared values saves a square root; a range of 40 means 1600.
            if (distanceSq <= maxRange * maxRange)
            {
                inRange.Add((distanceSq, e.Id));
            }
        }

        if (inRange.Count == 0)
        {
            return null;
        }

        // Tuples sort by distance first, then by id.
        inRange.Sort();
        var current = inRange.FindIndex(c => c.Id == currentTargetId);
        // A current target that is missing or out of range gives index -1, which picks the
        // nearest; after the last one it wraps to the nearest again.
        return inRange[(current + 1) % inRange.Count].Id;
    }
}
