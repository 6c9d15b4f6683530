using System.Globalization;
using System.Text;
using Renvevik.Sim;
namespace Renvevik.WorldApi;

/// <summary>
/// The one place ability text is written. Every sentence is composed from an ability's own data with
/// these pure functions, so no surface keeps a hand-written copy that can disagree with another.
/// </summary>
public static class AbilityText
{
    /// <summary>
    /// The server's refusal names, as the one sentence every surface says. <paramref name="resourceName"/>
    /// is the class's bar ("mana" for a wiz); empty falls back to "resource".
    /// </summary>
    public static string Refusal(AbilityFailure reason, string? resourceName = null) => reason switch
    {
        AbilityFailure.Dead => "You are dead.",
        AbilityFailure.Stunned => "You are stunned.",
        AbilityFailure.NotKnown => "You haven't learned that yet.",
        AbilityFailure.NotReady => "Not ready yet.",
        AbilityFailure.NotEnoughResource => $"Not enough {(string.IsNullOrEmpty(resourceName) ? "resource" : resourceName)}.",
        AbilityFailure.NoTarget => "You have no target.",
        AbilityFailure.InvalidTarget => "Invalid target.",
        AbilityFailure.OutOfRange => "Out of range.",
        AbilityFailure.NotInFront => "Target must be in front of you.",
        AbilityFailure.TargetHealthTooHigh => "Your target's health is too high.",
        AbilityFailure.Moving => "You can't do that while moving.",
        AbilityFailure.Casting => "You are already casting.",
        AbilityFailure.Silenced => "You are silenced.",
        AbilityFailure.NothingToRemove => "Your target has nothing to remove.",
        AbilityFailure.Interrupted => "Interrupted.",
        AbilityFailure.InCombat => "You can't do that in combat.",
        AbilityFailure.TargetLockedOut => "Your target can't get that again yet.",
        AbilityFailure.NoOffer => "There is nothing to answer.",
        AbilityFailure.TooClose => "Too close.",
        AbilityFailure.PathBlocked => "Something is in the way.",
        AbilityFailure.NotInLineOfSight => "Target not in line of sight.",
        AbilityFailure.TargetNotAttackable => "You can't attack them unless they're flagged for PvP.",
        AbilityFailure.Rooted => "Rooted.",
        _ => string.Empty,
    };

    /// <summary>
    /// Why a cast stopped: moving and interruption both read "Interrupted."; any other reason reads as
    /// its refusal.
    /// </summary>
    public static string CastStopped(AbilityFailure reason, string? resourceName = null) =>
        reason is AbilityFailure.Moving or AbilityFailure.Interrupted
            ? "Interrupted."
            : Refusal(reason, resourceName);

    /// <summary>
    /// What an ability does, mechanically, with the numbers already applied, in the order of
    /// <see cref="AbilityDef.Effects"/>. An aura on a glowing ability reads as part of the glow.
    /// </summary>
    public static string Describe(AbilityDef ability, string? resourceName = null)
    {
        ArgumentNullException.ThrowIfNull(ability);
        // A null or empty resource name falls back to the generic word "resource" in every clause
        // of the description.
        var resource = string.IsNullOrEmpty(resourceName) ? "resource" : resourceName;
        var text = new StringBuilder();

        // The glow lead-in first, with its radius.
        var glow = ability.Radiance;
        // The glow lead-in comes before any effect text so that the glow's auras can read as what
        // nearby players get.
        if (glow is not null)
            text.Append(string.Create(CultureInfo.InvariantCulture,
                $"a glow: you and friendly players within {glow.Radius:0.#} m get"));

        // The first flag is only cleared by glow auras. Non-aura effects are separated by the
        // comma check below instead.
        var first = true;
        foreach (var effect in ability.Effects)
        {
            // Area and radiance entries are skipped here because ability.Area is appended once
            // after the loop and the glow is stated as the lead-in and closing clause. Listing
            // them here too would say them twice.
            if (effect is AreaEffect or RadianceEffect) continue; // delivery and glow are stated at the end
            // An aura the caster's glow hands out, named for its reason.
            if (glow is not null && effect is ApplyAuraEffect buff)
            {
                // The first aura after the lead-in continues "...get" with a space and each later
                // one joins with " and ". This yields "a glow: you and friendly players within 8 m
                // get armor +10% and damage taken -5%".
                text.Append(first ? " " : " and ").Append(WhileGlowing(buff));
                first = false;
                continue;
            }
            // A comma goes before every effect except one that starts an empty builder. After a
            // glow lead-in, the builder is never empty, so non-aura effects follow the glow text
            // with a comma.
            if (text.Length > 0) text.Append(", ");
            text.Append(effect switch
            {
                WeaponDamageEffect strike => string.Create(CultureInfo.InvariantCulture,
                    $"weapon damage x{strike.MultiplierPercent / 100.0:0.##}{(strike.Bonus > 0 ? $" + {strike.Bonus}" : string.Empty)}{(strike.BonusPerExtra > 0 ? $" + {strike.BonusPerExtra} per extra {resource}" : string.Empty)}"),
                FlatDamageEffect flat => (flat.Min != flat.Max
                    ? string.Create(CultureInfo.InvariantCulture, $"{flat.Min}-{flat.Max} damage")
                    : string.Create(CultureInfo.InvariantCulture, $"{flat.Min} damage")) + WitsPart(flat.WitsPercent),
                InterruptEffect interrupt => $"interrupts a cast; the caster can't use abilities for {Seconds(interrupt.LockoutTicks)}",
                HealEffect heal => (heal.Min != heal.Max
                    ? string.Create(CultureInfo.InvariantCulture, $"heals {heal.Min}-{heal.Max}")
                    : string.Create(CultureInfo.InvariantCulture, $"heals {heal.Min}")) + WitsPart(heal.WitsPercent),
                CleanseEffect => "removes one harmful aura",
                ScaleThreatEffect scale => scale.Percent != 50
                    ? string.Create(CultureInfo.InvariantCulture, $"your threat on every enemy becomes {scale.Percent}%")
                    : "halves your threat on every enemy",
                RaiseEffect raise => string.Create(CultureInfo.InvariantCulture,
                    $"brings a dead player back where they lie with {raise.HealthPercent}% health, if they accept"),
                IncapacitateEffect sheep => string.Create(CultureInfo.InvariantCulture,
                    $"can't act for {Seconds(sheep.Ticks)} (any damage ends it)"),
                DispelEffect => "removes one helpful aura",
                DetonateEffect => "your burn on the target deals the rest of its damage at once",
                GainResourceEffect resource_ => string.Create(CultureInfo.InvariantCulture, $"+{resource_.Amount} {resource}"),
                StunEffect stun => $"stuns {Seconds(stun.Ticks)}",
                RootEffect root => $"roots for {Seconds(root.Ticks)}",
                SlowEffect slow => string.Create(CultureInfo.InvariantCulture,
                    $"slows {slow.Percent}% for {Seconds(slow.Ticks)}"),
                TauntEffect taunt => $"taunts for {Seconds(taunt.Ticks)}",
                ExtraThreatEffect threat => string.Create(CultureInfo.InvariantCulture, $"+{threat.Percent}% threat"),
                ApplyAuraEffect aura => Aura(aura),
                MoveEffect move => Move(move, resource),
                SummonCompanionEffect => "calls your companion to your side",
                DismissCompanionEffect => "sends your companions away",
                CompanionCommandEffect command => command.Command switch
                {
                    CompanionCommandKind.Attack => "sends your companion at the target",
                    CompanionCommandKind.Recall => "calls your companion back to your side, guarding",
                    _ when command.Stance is { } stance => $"your companion is {stance.ToString().ToLowerInvariant()}",
                    _ => "?",
                },
                ReviveCompanionEffect rouse => string.Create(CultureInfo.InvariantCulture,
                    $"rouses your fallen companion with {rouse.HealthPercent}% health"),
                _ => "?",
            });
        }

        // The area clause follows the effects with a space rather than a comma, so it reads as
        // where those effects land: "12 damage on up to 5 within 8 m of you".
        if (ability.Area is { } area) text.Append(' ').Append(Area(area));
        // This closing clause applies only to glowing abilities. It follows the area clause, if
        // there is one.
        if (glow is not null) text.Append(", renewed every second; one glow at a time, it ends if you die");
        // The lockout ticks are converted by Seconds, so 600 ticks reads "30 s".
        if (ability.TargetLockoutTicks > 0) text.Append($"; not again on the same target for {Seconds(ability.TargetLockoutTicks)}");
        // The damage-taken change the caster carries while the cast runs.
        if (ability.CastDamageTakenPercent != 0) text.Append(string.Create(CultureInfo.InvariantCulture,
            $"; while you cast it, damage taken {ability.CastDamageTakenPercent}%"));

        var sentence = text.ToString();
        // This capitalises only the first character of the finished sentence. An empty
        // description, such as one whose effects were all skipped, is returned unchanged rather
        // than indexed.
        return sentence.Length <= 0 ? sentence : char.ToUpperInvariant(sentence[0]) + sentence[1..];
    }

    /// <summary>
    /// An ability's name for display, with its rank when it has more than one.
    /// </summary>
    public static string NameWithRank(AbilityDef ability, int rank, int rankCount)
    {
        ArgumentNullException.ThrowIfNull(ability);
        // A single-rank ability, or a rank count of zero or less, shows the bare name without
        // "(Rank n)".
        return rankCount > 1
            ? string.Create(CultureInfo.InvariantCulture, $"{ability.Name} (Rank {rank})")
            : ability.Name;
    }

    /// <summary>
    /// The one structured ability tooltip: name, description, and parameter terms. Surfaces may format
    /// these lines for their own UI, but none repeats the rules they explain.
    /// </summary>
    public static IReadOnlyList<string> Tooltip(AbilityDef ability, int rank, int rankCount, string? resourceName = null)
    {
        ArgumentNullException.ThrowIfNull(ability);
        return [NameWithRank(ability, rank, rankCount), Describe(ability, resourceName), Terms(ability, resourceName)];
    }

    /// <summary>The parameters beside the name on a tooltip's second line: cost, range, cast time, conditions and cooldown.</summary>
    public static string Terms(AbilityDef ability, string? resourceName = null)
    {
        ArgumentNullException.ThrowIfNull(ability);
        // The order of the parts is the order the tooltip shows them in: cost, extra cost, range,
        // conditions, cast time, health gate, cooldown, global cooldown.
        var parts = new List<string>();
        if (ability.Cost > 0)
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"{ability.Cost} {(string.IsNullOrEmpty(resourceName) ? "resource" : resourceName)}"));
        if (ability.ExtraCost > 0) parts.Add(string.Create(CultureInfo.InvariantCulture, $"up to {ability.ExtraCost} more"));
        // A self-targeted ability always reads "self" whatever its range. A minimum range only
        // shows alongside a positive maximum, as in "8-30 m". A range of zero or less reads
        // "around you".
        parts.Add(ability.Target == AbilityTarget.Self ? "self"
            : ability.Range > 0 && ability.MinRange > 0
                ? string.Create(CultureInfo.InvariantCulture, $"{ability.MinRange:0.#}-{ability.Range:0.#} m")
                : ability.Range > 0 ? string.Create(CultureInfo.InvariantCulture, $"{ability.Range:0.#} m") : "around you");
        if (ability.OutOfCombatOnly) parts.Add("out of combat only");
        if (ability.CastTicks > 0) parts.Add($"{Seconds(ability.CastTicks)} cast");
        if (ability.TargetHealthBelowPercent > 0) parts.Add(string.Create(CultureInfo.InvariantCulture, $"target under {ability.TargetHealthBelowPercent}% health"));
        if (ability.CooldownTicks > 0) parts.Add($"{Seconds(ability.CooldownTicks)} cooldown");
        // Only the exception is stated; triggering the global cooldown is assumed and not printed.
        if (!ability.TriggersGlobalCooldown) parts.Add("off the global cooldown");
        return string.Join(", ", parts);
    }

    /// <summary>The area an ability reaches: its shape, radius and how many it hits.</summary>
    public static string Area(AreaEffect area) => area.Shape switch
    {
        AreaShape.FrontCone => string.Create(CultureInfo.InvariantCulture, $"on up to {area.MaxTargets} in a {area.AngleDegrees}-degree cone within {area.Radius:0.#} m"),
        AreaShape.CircleAroundCaster => string.Create(CultureInfo.InvariantCulture, $"on up to {area.MaxTargets} within {area.Radius:0.#} m of you"),
        _ => string.Create(CultureInfo.InvariantCulture, $"on up to {area.MaxTargets} within {area.Radius:0.#} m of the target"),
    };

    /// <summary>A buff effect inside a radiance, named for its reason rather than as a standalone aura.</summary>
    public static string WhileGlowing(ApplyAuraEffect a)
    {
        ArgumentNullException.ThrowIfNull(a);
        // The sign is applied the same way as in Aura, so a glow's "armor +10%" matches the
        // standalone aura text.
        var signed = a.Percent > 0
            ? string.Create(CultureInfo.InvariantCulture, $"+{a.Percent}")
            : a.Percent.ToString(CultureInfo.InvariantCulture);
        // The percent kinds drop the duration because the glow line already says it is renewed
        // every second. Any other kind falls back to the full Aura wording, duration included.
        return a.Kind switch
        {
            AuraKind.StatPercent => AuraText.StatName(a.Stat) + " " + signed + "%",
            AuraKind.DamageTakenPercent => "damage taken " + signed + "%",
            AuraKind.DamageDealtPercent => "damage dealt " + signed + "%",
            AuraKind.HealingTakenPercent => "healing received " + signed + "%",
            _ => Aura(a),
        };
    }

    // The HUD's and map's buff and own-aura sentences, in the same words the ability text uses: the effect
    // the aura applies ("12 damage over 12 s", "heals 14-28 over 12 s", "weapon damage x1.2", "stuns 2 s").
    /// <summary>An aura's own terms for a tooltip ("absorbs 20-30 damage for 18 s", "slows 35% for 3 s").</summary>
    public static string Aura(ApplyAuraEffect a)
    {
        // Every aura kind shares this one duration, turned into text once.
        var duration = Seconds(a.DurationTicks);
        // MultiplierPercent is in hundredths, so 150 reads "x1.5" and 125 reads "x1.25".
        var delta = a.MultiplierPercent > 0
            ? string.Create(CultureInfo.InvariantCulture, $"weapon damage x{a.MultiplierPercent / 100.0:0.##}")
            : null;
        var flat = a.Amount > 0 ? a.Amount.ToString(CultureInfo.InvariantCulture) : null;
        // Positive values get an explicit plus sign. Negative values already carry their minus
        // from ToString, and zero reads "0".
        var signed = a.Percent > 0 ? $"+{a.Percent}" : a.Percent.ToString(CultureInfo.InvariantCulture);
        // Percent counts as a share of max health only for heal-over-time and shield auras. Other
        // kinds read Percent as a stat change, slow, reflect or share, so it must not enter their
        // amount.
        var fracture = (a.Kind is AuraKind.HealOverTime or AuraKind.Absorb) && a.Percent > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{a.Percent}% of max health")
            : null;
        var wits = a.WitsPercent > 0
            ? string.Create(CultureInfo.InvariantCulture, $"Wits x{a.WitsPercent / 100.0:0.##}")
            : null;
        // Only the amount parts that are present are joined, in the order multiplier, flat,
        // max-health share, Wits. For example, MultiplierPercent 120 with Amount 12 gives "weapon
        // damage x1.2 + 12". If none are present, the amount is empty.
        var amount = string.Join(" + ", new[] { delta, flat, fracture, wits }.Where(p => p is not null));
        return a.Kind switch
        {
            AuraKind.DamageOverTime => amount + " damage over " + duration,
            AuraKind.HealOverTime => "heals " + amount + " over " + duration,
            AuraKind.Absorb => "absorbs " + amount + " for " + duration,
            AuraKind.StatPercent => string.Create(CultureInfo.InvariantCulture, $"{AuraText.StatName(a.Stat)} {signed}% for {duration}"),
            AuraKind.DamageTakenPercent => "damage taken " + signed + "% for " + duration,
            AuraKind.DamageDealtPercent => "damage dealt " + signed + "% for " + duration,
            AuraKind.Stun => "stuns " + duration,
            AuraKind.ResourceOverTime => string.Create(CultureInfo.InvariantCulture, $"restores {a.Percent}% of your resource over {duration}"),
            AuraKind.InstantCasts => string.Create(CultureInfo.InvariantCulture, $"your next {a.Amount} casts are instant (within {duration})"),
            AuraKind.FasterCast => string.Create(CultureInfo.InvariantCulture, $"your next {IdAsName(a.AbilityId)} casts {a.Percent}% faster (within {duration})"),
            AuraKind.FreeHeals => "your heals cost nothing for " + duration,
            AuraKind.Root => "roots for " + duration,
            AuraKind.ControlImmune => "immune to stuns, slows and roots for " + duration,
            AuraKind.Redirect => string.Create(CultureInfo.InvariantCulture, $"{a.Percent}% of a friend's damage comes to you for {duration}"),
            AuraKind.Reflect => string.Create(CultureInfo.InvariantCulture, $"reflects {a.Percent}% of melee damage for {duration}"),
            AuraKind.SpellReflect => "mirrors the next spell aimed at you for " + duration,
            AuraKind.CheatDeath => "the first blow that would kill you leaves you at 1 health, for " + duration,
            AuraKind.HealingTakenPercent => "healing received " + signed + "% for " + duration,
            _ => string.Create(CultureInfo.InvariantCulture, $"slows {a.Percent}% for {duration}"),
        };
    }

    /// <summary>What an ability teleports the caster to, and what it does once it is there.</summary>
    public static string Move(MoveEffect m, string? resourceName = null)
    {
        ArgumentNullException.ThrowIfNull(m);
        // StopAtReach wins over StopDistance. A stop distance is only mentioned when the move does
        // not stop at melee reach.
        string reach = !m.StopAtReach
            ? m.StopDistance > 0
                ? string.Create(CultureInfo.InvariantCulture, $" and stop {m.StopDistance:0.#} m short")
                : string.Empty
            : " and stop at melee reach";
        // The arrival effects are described by running Describe over a throwaway definition that
        // holds only OnArrival, so they use exactly the same wording as a top-level ability. When
        // OnArrival is empty, this returns an empty string and no arrival clause is added.
        var arrival = Describe(new AbilityDef("arrival", "arrival", AbilityTarget.Enemy, 0, 0, 0, false, 0,
            m.OnArrival), resourceName);
        // Describe capitalises its first letter, so that letter is lowered again here to read
        // mid-sentence after "on arrival:". The length check keeps the indexing off an empty
        // string.
        var then = arrival.Length == 0 ? string.Empty : $"; on arrival: {char.ToLowerInvariant(arrival[0])}{arrival[1..]}";
        return $"rush to your target{reach}{then}";
    }

    /// <summary>An ability id, read as a player would say it - the ability it names, not its primary key.</summary>
    private static string IdAsName(string id) => string.IsNullOrEmpty(id)
        ? "cast"
        : char.ToUpperInvariant(id[0]) + id[1..].Replace('_', ' ');

    /// <summary>
    /// Wits scaling is a percent in hundredths, so 150 adds " + Wits x1.5". Zero or negative values
    /// add nothing.
    /// </summary>
    private static string WitsPart(int percent) => percent <= 0
        ? string.Empty
        : string.Create(CultureInfo.InvariantCulture, $" + Wits x{percent / 100.0:0.##}");

    /// <summary>A time, in seconds, at 20 ticks a second; minutes from two minutes on.</summary>
    public static string Seconds(int ticks) => ticks < 2400
        ? string.Create(CultureInfo.InvariantCulture, $"{ticks / 20.0:0.##} s")
        : string.Create(CultureInfo.InvariantCulture, $"{ticks / 1200.0:0.#} min");
}
