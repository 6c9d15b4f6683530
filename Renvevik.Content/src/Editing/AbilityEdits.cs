using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Renvevik.Content.Typed;
using Renvevik.Content.Validation;

namespace Renvevik.Content.Editing;

/// <summary>Pure edits on an ability document's effect list and on the class-page and mob-page lists.
/// The same delegates drop in as <see cref="ContentForms"/> callbacks; nothing saves.</summary>
public static class AbilityEdits
{
    /// <summary>An effect with usable starting values (it validates as soon as it is placed).</summary>
    public static AbilityEffectDto NewEffect(string kind) => kind switch
    {
        "weaponDamage" => new() { Kind = kind, Multiplier = 1f },
        "flatDamage" => new() { Kind = kind, Min = 5, Max = 8 },
        "gainResource" => new() { Kind = kind, Amount = 10 },
        "stun" => new() { Kind = kind, Ticks = 40 },
        "slow" => new() { Kind = kind, Percent = 40, Ticks = 200 },
        "applyAura" => NewAura("damageOverTime"),
        "taunt" => new() { Kind = kind, Ticks = 60 },
        "extraThreat" => new() { Kind = kind, Percent = 50 },
        "area" => new() { Kind = kind, Shape = "frontCone", Angle = 180, Radius = 5f, MaxTargets = 3 },
        "interrupt" => new() { Kind = kind, Ticks = 60 },
        "incapacitate" => new() { Kind = kind, Ticks = 120 },
        "root" => new() { Kind = kind, Ticks = 60 },
        "radiance" => new() { Kind = kind, Radius = 20f },
        "summonCompanion" => new() { Kind = kind, Companion = "fen_hound" },
        "dismissCompanion" => new() { Kind = kind },
        "companionCommand" => new() { Kind = kind, Command = "attack" },
        "reviveCompanion" => new() { Kind = kind, Percent = 50 },
        "dispel" => new() { Kind = kind },
        "detonate" => new() { Kind = kind, Ability = "set_alight" },
        "heal" => new() { Kind = kind, Min = 20, Max = 25 },
        "cleanse" => new() { Kind = kind },
        "scaleThreat" => new() { Kind = kind, Percent = 50 },
        "raise" => new() { Kind = kind, Percent = 30 },
        "move" => new()
        {
            Kind = kind,
            Motion = "dashToTarget",
            Speed = 24f,
            MaxDistance = 20f,
            StopAtReach = true,
            NeedsClearPath = true,
            OnArrival = [],
        },
        _ => throw new ArgumentException(
            $"'{kind}' is not an effect kind ({string.Join(", ", AbilityValidator.EffectKinds)}).", nameof(kind)),
    };

    /// <summary>An aura with usable starting values.</summary>
    public static AbilityEffectDto NewAura(string aura)
    {
        var bare = new AbilityEffectDto { Kind = "applyAura", Aura = aura };
        return aura switch
        {
            "damageOverTime" => bare with { DurationTicks = 240, PeriodTicks = 40, Amount = 20 },
            "healOverTime" => bare with { DurationTicks = 200, PeriodTicks = 40, Percent = 25 },
            "absorb" => bare with { DurationTicks = 200, Percent = 15 },
            "statPercent" => bare with { Stat = "maxHealth", DurationTicks = 600, Percent = 5 },
            "damageTakenPercent" => bare with { DurationTicks = 120, Percent = -40 },
            "damageDealtPercent" => bare with { DurationTicks = 200, Percent = 20 },
            "stun" => bare with { DurationTicks = 40 },
            "slow" => bare with { DurationTicks = 200, Percent = 40 },
            "resourceOverTime" => bare with { DurationTicks = 120, PeriodTicks = 20, Percent = 30 },
            "instantCasts" => bare with { DurationTicks = 600, Amount = 3 },
            "fasterCast" => bare with { DurationTicks = 200, Percent = 50, Ability = "mend" },
            "freeHeals" => bare with { DurationTicks = 160 },
            "controlImmune" => bare with { DurationTicks = 120 },
            "redirect" => bare with { DurationTicks = 120, Percent = 30 },
            "reflect" => bare with { DurationTicks = 160, Percent = 20 },
            "spellReflect" => bare with { DurationTicks = 160 },
            "cheatDeath" => bare with { DurationTicks = 200 },
            "healingTakenPercent" => bare with { DurationTicks = 30, Percent = 5 },
            _ => throw new ArgumentException(
                $"'{aura}' is not an aura kind ({string.Join(", ", AbilityValidator.AuraKinds)}).", nameof(aura)),
        };
    }

    /// <summary>Switches an aura's kind, restarting its numbers (the other kind's mean something else).</summary>
    public static AbilityEffectDto ChangeAura(AbilityEffectDto effect, string aura)
    {
        ArgumentNullException.ThrowIfNull(effect);
        // Picking the same aura kind keeps the effect and its numbers. Any change restarts from
        // NewAura's defaults, even when the old effect was not an aura.
        return effect.Kind == "applyAura" && effect.Aura == aura ? effect : NewAura(aura);
    }

    /// <summary>The other shapes don't take an angle, so switching to one clears it.</summary>
    public static AbilityEffectDto ChangeShape(AbilityEffectDto effect, string shape)
    {
        ArgumentNullException.ThrowIfNull(effect);
        // Only a front cone keeps an angle. A positive angle is carried over, and 0 or a negative
        // one becomes 180. Any other shape stores 0, so no stale angle is saved.
        return effect with { Shape = shape, Angle = shape == "frontCone" ? (effect.Angle > 0 ? effect.Angle : 180) : 0 };
    }

    /// <summary>Adds an effect. An area goes first and snaps the ability's range to its shape (around the
    /// caster range 0, at the target 5 m when it had none); any other effect is appended.</summary>
    public static AbilityDto AddEffect(AbilityDto ability, string kind)
    {
        ArgumentNullException.ThrowIfNull(ability);
        var added = NewEffect(kind);
        // An added area goes to the front because FitRange and the range snap only look at the
        // first area in the list. Putting it first makes the new shape drive the range.
        var widened = kind == "area"
            ? ability with { Effects = [added, .. ability.Effects] }
            : ability with { Effects = [.. ability.Effects, added] };
        return kind == "area" ? FitRange(widened) : widened;
    }

    /// <summary>Removes the effect at a position; an out-of-range one leaves the ability untouched.</summary>
    public static AbilityDto RemoveEffect(AbilityDto ability, int index)
    {
        ArgumentNullException.ThrowIfNull(ability);
        return index >= 0 && index < ability.Effects.Count
            ? ability with { Effects = [.. ability.Effects.Where((_, i) => i != index)] }
            : ability;
    }

    /// <summary>Swaps an effect with its neighbour (-1 up, +1 down); at an end there is nothing to swap with.</summary>
    public static AbilityDto MoveEffect(AbilityDto ability, int index, int by)
    {
        ArgumentNullException.ThrowIfNull(ability);
        // Math.Sign turns any step into -1, 0 or +1, so a large `by` still only swaps with a
        // neighbour. With `by` at 0, `other` equals `index` and the swap changes nothing, but the
        // ability is still copied.
        var other = index + Math.Sign(by);
        if (index < 0 || index >= ability.Effects.Count || other < 0 || other >= ability.Effects.Count)
        {
            return ability;
        }

        // The list is copied before the swap so the original ability's list is never mutated.
        var effects = ability.Effects.ToArray();
        (effects[index], effects[other]) = (effects[other], effects[index]);
        return ability with { Effects = effects };
    }

    /// <summary>Replaces the effect at a position, and a new area shape snaps the ability's range to it.
    /// A position outside the list leaves the ability untouched.</summary>
    public static AbilityDto SetEffect(AbilityDto ability, int index, AbilityEffectDto effect)
    {
        ArgumentNullException.ThrowIfNull(ability);
        ArgumentNullException.ThrowIfNull(effect);
        if (index < 0 || index >= ability.Effects.Count)
        {
            return ability;
        }

        // The range is refit only when an area appears or its shape changes. Editing an area's
        // radius or targets keeps a range the author set by hand.
        var newShape = effect.Kind == "area" && (ability.Effects[index].Kind != "area" || ability.Effects[index].Shape != effect.Shape);
        var edited = ability with
        {
            Effects = [.. ability.Effects.Select((e, i) => i == index ? effect : e)],
        };
        return newShape ? FitRange(edited) : edited;
    }

    /// <summary>Snaps the ability's range to the shape of its first area: around the caster range 0, at
    /// the target 5 m when it has no range. A self ability or one without an area comes back as it is.</summary>
    public static AbilityDto FitRange(AbilityDto ability)
    {
        ArgumentNullException.ThrowIfNull(ability);
        // Only the first area effect decides the range. A second area later in the list never
        // moves it.
        var shape = ability.Effects.FirstOrDefault(e => e.Kind == "area")?.Shape;
        // A self ability is left alone, because snapping a range makes no sense for it.
        if (ability.Target == "self" || shape is null)
        {
            return ability;
        }

        if (AbilityValidator.IsAroundCaster(shape))
        {
            // The ability comes back as the same instance when its range is already 0. Callers can
            // then compare references to see whether anything changed.
            return ability.Range == 0f ? ability : ability with { Range = 0f };
        }

        // An at-target circle only gets a range when it has none (zero or negative). A range the
        // author already chose is kept. Any other shape keeps its range.
        return shape == "circleAtTarget" && ability.Range <= 0f ? ability with { Range = 5f } : ability;
    }

    /// <summary>Changes an effect's kind in place, keeping it when the kind is unchanged; only a kind
    /// change restarts the effect (its old numbers mean something else).</summary>
    public static AbilityDto ChangeKind(AbilityDto ability, int index, string kind)
    {
        ArgumentNullException.ThrowIfNull(ability);
        // ChangeKind passes an out-of-range index on to SetEffect, which returns the ability
        // unchanged. NewEffect is still called first, so an unknown kind throws even then.
        return index >= 0 && index < ability.Effects.Count && ability.Effects[index].Kind == kind
            ? ability
            : SetEffect(ability, index, NewEffect(kind));
    }

    /// <summary>The fields an effect of a kind has; an unknown kind has none (the form then shows a note instead).</summary>
    public static IReadOnlyList<FormField<AbilityEffectDto>> EffectFields(string kind) =>
        !AbilityValidator.EffectKinds.Contains(kind)
            ? []
            : EffectFields(NewEffect(kind));

    /// <summary>The fields unique to an effect's own kind (its strength, its duration, its rate, ...).</summary>
    public static IReadOnlyList<FormField<AbilityEffectDto>> EffectFields(
        AbilityEffectDto effect, AbilityDto? ability = null, IReadOnlyList<string>? companionIds = null)
    {
        ArgumentNullException.ThrowIfNull(effect);
        return effect.Kind switch
        {
            // With an extra cost (or a per-point value already set) the per-point field shows too.
            "weaponDamage" => ability?.ExtraCost > 0 || effect.PerExtra != 0
                ? [.. WeaponFields, PerExtraField]
                : WeaponFields,

            "flatDamage" => [
                ContentForms.IntField<AbilityEffectDto>("min", "Damage min", 1, 500, "Smallest roll.", e => e.Min, (e, v) => e with { Min = v }),
                ContentForms.IntField<AbilityEffectDto>("max", "Damage max", 1, 500, "Largest roll; at least min.", e => e.Max, (e, v) => e with { Max = v }),
                WitsField],

            "heal" => [
                ContentForms.IntField<AbilityEffectDto>("min", "Heal min", 1, 500, "Smallest roll (never above the target's max health; heals don't crit).", e => e.Min, (e, v) => e with { Min = v }),
                ContentForms.IntField<AbilityEffectDto>("max", "Heal max", 1, 500, "Largest roll; at least min.", e => e.Max, (e, v) => e with { Max = v }),
                WitsField],

            "scaleThreat" => [
                ContentForms.IntField<AbilityEffectDto>("percent", "Threat becomes %", 0, 99, "Your threat on every mob becomes this percent of what it was (Go Unnoticed: 50, half). Self abilities only.", e => e.Percent, (e, v) => e with { Percent = v })],

            "raise" => [
                ContentForms.IntField<AbilityEffectDto>("percent", "Comes back with % health", 1, 100, "If the dead player accepts, they stand up where they lie with this much of their max health (Shaken stays as it was). Needs target \"deadFriendly\".", e => e.Percent, (e, v) => e with { Percent = v })],

            "interrupt" => [
                ContentForms.IntField<AbilityEffectDto>("ticks", "Silence after (ticks)", 1, 600, "Stops the target's cast; then it can't use abilities this long (20 ticks = 1 s).", e => e.Ticks, (e, v) => e with { Ticks = v })],

            "incapacitate" => [
                ContentForms.IntField<AbilityEffectDto>("ticks", "Can't act (ticks)", 1, 600, "The target can't move, swing or use abilities this long; any damage ends it (20 ticks = 1 s).", e => e.Ticks, (e, v) => e with { Ticks = v })],

            "detonate" => [
                ContentForms.LongTextField<AbilityEffectDto>("ability", "Burn to set off", 64, "The ability id whose damage over time (yours, on the target) deals all it has left at once.", e => e.Ability ?? "", (e, v) => e with { Ability = v })],

            "gainResource" => [
                ContentForms.IntField<AbilityEffectDto>("amount", "Resource gained", 1, 100, "Goes to the user, never above the maximum.", e => e.Amount, (e, v) => e with { Amount = v })],

            "stun" => [
                ContentForms.IntField<AbilityEffectDto>("ticks", "Stun (ticks)", 1, 600, "The target can't move or swing (20 ticks = 1 s).", e => e.Ticks, (e, v) => e with { Ticks = v })],

            "root" => [ContentForms.IntField<AbilityEffectDto>(
                "ticks", "Root (ticks)", 1, 600,
               "The target can't run, steer, jump or dash; it still turns, swings, casts and uses abilities (20 ticks = 1 s; up to 600). Its own diminishing returns.", e => e.Ticks, (e, v) => e with { Ticks = v })],

            "slow" => [
                ContentForms.IntField<AbilityEffectDto>("percent", "Slow %", 1, 99, "How much slower the target moves.", e => e.Percent, (e, v) => e with { Percent = v }),
                ContentForms.IntField<AbilityEffectDto>("ticks", "Slow (ticks)", 1, 600, "How long (20 ticks = 1 s).", e => e.Ticks, (e, v) => e with { Ticks = v })],

            "taunt" => [
                ContentForms.IntField<AbilityEffectDto>("ticks", "Taunt (ticks)", 1, 600, "Your threat becomes the top's +10%, and the mob attacks you this long (20 ticks = 1 s).", e => e.Ticks, (e, v) => e with { Ticks = v })],

            "extraThreat" => [
                ContentForms.IntField<AbilityEffectDto>("percent", "Extra threat %", 1, 300, "This ability's damage makes this much more threat (needs damage in the same ability).", e => e.Percent, (e, v) => e with { Percent = v })],

            "area" => AreaFields(effect),

            "applyAura" => AuraFields(effect, ability),

            "radiance" => [
                ContentForms.FloatField<AbilityEffectDto>("radius", "Glow reaches (m)", 1f, 40f, "You and every friendly player this near get the ability's auras, renewed every second; a friend who leaves the circle keeps them until they run out (from 1 m up to 40 m). Self abilities only; one glow at a time.", e => e.Radius, (e, v) => e with { Radius = MathF.Round(v, 1) })],

            "summonCompanion" => [
                companionIds is { Count: > 0 }
                    ? ContentForms.ChoiceField<AbilityEffectDto>("companion", "Companion", companionIds, "The kind that comes to the user's side (content/companions). Beyond its limit the oldest goes. Self abilities only.", e => e.Companion ?? "", (e, v) => e with { Companion = v })
                    : ContentForms.LongTextField<AbilityEffectDto>("companion", "Companion", 64, "The companion kind's id (content/companions). Self abilities only.", e => e.Companion ?? "", (e, v) => e with { Companion = v })],
            "companionCommand" => CompanionCommandFields(effect),
            "reviveCompanion" => [
                ContentForms.IntField<AbilityEffectDto>("percent", "Comes back with % health", 1, 100, "If its companion is down it stands up with this much of its max health. Needs target \"ownCompanion\".", e => e.Percent, (e, v) => e with { Percent = v })],

            "move" => MoveFields(effect),

            _ => [],
        };
    }

    private static IReadOnlyList<FormField<AbilityEffectDto>> CompanionCommandFields(AbilityEffectDto effect)
    {
        FormField<AbilityEffectDto> command = ContentForms.ChoiceField<AbilityEffectDto>(
            "command", "Command", AbilityValidator.CompanionCommands,
            "attack: Send In, at the enemy target in any stance. recall: To Me, drops the order and goes back to Guarding. stance: sets the stance and drops the order.",
            e => e.Command ?? "", (e, v) => e with { Command = v, Stance = v == "stance" ? (e.Stance ?? "guarding") : null });

        return effect.Command != "stance"
            ? [command]
            :
            [
                command,
                ContentForms.ChoiceField<AbilityEffectDto>("stance", "Stance", AbilityValidator.CompanionStances,
                    "guarding: fights what attacks its owner or itself. hunting: attacks its owner's target. holding: stays put and fights only what attacks it within reach.",
                    e => e.Stance ?? "", (e, v) => e with { Stance = v }),
            ];
    }

    /// <summary>Appends an arrival at the end of a move effect's list; anything else returns the ability unchanged.</summary>
    public static AbilityDto AddArrival(AbilityDto ability, int index, string kind)
    {
        ArgumentNullException.ThrowIfNull(ability);
        return WithArrivals(ability, index, list => [.. list, NewEffect(kind)]);
    }

    /// <summary>Removes the arrival at a position; an unknown position returns the ability unchanged.</summary>
    public static AbilityDto RemoveArrival(AbilityDto ability, int index, int arrival)
    {
        ArgumentNullException.ThrowIfNull(ability);
        // An arrival position outside the list matches no element, so the filter keeps everything.
        // The ability is still rebuilt as a fresh copy.
        return WithArrivals(ability, index, list => [.. list.Where((_, i) => i != arrival)]);
    }

    /// <summary>Replaces the arrival at a position; an unknown position returns the ability unchanged.</summary>
    public static AbilityDto SetArrival(AbilityDto ability, int index, int arrival, AbilityEffectDto effect)
    {
        ArgumentNullException.ThrowIfNull(ability);
        ArgumentNullException.ThrowIfNull(effect);
        return WithArrivals(ability, index, list => [.. list.Select((e, i) => i == arrival ? effect : e)]);
    }

    /// <summary>Changes an arrival's kind, restarting it on a change; an unknown position returns the ability unchanged.</summary>
    public static AbilityDto ChangeArrivalKind(AbilityDto ability, int index, int arrival, string kind)
    {
        ArgumentNullException.ThrowIfNull(ability);
        // A null list stands for two cases: the position is not an effect, or the effect has no
        // arrival list. Either way the ability comes back untouched.
        var list = index >= 0 && index < ability.Effects.Count ? ability.Effects[index].OnArrival : null;
        return list is null || arrival < 0 || arrival >= list.Count || list[arrival].Kind == kind
            ? ability
            : SetArrival(ability, index, arrival, NewEffect(kind));
    }

    private static AbilityDto WithArrivals(AbilityDto ability, int index, Func<IReadOnlyList<AbilityEffectDto>, AbilityEffectDto[]> change)
    {
        // Only a move effect carries arrivals. Any other kind, or a bad index, returns the same
        // ability.
        if (index < 0 || index >= ability.Effects.Count || ability.Effects[index].Kind != "move")
        {
            return ability;
        }

        var effect = ability.Effects[index];
        // A null arrival list is treated as empty. This lets the first added arrival create the
        // list. The write goes through SetEffect, which refits the range only when the effect is
        // an area, so for a move it never does.
        return SetEffect(ability, index, effect with { OnArrival = change(effect.OnArrival ?? []) });
    }

    /// <summary>How far and how long the dash goes (a sentence for the form), "" for an effect that is not a dash.</summary>
    public static string MovePreview(AbilityEffectDto effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        if (effect.Kind != "move")
        {
            return "";
        }

        // The negated checks catch NaN as well as zero and negatives. Without them DashTicks could
        // divide by zero.
        if (!(effect.Speed > 0f) || !(effect.MaxDistance > 0f))
        {
            return "(set a speed and a distance)";
        }

        // Example: 20 m at 24 m/s. Each tick covers 1.2 m, and 20 / 1.2 = 16.67, which rounds up
        // to 17 ticks, shown as 0.9 s.
        var ticks = DashTicks(effect.MaxDistance, effect.Speed);
        // Stopping at reach wins over a stop distance. A stop distance of 0 or less means the dash
        // ends on the target.
        var stop = effect.StopAtReach ? "stops at melee reach" : effect.StopDistance > 0f ? Invariant($"stops {effect.StopDistance:0.#} m short") : "stops on the target";
        var path = effect.NeedsClearPath ? ", needs a clear way" : "";
        return Invariant($"dashes up to {effect.MaxDistance:0.#} m at {effect.Speed:0.#} m/s (at most {ticks / 20.0:0.0} s, {ticks} ticks), {stop}{path}");
    }

    /// <summary>The ticks a dash of this distance takes at this speed (20 ticks = 1 s), rounded up; 0 without a speed.</summary>
    public static int DashTicks(float distance, float speed) =>
        !(speed > 0f) ? 0 : (int)MathF.Ceiling(distance / (speed / 20f));

    /// <summary>A plain-English sentence for what an aura will do, so the number form reads as the ability behaves; "" for one that is not an aura.</summary>
    public static string AuraPreview(AbilityEffectDto effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        if (effect.Kind != "applyAura")
        {
            return "";
        }

        string duration = Duration(effect.DurationTicks);
        switch (effect.Aura)
        {
            case "damageOverTime" or "healOverTime":
                // The divisor is checked before any modulo or division, so a zero period cannot
                // throw. A duration the period does not split evenly gets a hint instead of a
                // sentence.
                if (effect.PeriodTicks < 1 || effect.DurationTicks < 1 || effect.DurationTicks % effect.PeriodTicks != 0)
                {
                    return "(the period must divide the duration)";
                }

                // Example: 240 ticks every 40 gives 6 ticks.
                int ticks = effect.DurationTicks / effect.PeriodTicks;
                string period = Period(effect.PeriodTicks);
                string kind = effect.Aura == "damageOverTime" ? "damage" : "healing";
                string proportional = effect.Aura == "damageOverTime"
                    ? (effect.Multiplier > 0f ? Invariant($"weapon damage x{effect.Multiplier:0.##}") : "")
                    : (effect.Percent > 0 ? Invariant($"{effect.Percent}% of max health") : "");
                // A weapon multiplier (for damage) or a health percent (for healing) leads the
                // sentence, and the flat amount is added after it. With neither set, the flat
                // amount is the whole preview.
                if (proportional.Length > 0)
                {
                    string flat = effect.Amount > 0 ? Invariant($" + {effect.Amount}") : "";
                    return Invariant($"{proportional}{flat} over {duration}, every {period} ({ticks} ticks)");
                }

                if (effect.Amount <= 0)
                {
                    return "no " + kind + " (set an amount)";
                }

                // An even split shows the per-tick value. Otherwise the spread is shown. Example:
                // 20 over 6 ticks is "ticks of 3-4", since 20 / 6 = 3 and the remainder goes to
                // some of the ticks.
                return effect.Amount % ticks == 0
                    ? Invariant($"{effect.Amount / ticks} {kind} every {period} for {duration} = {effect.Amount}")
                    : Invariant($"{effect.Amount} {kind} over {duration}, every {period} ({ticks} ticks of {effect.Amount / ticks}-{effect.Amount / ticks + 1})");

            case "absorb":
                {
                    // Percent and flat amount can both be set. Each one alone gets its own
                    // wording, and neither set gets a hint.
                    string part = effect.Percent > 0 && effect.Amount > 0
                        ? Invariant($"{effect.Percent}% of max health + {effect.Amount}")
                        : effect.Percent > 0 ? Invariant($"{effect.Percent}% of max health") : effect.Amount > 0 ? Invariant($"{effect.Amount} damage") : "nothing (set an amount)";
                    return "absorbs " + part + " for " + duration;
                }

            case "statPercent":
                return Invariant($"{Signed(effect.Percent)} {StatName(effect.Stat)} for {duration}");

            case "damageTakenPercent":
                return Invariant($"{Signed(effect.Percent)} damage taken for {duration}");

            case "damageDealtPercent":
                return Invariant($"{Signed(effect.Percent)} damage dealt for {duration}");

            case "stun":
                return "stunned for " + duration;

            case "slow":
                return Invariant($"{effect.Percent}% slower for {duration}");

            case "resourceOverTime":
                return Invariant($"{effect.Percent}% of the resource back over {duration}");

            case "instantCasts":
                return Invariant($"the next {effect.Amount} casts are instant (within {duration})");

            case "fasterCast":
                return Invariant($"the next {effect.Ability} casts {effect.Percent}% faster (within {duration})");

            case "freeHeals":
                return "heals cost nothing for " + duration;

            case "controlImmune":
                return "immune to stuns, slows and roots for " + duration;

            case "redirect":
                return Invariant($"{effect.Percent}% of every hit goes to the protector for {duration}");

            case "reflect":
                return Invariant($"{effect.Percent}% of melee damage dealt back for {duration}");

            case "spellReflect":
                return "the next spell at the bearer hits its caster (within " + duration + ")";

            case "cheatDeath":
                return "the first killing blow leaves 1 health (within " + duration + ")";

            case "healingTakenPercent":
                return Invariant($"{Signed(effect.Percent)} healing received for {duration}");

            default:
                return "";
        }
    }

    /// <summary>The key rows show for an action-bar slot: 1-12 the digit row (0, - and =), 13-24 the same
    /// with Shift, 25-36 (the second bar) with Ctrl. Anything else is "?".</summary>
    public static string KeyName(int slot)
    {
        if (slot is < 1 or > ClassValidator.ActionBarSlots)
        {
            return "?";
        }

        // The slot is folded onto 1-12 for the key. Example: slot 23 gives (22 % 12) + 1 = 11,
        // which is "-" and is shown as "Shift+-".
        int key = (slot - 1) % 12 + 1;
        string name = key switch { 10 => "0", 11 => "-", 12 => "=", _ => key.ToString(System.Globalization.CultureInfo.InvariantCulture) };
        // Slots 1-12 have no modifier, 13-24 use Shift, and 25-36 use Ctrl.
        return slot <= 24 ? (slot <= 12 ? name : "Shift+" + name) : "Ctrl+" + name;
    }

    /// <summary>Appends an ability to a mob's list.</summary>
    public static MobDto AddMobAbility(MobDto mob, string abilityId)
    {
        ArgumentNullException.ThrowIfNull(mob);
        // A mob with no list gets a new one holding just this ability.
        return mob with { Abilities = [.. mob.Abilities ?? [], abilityId] };
    }

    /// <summary>Removes the ability at a position; an unknown position leaves the list untouched.</summary>
    public static MobDto RemoveMobAbility(MobDto mob, int index)
    {
        ArgumentNullException.ThrowIfNull(mob);
        var abilities = mob.Abilities;
        if (abilities is null || index < 0 || index >= abilities.Count)
        {
            return mob;
        }

        var remaining = abilities.Where((_, i) => i != index).ToArray();
        // Removing the last ability stores null rather than an empty list, so an emptied mob looks
        // like one that never had abilities.
        return mob with { Abilities = remaining.Length == 0 ? null : remaining };
    }

    /// <summary>Swaps an ability with its neighbour (-1 up, +1 down); at an end there is nothing to swap with.</summary>
    public static MobDto MoveMobAbility(MobDto mob, int index, int by)
    {
        ArgumentNullException.ThrowIfNull(mob);
        var other = index + Math.Sign(by);
        var abilities = mob.Abilities;
        if (abilities is null || index < 0 || index >= abilities.Count || other < 0 || other >= abilities.Count)
        {
            return mob;
        }

        var moved = abilities.ToArray();
        (moved[index], moved[other]) = (moved[other], moved[index]);
        return mob with { Abilities = moved };
    }

    /// <summary>Appends an ability to a class list at level 1 on the first free key (1-12 the keys 1-9,
    /// 0, - and =; 13-24 the same with Shift; 25-36 with Ctrl), slot 36 when all are taken. Save validates.</summary>
    public static ClassDto AddClassAbility(ClassDto cls, string abilityId)
    {
        ArgumentNullException.ThrowIfNull(cls);
        // This takes the lowest slot from 1 to 36 that no entry uses. When all are taken it falls
        // back to 36, which duplicates that slot, and saving reports it.
        var slot = Enumerable.Range(1, ClassValidator.ActionBarSlots).FirstOrDefault(s => cls.Abilities.All(a => a.Slot != s), ClassValidator.ActionBarSlots);
        return cls with { Abilities = [.. cls.Abilities, new ClassAbilityDto { Ability = abilityId, Level = 1, Slot = slot }] };
    }

    /// <summary>Removes the class ability at a position; an unknown position leaves the class untouched.</summary>
    public static ClassDto RemoveClassAbility(ClassDto cls, int index)
    {
        ArgumentNullException.ThrowIfNull(cls);
        return index >= 0 && index < cls.Abilities.Count
            ? cls with { Abilities = [.. cls.Abilities.Where((_, i) => i != index)] }
            : cls;
    }

    /// <summary>Replaces the class ability at a position; an unknown position leaves the class untouched.</summary>
    public static ClassDto SetClassAbility(ClassDto cls, int index, ClassAbilityDto entry)
    {
        ArgumentNullException.ThrowIfNull(cls);
        ArgumentNullException.ThrowIfNull(entry);
        return index >= 0 && index < cls.Abilities.Count
            ? cls with { Abilities = [.. cls.Abilities.Select((a, i) => i == index ? entry : a)] }
            : cls;
    }

    /// <summary>The fields one class list entry has (its level and its key slot), without the ability id.</summary>
    public static IReadOnlyList<FormField<ClassAbilityDto>> ClassAbilityFields { get; } = new FormField<ClassAbilityDto>[]
    {
        ContentForms.IntField<ClassAbilityDto>("level", "Learned at level", 1, 60, "The level it is learned at.",
            a => a.Level, (a, v) => a with { Level = v }),
        ContentForms.IntField<ClassAbilityDto>("slot", "Key", 1, 36, "Its action-bar slot, 1 to 36 (each once): 1-12 are the keys 1-9, 0, - and =; 13-24 the same keys with Shift; 25-36 (the second bar) the same keys with Ctrl.",
            a => a.Slot, (a, v) => a with { Slot = v }),
    };

    private static IReadOnlyList<FormField<AbilityEffectDto>> WeaponFields { get; } = new FormField<AbilityEffectDto>[]
    {
        ContentForms.FloatField<AbilityEffectDto>("multiplier", "x weapon damage", 0.01f, 5f, "Times the weapon swing's roll (steps of 0.01): 0.5 is half a swing.", e => e.Multiplier, (e, v) => e with { Multiplier = MathF.Round(v, 2) }),
        ContentForms.IntField<AbilityEffectDto>("bonus", "+ bonus", 0, 200, "Added after the multiplier.", e => e.Bonus, (e, v) => e with { Bonus = v }),
    };

    private static FormField<AbilityEffectDto> PerExtraField { get; } = ContentForms.IntField<AbilityEffectDto>("perExtra", "+ per extra point", 0, 20, "Damage added per point of the ability's extra cost spent (Finishing Blow: 2).", e => e.PerExtra, (e, v) => e with { PerExtra = v });

    private static IReadOnlyList<FormField<AbilityEffectDto>> MoveFields(AbilityEffectDto effect) =>
        [
            ContentForms.ChoiceField<AbilityEffectDto>("motion", "Motion", AbilityValidator.MotionKinds, "dashToTarget: straight at your target along the ground, following it if it moves (Charge). Leaps and knockbacks come later.", e => e.Motion ?? "", (e, v) => e with { Motion = v }),
            ContentForms.FloatField<AbilityEffectDto>("speed", "Speed (m/s)", 1f, 40f, "How fast (Charge: 24; running is 7).", e => e.Speed, (e, v) => e with { Speed = MathF.Round(v, 1) }),
            ContentForms.FloatField<AbilityEffectDto>("maxDistance", "Max distance (m)", 0.5f, 40f, "The longest dash, at most the ability's range; sets how long it may take.", e => e.MaxDistance, (e, v) => e with { MaxDistance = MathF.Round(v, 1) }),
            ContentForms.BoolField<AbilityEffectDto>("stopAtReach", "Stop at melee reach", "On: stops where a melee swing reaches (98% of the attack range). Off: stops at the distance below.", e => e.StopAtReach, (e, v) => e with { StopAtReach = v, StopDistance = v ? 0f : e.StopDistance }),
            .. effect.StopAtReach ? Array.Empty<FormField<AbilityEffectDto>>() :
            [
                ContentForms.FloatField<AbilityEffectDto>("stopDistance", "Stop short by (m)", 0f, 40f, "Meters short of the target where it stops; 0 = on the target.", e => e.StopDistance, (e, v) => e with { StopDistance = MathF.Round(v, 1) }),
            ],
            ContentForms.BoolField<AbilityEffectDto>("needsClearPath", "Needs a clear way", "On: refused (\"Something is in the way\") if a prop taller than 0.5 m or ground too steep is on the straight line, and it stops if one gets in the way. Players and mobs never block.", e => e.NeedsClearPath, (e, v) => e with { NeedsClearPath = v }),
        ];

    private static IReadOnlyList<FormField<AbilityEffectDto>> AreaFields(AbilityEffectDto effect)
    {
        var fields = new List<FormField<AbilityEffectDto>>
        {
            ContentForms.ChoiceField<AbilityEffectDto>("shape", "Shape", AbilityValidator.Shapes, "frontCone: in front of you, the angle wide. circleAroundCaster: all around you. circleAtTarget: around your target (in range, and in front for an attack). Required.", e => e.Shape ?? "", AbilityEdits.ChangeShape),
        };
        if (effect.Shape == "frontCone")
        {
            fields.Add(ContentForms.IntField<AbilityEffectDto>("angle", "Angle (degrees)", 1, 180, "The cone's full width, centered on your facing (180 = everything in front).", e => e.Angle, (e, v) => e with { Angle = v }));
        }

        fields.Add(ContentForms.FloatField<AbilityEffectDto>("radius", "Radius (m)", 0.5f, 40f, "How far from its center it reaches.", e => e.Radius, (e, v) => e with { Radius = MathF.Round(v, 1) }));
        fields.Add(ContentForms.IntField<AbilityEffectDto>("maxTargets", "Max targets", 1, 40, "It lands on at most this many, nearest first.", e => e.MaxTargets, (e, v) => e with { MaxTargets = v }));
        return fields;
    }

    /// <summary>How long an ability's auras may last: 200 ticks in an ability with a glow, otherwise an hour.</summary>
    public static int AuraDurationLimit(AbilityDto? ability) =>
        ability is not null && ability.Effects.Any(e => e.Kind == "radiance") ? 200 : 72000;

    private static IReadOnlyList<FormField<AbilityEffectDto>> AuraFields(AbilityEffectDto effect, AbilityDto? ability)
    {
        var fields = new List<FormField<AbilityEffectDto>>
        {
            ContentForms.ChoiceField<AbilityEffectDto>("aura", "Aura", AbilityValidator.AuraKinds, "What the aura does. Picking another kind starts its numbers over.", e => e.Aura ?? "", AbilityEdits.ChangeAura),
        };
        if (effect.Aura == "statPercent")
        {
            fields.Add(ContentForms.ChoiceField<AbilityEffectDto>("stat", "Stat", AbilityValidator.AuraStats, "Which number it changes: one stat, all four, or max health itself.", e => e.Stat ?? "", (e, v) => e with { Stat = v }));
        }

        int limit = AuraDurationLimit(ability);
        // The limit is compared with the hour cap to choose which help text is shown. That keeps
        // the wording in step with the cap AuraDurationLimit returns.
        string durationHelp = limit != 72000
            ? $"How long it lasts (20 ticks = 1 s; up to {limit} in an ability with a glow, which renews it every second: it ends this long after a friend leaves the glow)."
            : "How long it lasts (20 ticks = 1 s; up to 72000, one hour).";
        fields.Add(ContentForms.IntField<AbilityEffectDto>("durationTicks", "Duration (ticks)", 1, limit, durationHelp, e => e.DurationTicks, (e, v) => e with { DurationTicks = v }));
        if (AbilityValidator.IsOverTime(effect.Aura))
        {
            // The period's upper bound is the hour cap and does not follow the duration limit. The
            // divisibility rule is checked elsewhere, not by this field.
            fields.Add(ContentForms.IntField<AbilityEffectDto>("periodTicks", "Every (ticks)", 1, 72000,
                "Ticks between two ticks of it; must divide the duration, at most 100 ticks of it (up to 72000, one tick at the end of a one-hour aura).",
                e => e.PeriodTicks, (e, v) => e with { PeriodTicks = v }));
        }
        switch (effect.Aura)
        {
            case "damageOverTime":
                fields.Add(ContentForms.FloatField<AbilityEffectDto>("multiplier", "x weapon damage (total)", 0f, 5f, "The whole aura's damage, times the user's weapon roll (steps of 0.01); 0 = none.", e => e.Multiplier, (e, v) => e with { Multiplier = MathF.Round(v, 2) }));
                fields.Add(ContentForms.IntField<AbilityEffectDto>("amount", "+ damage (total)", 0, 500, "Added to the total; split evenly over the ticks.", e => e.Amount, (e, v) => e with { Amount = v }));
                fields.Add(WitsField);
                break;
            case "healOverTime":
                fields.Add(ContentForms.IntField<AbilityEffectDto>("percent", "% of max health (total)", 0, 100, "The whole aura's healing, in percent of the user's max health.", e => e.Percent, (e, v) => e with { Percent = v }));
                fields.Add(ContentForms.IntField<AbilityEffectDto>("amount", "+ healing (total)", 0, 500, "Added to the total; split evenly over the ticks.", e => e.Amount, (e, v) => e with { Amount = v }));
                fields.Add(WitsField);
                break;
            case "fasterCast":
                fields.Add(ContentForms.IntField<AbilityEffectDto>("percent", "Cast time -%", 1, 90, "The next cast of the ability below takes this much less time; that cast uses it up.", e => e.Percent, (e, v) => e with { Percent = v }));
                fields.Add(ContentForms.LongTextField<AbilityEffectDto>("ability", "Ability sped up", 64, "The ability id whose next cast is faster (it must have a cast time).", e => e.Ability ?? "", (e, v) => e with { Ability = v }));
                break;
            case "absorb":
                fields.Add(ContentForms.IntField<AbilityEffectDto>("percent", "% of max health", 0, 100, "Damage it takes before health does, in percent of the user's max health.", e => e.Percent, (e, v) => e with { Percent = v }));
                fields.Add(ContentForms.IntField<AbilityEffectDto>("amount", "+ damage", 0, 500, "Added to what it absorbs.", e => e.Amount, (e, v) => e with { Amount = v }));
                fields.Add(WitsField);
                break;
            case "resourceOverTime":
                fields.Add(ContentForms.IntField<AbilityEffectDto>("percent", "% of the resource (total)", 1, 100, "How much of the bearer's resource maximum comes back in all, split evenly over the ticks.", e => e.Percent, (e, v) => e with { Percent = v }));
                break;
            case "instantCasts":
                fields.Add(ContentForms.IntField<AbilityEffectDto>("amount", "Instant casts", 1, 10, "How many of the next casts are instant.", e => e.Amount, (e, v) => e with { Amount = v }));
                break;
            case "statPercent" or "damageTakenPercent" or "damageDealtPercent":
                fields.Add(ContentForms.IntField<AbilityEffectDto>("percent", "Percent (+/-)", -90, 100, "Signed, not 0. Harmful: a stat or damage dealt below 0, damage taken above 0 (enemy abilities); the rest is helpful (friendly and self).", e => e.Percent, (e, v) => e with { Percent = v }));
                break;
            case "slow":
                fields.Add(ContentForms.IntField<AbilityEffectDto>("percent", "Slow %", 1, 99, "How much slower the target moves (the strongest slow counts).", e => e.Percent, (e, v) => e with { Percent = v }));
                break;
            case "redirect":
                fields.Add(ContentForms.IntField<AbilityEffectDto>("percent", "Share to protector %", 1, 100, "This much of every hit the bearer takes goes to you (the caster) instead, before either side's Guard; up to 100.", e => e.Percent, (e, v) => e with { Percent = v }));
                break;
            case "healingTakenPercent":
                fields.Add(ContentForms.IntField<AbilityEffectDto>("percent", "Healing received +%", 1, 100, "The bearer receives this much more healing (from 1 up to 100). Helpful auras of this kind add up; Weariness in a duel still lowers it.", e => e.Percent, (e, v) => e with { Percent = v }));
                break;
            case "reflect":
                fields.Add(ContentForms.IntField<AbilityEffectDto>("percent", "Dealt back %", 1, 100, "This much of the melee damage that lands on the bearer is dealt back to the attacker; up to 100.", e => e.Percent, (e, v) => e with { Percent = v }));
                break;
        }

        return fields;
    }

    private static FormField<AbilityEffectDto> WitsField { get; } = ContentForms.FloatField<AbilityEffectDto>("wits", "+ Wits x", 0f, 5f, "The user's Wits times this is added (steps of 0.01; 0.3 is \"Wits x 1.5 / 5\"); 0 = none.", e => e.Wits, (e, v) => e with { Wits = MathF.Round(v, 2) });

    /// <summary>The name a stat-percent aura shows for its stat.</summary>
    private static string StatName(string stat) => stat switch
    {
        "brawn" => "Brawn",
        "grace" => "Grace",
        "heart" => "Heart",
        "wits" => "Wits",
        "all" => "all stats",
        "maxHealth" => "max health",
        _ => "(pick a stat)",
    };

    /// <summary>A duration in ticks as a plain number (20 ticks = 1 s), in the largest whole unit.</summary>
    private static string Duration(int ticks)
    {
        // Durations under a minute, or not made of whole seconds, are shown in seconds with up to
        // two decimals. Example: 30 ticks is 1.5 s.
        if (ticks < 20 * 60 || ticks % 20 != 0)
        {
            return Invariant($"{ticks / 20.0:0.##} s");
        }

        var seconds = ticks / 20;
        // Longer durations use the largest whole unit. Examples: 72000 ticks is 3600 s, shown as 1
        // h. 1500 ticks is 75 s, shown as 1 min 15 s. 3600 ticks is 3 min.
        return seconds % 3600 == 0 ? Invariant($"{seconds / 3600} h")
            : seconds % 60 != 0 ? Invariant($"{seconds / 60} min {seconds % 60} s")
            : Invariant($"{seconds / 60} min");
    }

    /// <summary>A tick period as its length in seconds.</summary>
    private static string Period(int ticks) => Invariant($"{ticks / 20.0:0.0#} s");

    /// <summary>The rank numbers an ability uses (a rank overrides at least one): one entry per field a
    /// rank can change, "durationTicks" standing for an aura's duration or a stun's, a silence's, a
    /// slow's or a root's (one ability tells them apart by its others), the aura's numbers only once an
    /// effect uses one, so an ability never carries knobs its spells have nothing to do with.</summary>
    public static IReadOnlyList<string> RankNumbers(AbilityDto ability)
    {
        ArgumentNullException.ThrowIfNull(ability);
        bool Has(string kind) => ability.Effects.Any(e => e.Kind == kind);
        bool AuraUses(string field) => ability.Effects.Any(e => e.Kind == "applyAura" && AbilityValidator.FieldsOf("applyAura", e.Aura).Contains(field));
        // Cost is always a rank number, even for an ability with no other knobs.
        var numbers = new List<string> { "cost" };
        if (Has("weaponDamage"))
        {
            numbers.Add("bonus");
        }

        if (Has("flatDamage") || Has("heal"))
        {
            numbers.AddRange(["min", "max"]);
        }

        if (Has("gainResource"))
        {
            numbers.Add("gain");
        }

        // One "durationTicks" knob covers every control effect and every aura. NumberOf reads it
        // from the first such effect in the list.
        if (ability.Effects.Any(e => e.Kind is "stun" or "slow" or "root" or "taunt" or "interrupt" or "applyAura" or "incapacitate"))
        {
            numbers.Add("durationTicks");
        }

        if (AuraUses("amount"))
        {
            numbers.Add("auraAmount");
        }

        if (AuraUses("percent"))
        {
            numbers.Add("auraPercent");
        }

        return numbers;
    }

    /// <summary>What the ability looks like at a rank: its base, then every rank's overrides up to and
    /// including it (the progression editor's preview, and how a rank above another one reads).</summary>
    public static AbilityDto AtRank(AbilityDto ability, int rank)
    {
        ArgumentNullException.ThrowIfNull(ability);
        var shown = ability with { Ranks = null };
        var ranks = ability.Ranks ?? [];
        // The loop starts at 1 because rank 0 is the base itself, so its overrides are never
        // applied. It stops before the rank asked for. Example: rank 3 with five ranks applies
        // ranks[1] and ranks[2]. Rank 0 or 1 gives the base with no ranks.
        for (int i = 1; i < Math.Min(rank, ranks.Count); i++)
        {
            shown = AbilityValidator.ApplyRank(shown, ranks[i]);
        }

        return shown;
    }

    /// <summary>A rank number's value in the unit the editor shows and promises, or null when unknown.</summary>
    public static int? NumberOf(AbilityDto ability, string name)
    {
        ArgumentNullException.ThrowIfNull(ability);
        AbilityEffectDto? Find(Func<AbilityEffectDto, bool> match) => ability.Effects.FirstOrDefault(match);
        return name switch
        {
            "cost" => ability.Cost,
            "bonus" => Find(e => e.Kind == "weaponDamage")?.Bonus,
            "min" => Find(e => e.Kind is "flatDamage" or "heal")?.Min,
            "max" => Find(e => e.Kind is "flatDamage" or "heal")?.Max,
            "gain" => Find(e => e.Kind == "gainResource")?.Amount,
            "durationTicks" => Find(e => e.Kind is "stun" or "slow" or "root" or "taunt" or "interrupt" or "applyAura" or "incapacitate") is { } e ? (e.Kind == "applyAura" ? e.DurationTicks : e.Ticks) : null,
            "auraAmount" => Find(e => AuraUses(e, "amount"))?.Amount,
            "auraPercent" => Find(e => AuraUses(e, "percent"))?.Percent,
            _ => null,
        };
    }

    /// <summary>
    /// This mirrors the local AuraUses in RankNumbers, so NumberOf and RankNumbers agree on which
    /// auras carry amount and percent.
    /// </summary>
    internal static bool AuraUses(AbilityEffectDto e, string field) =>
        e.Kind == "applyAura" && AbilityValidator.FieldsOf("applyAura", e.Aura).Contains(field);

    /// <summary>A rank number's value, or null when the rank does not change it.</summary>
    public static int? RankValue(AbilityRankDto rank, string name)
    {
        ArgumentNullException.ThrowIfNull(rank);
        return name switch
        {
            "cost" => rank.Cost,
            "bonus" => rank.Bonus,
            "min" => rank.Min,
            "max" => rank.Max,
            "gain" => rank.Gain,
            "durationTicks" => rank.DurationTicks,
            "auraAmount" => rank.AuraAmount,
            "auraPercent" => rank.AuraPercent,
            _ => null,
        };
    }

    /// <summary>The rank with a number set or cleared; an unknown name returns it unchanged.</summary>
    public static AbilityRankDto WithRankValue(AbilityRankDto rank, string name, int? value)
    {
        ArgumentNullException.ThrowIfNull(rank);
        return name switch
        {
            "cost" => rank with { Cost = value },
            "bonus" => rank with { Bonus = value },
            "min" => rank with { Min = value },
            "max" => rank with { Max = value },
            "gain" => rank with { Gain = value },
            "durationTicks" => rank with { DurationTicks = value },
            "auraAmount" => rank with { AuraAmount = value },
            "auraPercent" => rank with { AuraPercent = value },
            _ => rank,
        };
    }

    /// <summary>The fields one rank has: its level and its price, and for a rank after the first one
    /// switch per rank number the ability uses, plus the number itself while the rank changes it.</summary>
    public static IReadOnlyList<FormField<AbilityRankDto>> RankFields(AbilityDto ability, int index)
    {
        ArgumentNullException.ThrowIfNull(ability);
        string prefix = $"ranks[{index}]";
        var fields = new List<FormField<AbilityRankDto>>
        {
            ContentForms.IntField<AbilityRankDto>(prefix, "Level", 1, 60, index == 0 ? "Rank 1 is learned at the level the class lists it at (they must be the same)." : "The level it can be learned from; above the rank before's.", r => r.Level, (r, v) => r with { Level = v }),
            ContentForms.IntField<AbilityRankDto>(prefix, "Price (copper)", 0, 100000, "What the trainer charges, in copper (100 copper = 1 silver); 0 = free. \"Suggest price\" uses the progression file's guideline.", r => r.Price, (r, v) => r with { Price = v }),
        };
        // Rank 1 (index 0) is the ability's own values, so it only gets level and price. An index
        // past the list gets those two as well and no per-number switches.
        if (index == 0 || ability.Ranks is null || index >= ability.Ranks.Count)
        {
            return fields;
        }

        // AtRank(ability, index) applies ranks 1 to index-1. So every toggle and number below
        // starts from the value the rank before ends on, not from the base.
        var prior = AtRank(ability, index); // what this rank changes from, as its form shows it
        foreach (var number in RankNumbers(ability))
        {
            var (label, low, high) = number switch
            {
                "cost" => ("Cost", 0, 100),
                "bonus" => ("Weapon + bonus", 0, 200),
                "min" => (Heals(ability) ? "Heal min" : "Damage min", 1, 500),
                "max" => (Heals(ability) ? "Heal max" : "Damage max", 1, 500),
                "gain" => ("Resource gained", 1, 100),
                "durationTicks" => ("Duration (ticks)", 1, RankDurationLimit(ability)),
                "auraAmount" => ("Aura amount", 0, 500),
                _ => ("Aura percent", -90, 100),
            };
            // A number the prior ability cannot resolve starts at 0. Switching the toggle on then
            // stores 0, which may be below the field's low bound. Save validation is what rejects
            // that.
            int start = NumberOf(prior, number) ?? 0;
            fields.Add(ContentForms.BoolField<AbilityRankDto>(prefix, $"Changes {label.ToLowerInvariant()}", $"On: this rank sets a new value (it starts at the rank before's, {start}). Off: unchanged from the rank before.",
                r => RankValue(r, number) is not null,
                (r, v) => WithRankValue(r, number, v ? start : null)));
            // The number field appears only while the stored rank sets a value. The check reads
            // ability.Ranks, not the form's working copy.
            if (RankValue(ability.Ranks[index], number) is not null)
            {
                fields.Add(ContentForms.IntField<AbilityRankDto>(prefix, label, low, high,
                    number == "durationTicks"
                        ? $"The new value from this rank on (rank before: {start}; up to {high}, the effect's own limit)."
                        : $"The new value from this rank on (rank before: {start}).",
                    r => RankValue(r, number) ?? 0, (r, v) => WithRankValue(r, number, v)));
            }
        }

        return fields;
    }

    /// <summary>
    /// The label follows the first flat-damage or heal effect, the same one NumberOf reads min and
    /// max from.
    /// </summary>
    private static bool Heals(AbilityDto ability) => ability.Effects.FirstOrDefault(e => e.Kind is "flatDamage" or "heal")?.Kind == "heal";

    /// <summary>The most a rank's duration may be: 600 ticks when the ability (or an arrival of it) has a
    /// control effect, and never more than its auras may last.</summary>
    public static int RankDurationLimit(AbilityDto ability)
    {
        ArgumentNullException.ThrowIfNull(ability);
        int limit = 72000;
        // Arrivals count too. A control effect nested in a dash's arrivals caps the rank's
        // duration at 600 ticks.
        foreach (var e in AbilityValidator.WithArrivals(ability.Effects))
        {
            if (e.Kind is "stun" or "slow" or "taunt" or "interrupt" or "incapacitate" or "root")
            {
                limit = Math.Min(limit, 600);
            }
        }

        // The cap is the smaller of the control limit and the aura limit. With a glow that gives
        // 200.
        return Math.Min(limit, AuraDurationLimit(ability));
    }

    /// <summary>What this rank changes, one line, for the editor's list ("nothing" for a no-op rank).</summary>
    public static string RankChangeText(AbilityRankDto rank)
    {
        ArgumentNullException.ThrowIfNull(rank);
        var changed = new[] { "cost", "bonus", "min", "max", "gain", "durationTicks", "auraAmount", "auraPercent" }
            .Where(n => RankValue(rank, n) is not null).Select(n => Invariant($"{n} {RankValue(rank, n)}")).ToArray();
        return changed.Length == 0 ? "nothing" : string.Join(", ", changed);
    }

    /// <summary>What a ranked ability must look like to be saved: <see cref="AbilityValidator.RankProblems"/>
    /// for the ability and <paramref name="cap"/>, plus rank 1 learned at the level the class lists the
    /// ability at (<paramref name="classLevel"/>). Empty when there is nothing wrong.</summary>
    public static IReadOnlyList<string> RankProblems(AbilityDto ability, int? cap, int? classLevel)
    {
        ArgumentNullException.ThrowIfNull(ability);
        var problems = AbilityValidator.RankProblems(ability, cap).ToList();
        var ranks = ability.Ranks;
        // This check applies only when a class lists the ability. With no class level, rank 1's
        // level is not compared.
        if (ranks is { Count: > 0 } && classLevel is { } listed && ranks[0].Level != listed)
        {
            problems.Add($"rank 1 is at level {ranks[0].Level}, but the class lists it at level {listed}; they must be the same.");
        }

        return problems;
    }

    /// <summary>The suggested price for learning an ability at a level: the progression's copper×level²
    /// guideline, at most 10 000 000 copper (level 1, or a progression without the guideline: 0).</summary>
    public static int SuggestedPrice(int level, ProgressionDto progression)
    {
        ArgumentNullException.ThrowIfNull(progression);
        return level <= 1 ? 0
            : (int)Math.Clamp((long)progression.Training.CopperPerLevelSquared * level * level, 0L, 10_000_000L);
    }

    /// <summary>The level an ability is learned at on any of the classes, or null when none lists it.</summary>
    public static int? ClassLevel(IEnumerable<ClassDto> classes, string abilityId)
    {
        ArgumentNullException.ThrowIfNull(classes);
        foreach (var cls in classes)
        {
            foreach (var entry in cls.Abilities)
            {
                if (entry.Ability == abilityId)
                {
                    // The first class that lists the ability decides the level. Other classes
                    // listing it at another level are not looked at.
                    return entry.Level;
                }
            }
        }

        return null;
    }

    /// <summary>Turns an ability ranked: its current values become rank 1, learned at the class's level
    /// and priced by the guideline; an ability already carrying ranks comes back as it is.</summary>
    public static AbilityDto MakeRanked(AbilityDto ability, int? classLevel, ProgressionDto progression)
    {
        ArgumentNullException.ThrowIfNull(ability);
        // An empty but non-null rank list also counts as ranked, and is returned as it is.
        if (ability.Ranks is not null)
        {
            return ability;
        }

        // A missing class level, or one below 1, becomes level 1, which is priced at 0.
        int level = Math.Max(1, classLevel ?? 1);
        return ability with { Ranks = [new AbilityRankDto { Level = level, Price = SuggestedPrice(level, progression) }] };
    }

    /// <summary>Turns an ability back to a single rank: no progression list, and every value it has.</summary>
    public static AbilityDto MakeSingleRank(AbilityDto ability)
    {
        ArgumentNullException.ThrowIfNull(ability);
        return ability with { Ranks = null };
    }

    /// <summary>Appends a rank, one level above the last (priced by the guideline); an ability without
    /// ranks comes back as it is.</summary>
    public static AbilityDto AddRank(AbilityDto ability, ProgressionDto progression)
    {
        ArgumentNullException.ThrowIfNull(ability);
        var ranks = ability.Ranks;
        // AddRank needs a last rank to step up from, so an empty list is left alone too.
        if (ranks is null || ranks.Count == 0)
        {
            return ability;
        }

        int level = ranks[^1].Level + 1;
        return ability with { Ranks = [.. ranks, new AbilityRankDto { Level = level, Price = SuggestedPrice(level, progression) }] };
    }

    /// <summary>Removes the last rank; a single-rank ability comes back as it is (MakeSingleRank removes them all).</summary>
    public static AbilityDto RemoveLastRank(AbilityDto ability)
    {
        ArgumentNullException.ThrowIfNull(ability);
        // RemoveLastRank keeps at least one rank. Dropping to no ranks is MakeSingleRank's job.
        return ability.Ranks is { Count: > 1 } ranks ? ability with { Ranks = [.. ranks.Take(ranks.Count - 1)] } : ability;
    }

    /// <summary>Replaces the rank at a position; an unknown position returns the ability unchanged.</summary>
    public static AbilityDto SetRank(AbilityDto ability, int index, AbilityRankDto rank)
    {
        ArgumentNullException.ThrowIfNull(ability);
        ArgumentNullException.ThrowIfNull(rank);
        return ability.Ranks is { } ranks && index >= 0 && index < ranks.Count
            ? ability with { Ranks = [.. ranks.Select((r, i) => i == index ? rank : r)] }
            : ability;
    }

    /// <summary>Sets a rank's price to the guideline; an unknown position returns the ability unchanged.</summary>
    public static AbilityDto SuggestRankPrice(AbilityDto ability, int index, ProgressionDto progression)
    {
        ArgumentNullException.ThrowIfNull(ability);
        return ability.Ranks is { } ranks && index >= 0 && index < ranks.Count
            && SetRank(ability, index, ranks[index] with { Price = SuggestedPrice(ranks[index].Level, progression) }) is { } rank
                ? rank
                : ability;
    }

    /// <summary>
    /// Zero and negatives are printed with their own sign, and only positives get a "+".
    /// </summary>
    private static string Signed(int percent) => percent <= 0 ? Invariant($"{percent}%") : Invariant($"+{percent}%");

    /// <summary>
    /// All preview numbers use the invariant culture, so a decimal always prints with a point
    /// whatever the machine's locale.
    /// </summary>
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
