using System.Numerics;

namespace Renvevik.Sim;

/// <summary>
/// An entity being moved by something else, such as a knockback or a dash, rather than by its own
/// input. Kept apart from MoveIntent so the two cannot fight: steering never cancels a shove, and a
/// shove never overwrites what a player is steering.
/// </summary>
public struct ForcedMotionState
{
    public readonly bool IsActive => Kind != ForcedMotionKind.None;

    public ForcedMotionKind Kind;

    /// <summary>The entity to close on for a dash, none for a push with a direction and distance.</summary>
    public int TargetId;
    public float Speed;
    public float StopDistance;

    /// <summary>How far a dash to a target may chase before it gives up.</summary>
    public float MaxRange;
    public int TicksLeft;
    public bool NeedsClearPath;

    internal readonly void HashInto(ref StateHasher hasher)
    {
        hasher.Add((byte)Kind);
        hasher.Add(TargetId);
        hasher.Add(Speed);
        hasher.Add(StopDistance);
        hasher.Add(MaxRange);
        hasher.Add(TicksLeft);
        hasher.Add(NeedsClearPath ? 1 : 0);
    }
}

/// <summary>
/// The physics a forced motion needs, kept free of the tick and the world so it runs the same
/// anywhere.
/// </summary>
public static class ForcedMotion
{
    /// <summary>
    /// How much travel a dash allows beyond what it should need, so an enemy who keeps moving still
    /// gets closed but the charge cannot go on forever. A quarter of a second at full speed.
    /// </summary>
    public const int SpareTicks = 5;

    /// <summary>
    /// How close to the full attack range a charge counts as arriving. A lifesteal attack lands at
    /// the very edge otherwise and costs the charger the heal and the knockback they paid for.
    /// </summary>
    public const float ReachFraction = 0.98f;

    /// <summary>How far from its target a forced motion stops, for the move's own limit else the reach.</summary>
    public static float StopDistance(MoveEffect move, float attackRange)
    {
        ArgumentNullException.ThrowIfNull(move);

        // With StopAtReach, a 3 m attack range stops the dash at 2.94 m.
        return move.StopAtReach ? attackRange * ReachFraction : move.StopDistance;
    }

    /// <summary>
    /// Whether using an ability could leave the caster somewhere it can still reach its target from,
    /// by the same range, facing and obstacle rules the server checks on use. The brain asks
    /// this before committing to a swing.
    /// </summary>
    public static bool LooksPossible(Vector3 from, float facing, Vector3 target, AbilityDef ability, float attackRange, Obstacles obstacles)
    {
        ArgumentNullException.ThrowIfNull(ability);
        ArgumentNullException.ThrowIfNull(obstacles);

        var move = ability.Move;
        if (move == null)
        {
            return false;
        }

        var from2 = new Vector2(from.X, from.Z);
        var to2 = new Vector2(target.X, target.Z);
        var distSq = Vector2.DistanceSquared(from2, to2);
        // Range is tested flat, ignoring height, and both the far and near limits are exclusive of
        // their own bounds.
        if (distSq > ability.Range * ability.Range || distSq < ability.MinRange * ability.MinRange)
        {
            return false;
        }

        if (!FacingRule.InFront(from, facing, target))
        {
            return false;
        }

        if (!obstacles.HasLineOfSight(from2, to2))
        {
            return false;
        }

        // Only moves that need a clear path test obstacles along the way to the stop point.
        return !move.NeedsClearPath || obstacles.IsClear(from2, StopPoint(from2, to2, StopDistance(move, attackRange)));
    }

    /// <summary>
    /// Move is not null-checked here; callers must pass one.
    /// </summary>
    public static ForcedMotionState DashTo(int targetId, MoveEffect move, float maxRange, float stopDistance)
    {
        // At speed 10 and MaxDistance 8, one tick covers 0.5, so 16 ticks plus 5 spare gives 21.
        return new ForcedMotionState
        {
            Kind = move.Kind,
            TargetId = targetId,
            Speed = move.Speed,
            StopDistance = stopDistance,
            MaxRange = maxRange,
            TicksLeft = (int)MathF.Ceiling(move.MaxDistance / (move.Speed * 0.05f)) + ForcedMotion.SpareTicks,
            NeedsClearPath = move.NeedsClearPath
        };
    }

    /// <summary>
    /// Where to stop when closing on <paramref name="target"/>, on the straight line back: far
    /// enough off that a charge does not land inside it, and not past somewhere already close enough.
    /// </summary>
    public static Vector2 StopPoint(Vector2 from, Vector2 target, float stopDistance)
    {
        var toTarget = target - from;
        var distance = toTarget.Length();
        // A distance already within stopDistance returns the start point, which also avoids
        // dividing by zero when from equals target.
        return distance <= stopDistance ? from : from + toTarget * ((distance - stopDistance) / distance);
    }

    /// <summary>
    /// One tick along a forced motion. Ends when its target is gone or out of range, a wall is in
    /// the way, it arrives, or it runs out of ticks. The pure half of <see cref="Step"/>.
    /// </summary>
    private static ForcedMotionEnd StepOnce(ref Vector3 position, ref Vector3 velocity, ref ForcedMotionState forced, Vector3? target, ZoneDef zone, Obstacles obstacles)
    {
        var from = new Vector2(position.X, position.Z);

        // A missing target and one beyond MaxRange both end the motion the same way.
        if (target is not { } aim || Vector2.DistanceSquared(from, new(aim.X, aim.Z)) > forced.MaxRange * forced.MaxRange)
        {
            ForcedMotion.Stand(ref velocity);
            return ForcedMotionEnd.TargetLost;
        }

        var stop = ForcedMotion.StopPoint(from, new Vector2(aim.X, aim.Z), forced.StopDistance);
        var toStop = stop - from;
        var distance = toStop.Length();
        // 0.05 is the length of one tick in seconds.
        var step = forced.Speed * 0.05f;
        // A final step shorter than full speed lands exactly on the stop point instead of
        // overshooting.
        var arriving = distance <= step;
        var next = arriving ? stop : from + toStop * (step / distance);

        if (forced.NeedsClearPath && !obstacles.IsClear(from, next))
        {
            ForcedMotion.Stand(ref velocity);
            return ForcedMotionEnd.Blocked;
        }

        // The new position is laid out in x and z, with Vector2.Y standing for z.
        PlayerMotion.MoveTo(ref position, ref velocity, next.X, next.Y, zone);

        if (arriving)
        {
            return ForcedMotionEnd.Arrived;
        }

        // Ticks are counted down only on steps that moved and did not arrive.
        return --forced.TicksLeft > 0 ? ForcedMotionEnd.None : ForcedMotionEnd.TimedOut;
    }

    /// <summary>
    /// One tick, clearing the motion when it is over: it has run out of ticks, reached where it
    /// was headed, lost its target or met a wall.
    /// </summary>
    public static ForcedMotionEnd Step(ref Vector3 position, ref Vector3 velocity, ref ForcedMotionState forced, Vector3? target, ZoneDef zone, Obstacles obstacles)
    {
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(obstacles);

        var ended = ForcedMotion.StepOnce(ref position, ref velocity, ref forced, target, zone, obstacles);
        if (ended != ForcedMotionEnd.None)
        {
            // Any ending resets the whole state to None, so a finished motion never lingers.
            forced = default;
        }

        return ended;
    }

    private static void Stand(ref Vector3 velocity)
    {
        // Vertical velocity is kept so a stopped motion still falls.
        velocity.X = 0;
        velocity.Z = 0;
    }
}
