using System.Numerics;
namespace Renvevik.Sim;
public sealed partial class Simulation
{
    /// <summary>The collision geometry — walls and pillars (faq #130).</summary>
    public Obstacles Obstacles => _motion.Obstacles;

    /// <summary>Moves a player one tick, homing on its dash target while it has one.</summary>
    private void MovePlayer(Entity e)
    {
        var targetId = e.Forced.TargetId;
        var motion = e.Motion;
        // The homing point is looked up each tick, so the dash follows a moving target; null means
        // the target is gone or evading.
        var outcome = _motion.Move(ref motion, e.InForcedMotion ? DashTargetPosition(targetId) : null, out var ended);
        e.Motion = motion;
        if ((outcome & MotionOutcome.Landed) != 0) Emit(SimEventKind.Landed, 0, e.Id);
        // The target id was read before the move, because Move can end the dash and clear it.
        if (ended != 0) DashEnded(e, targetId, ended);
    }

    private void MoveTo(Entity e, float x, float z) =>
        PlayerMotion.MoveTo(ref e.Position, ref e.Velocity, x, z, Content.Zone);

    private void SnapToGround(Entity e) =>
        PlayerMotion.SnapToGround(ref e.Position, ref e.Velocity, ref e.Grounded, _ground);

    private Vector3 OnGround(GroundPoint p) => new(p.X, _ground.HeightAt(p.X, p.Z), p.Z);

    /// <summary>A cast's stop distance: abreast for a dash, closest-approach for a flight (faq #99).</summary>
    private static float StopDistanceOf(Entity user, MoveEffect move) => ForcedMotion.StopDistance(move, user.Combat.AttackRange);

    /// <summary>A forced move can't start if its whole path is blocked (faq #99): the line from caster to the stop point.</summary>
    private AbilityFailure? CheckPath(Entity user, AbilityDef ability, Entity target)
    {
        var move = ability.Move;
        // A move at oneself never needs a clear path.
        if (move is null || !move.NeedsClearPath || target == user) return null;
        var from = OnPlane(user.Position);
        var to = ForcedMotion.StopPoint(from, OnPlane(target.Position), StopDistanceOf(user, move));
        return _motion.Obstacles.IsClear(from, to) ? null : AbilityFailure.PathBlocked;
    }

    /// <summary>A forced move starts when the cast finishes: aimed at the target (faq #94/#97).</summary>
    private void StartDash(Entity user, AbilityDef ability, int number, MoveEffect move, Entity target)
    {
        // Only players dash; for any other user the cast does nothing here.
        if (user.Kind is not EntityKind.Player) return;
        user.Forced = ForcedMotion.DashTo(target.Id, move, ability.Range, StopDistanceOf(user, move));
        user.ForcedAbility = number;
        user.ForcedRank = RankOf(user, number);
    }

    /// <summary>Where a forced move is headed right now: the target's <b>current</b> position (faq #94), or null when there's no living target to move toward or it is evading.</summary>
    private Vector3? DashTargetPosition(int targetId)
    {
        if (!TryGetLiving(targetId, out var target) || target.State is MobState.Evading) return null;
        return target.Position;
    }

    /// <summary>A forced move ended (arrived or stopped): end it (faq #94/#97/#99/#101).</summary>
    private void DashEnded(Entity dasher, int targetId, ForcedMotionEnd why)
    {
        Emit(SimEventKind.ForcedMotionEnded, targetId, dasher.Id, (byte)why, SimEventFlags.None, dasher.ForcedAbility);
        // Arrival effects wait until LandArrivals, so the ability number and rank are kept until
        // then; any other ending clears them now.
        if (why is ForcedMotionEnd.Arrived)
        {
            // Deferred to after the movement phase (faq #99) — the effect can move this entity.
            _arrivals.Add((dasher, targetId));
        }
        else { dasher.ForcedAbility = 0; dasher.ForcedRank = 0; }
    }

    /// <summary>Ends a forced move from the outside (death, a verb) (faq #101).</summary>
    private void EndDash(Entity dasher, ForcedMotionEnd why)
    {
        if (!dasher.InForcedMotion) return;
        var targetId = dasher.Forced.TargetId;
        dasher.Forced = default;
        // Only horizontal velocity is zeroed; vertical velocity is kept so the dasher keeps
        // falling.
        dasher.Velocity = new Vector3(0, dasher.Velocity.Y, 0); // the forward push stops; falling carries on (faq #98)
        DashEnded(dasher, targetId, why);
    }

    /// <summary>Fires the on-arrival effects of dashes that landed this tick — after the movement phase, so an effect can push or pull its target cleanly (faq #99).</summary>
    private void LandArrivals()
    {
        foreach (var (dasher, targetId) in _arrivals)
        {
            var number = dasher.ForcedAbility;
            var ability = AbilityFor(dasher, number, dasher.ForcedRank);
            // The stored ability is cleared before the checks, so a skipped arrival leaves nothing
            // stale behind.
            dasher.ForcedAbility = 0; dasher.ForcedRank = 0;
            if (ability?.Move is not { } move) continue;
            // The arrival effect lands only if both sides are alive and the target can still be
            // attacked.
            if (!dasher.IsDead && TryGetLiving(targetId, out var target) && CanAttack(dasher, target))
            {
                dasher.CombatTicksLeft = InCombatTicks; // impetus puts the attacker in combat even if it whiffs (faq #94)
                ApplyEffects(dasher, ability, number, target, move.OnArrival, 0, arrival: true);
            }
        }
        _arrivals.Clear();
    }

    private static Vector2 OnPlane(Vector3 p) => new(p.X, p.Z);
}
