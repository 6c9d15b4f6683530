/*
 * Defines a summonable companion archetype, the ability effects that summon, dismiss, command and
 * revive a follower, and a per-player state snapshot. CompanionDef turns itself into a mob
 * definition flagged as a companion. It also defines value equality that compares its ability list
 * item by item. The effect records and the state struct only carry their parameters.
 */
namespace Renvevik.Sim;

/// <summary>Server-authored summon archetype.</summary>
public sealed record CompanionDef(
    string Id,
    string Name,
    int HealthPercent,
    int DamagePercent,
    int SwingTimerTicks,
    float AttackRange,
    int MoveSpeedPercent,
    float FollowDistance,
    float LeashDistance,
    int GuardPercent,
    int PvpDamagePercent,
    int ThreatPercent,
    IReadOnlyList<string> Abilities,
    int Limit,
    int LifetimeTicks,
    int LostWaitTicks
)
{
    /// <summary>
    /// Only Id, Name, AttackRange, SwingTimerTicks and Abilities reach the mob definition. The
    /// percentage, distance, limit and timing fields stay on this record.
    /// </summary>
    public MobDef ToMobDef() => new(Id, Name, 1f, 1f, 2f,
                                    new CombatStats(1, AttackRange, SwingTimerTicks, 1, 1, 1), 1, 0) {
                                        IsCompanion = true,
                                        Abilities = Abilities,
                                    };

    /// <summary>
    /// Replaces the record's generated equality so two definitions with different list instances
    /// but the same ability ids in the same order compare equal. Floats use Equals, so two NaN
    /// ranges also count as equal.
    /// </summary>
    public bool Equals(CompanionDef? other)
    {
        if (other is null
            || Id != other.Id
            || Name != other.Name
            || HealthPercent != other.HealthPercent
            || DamagePercent != other.DamagePercent
            || SwingTimerTicks != other.SwingTimerTicks
            || !AttackRange.Equals(other.AttackRange)
            || MoveSpeedPercent != other.MoveSpeedPercent
            || !FollowDistance.Equals(other.FollowDistance)
            || !LeashDistance.Equals(other.LeashDistance)
            || GuardPercent != other.GuardPercent
            || PvpDamagePercent != other.PvpDamagePercent
            || ThreatPercent != other.ThreatPercent
            || Limit != other.Limit
            || LifetimeTicks != other.LifetimeTicks
            || LostWaitTicks != other.LostWaitTicks
            || Abilities.Count != other.Abilities.Count)
        {
            return false;
        }

        // The count check above guarantees both lists are the same length, so indexing the other
        // list cannot run past its end.
        for (int i = 0; i < Abilities.Count; i++)
        {
            if (!string.Equals(Abilities[i], other.Abilities[i], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Equal definitions always share these two fields, so hashing only them stays consistent with
    /// Equals; multiplication binds before XOR, giving (HealthPercent * 397) ^ DamagePercent.
    /// </summary>
    public override int GetHashCode() => HealthPercent * 397 ^ DamagePercent;
}

/// <summary>Create a live follower for the target player.</summary>
public sealed record SummonCompanionEffect(string CompanionId) : AbilityEffect;

/// <summary>Dismiss the target player's follower.</summary>
public sealed record DismissCompanionEffect : AbilityEffect;

/// <summary>Apply an explicit command or stance from a registered UI ability.</summary>
public sealed record CompanionCommandEffect(CompanionCommandKind Command,
                                            CompanionStance Stance = CompanionStance.None)
    : AbilityEffect;

/// <summary>Revive a lost follower to a percentage of authored maximum health.</summary>
public sealed record ReviveCompanionEffect(int HealthPercent) : AbilityEffect;

/// <summary>Serializable presentation state for one summoning player.</summary>
public readonly record struct CompanionState(
    IReadOnlyList<int> Followers,
    CompanionStance Stance,
    int CommandTargetId,
    long LostUntilTick
);
