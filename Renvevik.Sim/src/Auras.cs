namespace Renvevik.Sim;

/// <summary>
/// One bundle of buff-shaped state on a creature: a stat modifier, periodic
/// damage, healing or resource, a damage-absorbing barrier, or charges of an
/// effect. Duration is simulated ticks, never wall-clock time.
/// </summary>
sealed class Aura
{
    /// <summary>
    /// Identifies the aura.
    /// </summary>
    public int Key;
    public int SourceId;            // creature id of the caster
    public AuraKind Kind;

    /// <summary>
    /// The stat the aura adjusts.
    /// </summary>
    public AuraStat Stat;

    /// <summary>
    /// Percentage points.
    /// </summary>
    public int Percent;
    /// <summary>
    /// StartTick and EndsTick are simulation ticks, and both go into the hash.
    /// </summary>
    public long StartTick;
    public long EndsTick;

    /// <summary>
    /// Ticks between the pulses of a periodic aura.
    /// </summary>
    public int PeriodTicks;

    /// <summary>
    /// The whole amount of a periodic aura, split over TicksTotal pulses.
    /// </summary>
    public int Total;
    /// <summary>
    /// If TicksTotal is zero, AmountLeft gives 0, but AmountOfTick would divide by zero. ShownValue
    /// only calls it while TicksDone &lt; TicksTotal, which with a non-negative TicksDone means
    /// TicksTotal is at least 1. For example, Total 10 over 3 pulses pays 3, 3, 4.
    /// </summary>
    public int TicksTotal;
    /// <summary>
    /// Counts the pulses already paid. With Total 10, TicksTotal 3 and TicksDone 1, AmountLeft is
    /// 10 - 10*1/3 = 7.
    /// </summary>
    public int TicksDone;

    /// <summary>
    /// What remains of an absorb, or of the charges of an instant-cast or
    /// spell-reflect aura.
    /// </summary>
    public int AbsorbLeft;
    public int Ability;             // the ability that applied it
    public int ForAbility;
    public bool Harmful;
    public bool Diminished;

    /// <summary>
    /// The share of a periodic aura that pulse k of TicksTotal pulses brings,
    /// so the pulses sum to Total however evenly the division falls.
    /// </summary>
    public int AmountOfTick(int k) => (int)((long)Total * k / TicksTotal - (long)Total * (k - 1) / TicksTotal);

    /// <summary>
    /// What's left of a periodic aura once its pulses so far have gone.
    /// </summary>
    public int AmountLeft =>
        TicksTotal == 0 ? 0 : (int)(Total - (long)Total * TicksDone / TicksTotal);

    /// <summary>
    /// The number shown for the aura: what remains in it, its next pulse, or
    /// its percentage.
    /// </summary>
    public int ShownValue => Kind switch
    {
        AuraKind.Absorb or AuraKind.InstantCasts or AuraKind.SpellReflect => AbsorbLeft,
        AuraKind.DamageOverTime or AuraKind.HealOverTime or AuraKind.ResourceOverTime =>
            TicksDone < TicksTotal ? AmountOfTick(TicksDone + 1) : 0,
        _ => Percent,
    };

    /// <summary>
    /// The view carries ShownValue instead of the raw Total, TicksDone or AbsorbLeft, so what it
    /// shows depends on Kind.
    /// </summary>
    public AuraView ToView() => new(Key, SourceId, Kind, Stat, ShownValue, StartTick, EndsTick, Harmful);

    /// <summary>
    /// Folds the aura, with every field, into the determinism hash.
    /// </summary>
    public void HashInto(ref StateHasher hasher)
    {
        // The order of these Add calls is part of the hash, and Harmful comes before ForAbility.
        // Changing the order, or adding or dropping a field, changes every hash, so runs can only
        // be compared when both use the same sequence.
        hasher.Add(Key);
        hasher.Add(SourceId);
        hasher.Add((int)Kind);
        hasher.Add((int)Stat);
        hasher.Add(Percent);
        hasher.Add(StartTick);
        hasher.Add(EndsTick);
        hasher.Add(PeriodTicks);
        hasher.Add(Total);
        hasher.Add(TicksTotal);
        hasher.Add(TicksDone);
        hasher.Add(AbsorbLeft);
        hasher.Add(Ability);
        hasher.Add(Harmful ? 1 : 0);
        hasher.Add(ForAbility);
        hasher.Add(Diminished ? 1 : 0);
    }
}

/// <summary>
/// The base of every effect an ability applies.
/// </summary>
public abstract record AbilityEffect
{
    /// <summary>
    /// The private protected constructor means only types in this assembly can derive, so the
    /// records below are the whole set of effects a consumer has to handle.
    /// </summary>
    private protected AbilityEffect() { }
}

/// <summary>
/// A weapon-damage effect: the weapon's damage taken at MultiplierPercent
/// percent, with Bonus added flat.
/// </summary>
public sealed record WeaponDamageEffect(int MultiplierPercent, int Bonus)
    : AbilityEffect
{
    /// <summary>
    /// This is an init-only extra next to the positional Bonus. Record equality compares it too.
    /// </summary>
    public int BonusPerExtra { get; init; }
}

/// <summary>
/// A flat-damage effect between Min and Max.
/// </summary>
public sealed record FlatDamageEffect(int Min, int Max) : AbilityEffect
{
    public int WitsPercent { get; init; }
}

/// <summary>
/// An interrupt effect with a lockout of LockoutTicks.
/// </summary>
public sealed record InterruptEffect(int LockoutTicks) : AbilityEffect;

/// <summary>
/// An incapacitation effect lasting Ticks.
/// </summary>
public sealed record IncapacitateEffect(int Ticks) : AbilityEffect;

/// <summary>
/// A dispel effect.
/// </summary>
public sealed record DispelEffect : AbilityEffect;

/// <summary>
/// A detonate effect, naming the ability it sets off.
/// </summary>
public sealed record DetonateEffect(string AbilityId) : AbilityEffect;

/// <summary>
/// A healing effect between Min and Max.
/// </summary>
public sealed record HealEffect(int Min, int Max) : AbilityEffect
{
    public int WitsPercent { get; init; }
}

/// <summary>
/// A cleanse effect.
/// </summary>
public sealed record CleanseEffect : AbilityEffect;

/// <summary>
/// A scale-threat effect: scales threat by Percent.
/// </summary>
public sealed record ScaleThreatEffect(int Percent) : AbilityEffect;

/// <summary>
/// A raise effect: the creature comes back at HealthPercent of its maximum
/// health.
/// </summary>
public sealed record RaiseEffect(int HealthPercent) : AbilityEffect;
