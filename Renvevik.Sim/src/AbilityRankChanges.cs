/*
 * Applies optional overrides to an ability definition without changing the original. ApplyTo
 * copies the ability, replaces its cost if one is set, and rebuilds its effects through the
 * private overload, which recurses into move effects. In that rebuild, each non-null override
 * replaces the matching field on the effect kinds it targets, and a null keeps the definition's
 * value.
 */
namespace Renvevik.Sim;

/// <summary>
/// Whole-ability deltas layered on top of a single definition.
/// </summary>
public sealed record AbilityRankChanges
{
    public int? Cost { get; init; }
    public int? Bonus { get; init; }
    public int? Min { get; init; }
    public int? Max { get; init; }
    public int? Gain { get; init; }
    public int? DurationTicks { get; init; }
    public int? AuraAmount { get; init; }
    public int? AuraPercent { get; init; }

    /// <summary>
    /// Every field is null here, so IsEmpty is true. ApplyTo still returns a copy with a rebuilt
    /// effects array, but every field value is kept.
    /// </summary>
    public static AbilityRankChanges None { get; } = new();

    public bool IsEmpty =>
        Cost is null && Bonus is null && Min is null && Max is null
        && Gain is null && DurationTicks is null && AuraAmount is null && AuraPercent is null;

    /// <summary>
    /// Returns a copy of <paramref name="ability"/> with these overrides applied, recursing
    /// through move effects so the overrides also reach the effects in
    /// <see cref="MoveEffect.OnArrival"/>.
    /// </summary>
    public AbilityDef ApplyTo(AbilityDef ability)
    {
        ArgumentNullException.ThrowIfNull(ability);
        return ability with { Cost = Cost ?? ability.Cost, Effects = ApplyTo(ability.Effects) };
    }

    /// <summary>
    /// Returns a new array of the same length and order, so the result never shares the input
    /// array.
    /// </summary>
    private AbilityEffect[] ApplyTo(IReadOnlyList<AbilityEffect> from)
    {
        var to = new AbilityEffect[from.Count];
        for (var i = 0; i < to.Length; i++)
        {
            // The effect types are tested in this order, and any effect whose override is null
            // falls through to the default arm unchanged. DurationTicks feeds every timed effect,
            // including an interrupt's lockout and an aura's duration. Min and Max apply to both
            // damage and heals, each independently: with Min 5 and Max null, a 3–8 flat damage
            // effect becomes 5–8.
            to[i] = from[i] switch
            {
                MoveEffect move => move with { OnArrival = ApplyTo(move.OnArrival) },
                WeaponDamageEffect weapon when Bonus is { } bonus => weapon with { Bonus = bonus },
                FlatDamageEffect damage => damage with { Min = Min ?? damage.Min, Max = Max ?? damage.Max },
                HealEffect heal => heal with { Min = Min ?? heal.Min, Max = Max ?? heal.Max },
                GainResourceEffect gain when Gain is { } amount => gain with { Amount = amount },
                StunEffect stun when DurationTicks is { } ticks => stun with { Ticks = ticks },
                SlowEffect slow when DurationTicks is { } ticks => slow with { Ticks = ticks },
                RootEffect root when DurationTicks is { } ticks => root with { Ticks = ticks },
                TauntEffect taunt when DurationTicks is { } ticks => taunt with { Ticks = ticks },
                InterruptEffect interrupt when DurationTicks is { } ticks => interrupt with { LockoutTicks = ticks },
                IncapacitateEffect incapacitate when DurationTicks is { } ticks => incapacitate with { Ticks = ticks },
                ApplyAuraEffect aura => aura with
                {
                    DurationTicks = DurationTicks ?? aura.DurationTicks,
                    Amount = AuraAmount ?? aura.Amount,
                    Percent = AuraPercent ?? aura.Percent
                },
                _ => from[i]
            };
        }
        return to;
    }
}
