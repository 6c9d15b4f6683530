using System.Globalization;
using Renvevik.Content.Typed;

namespace Renvevik.Content.Validation;

/// <summary>Checks every ability under <c>content/abilities/</c>: that it makes sense as written, that its effects fit together,
/// and that the abilities it references exist.
/// Every ability is the same shape — a targeting mode, a range, a cost and a cooldown, and a list of effects — so one place
/// states what each ability and each effect needs, and a mistake — an aura with no damage left in it, a duration that isn't a
/// number of its ticks — ends up in the build report, where it can be acted on, instead of in play.
/// </summary>
public sealed partial class AbilityValidator : IContentValidator
{
    public string Name => "ability";

    /// <summary>Targeting modes an ability can have.
    /// <c>enemy</c> is a living hostile, <c>friendly</c> is a living same-instance player, and <c>self</c> is the caster.
    /// <c>deadFriendly</c> is a dead same-instance player, for a raise.
    /// <c>ownCompanion</c> is the caster's own companion.</summary>
    public static IReadOnlyList<string> Targets { get; } = ["enemy", "friendly", "self", "deadFriendly", "ownCompanion"];

    /// <summary>Effect kinds an ability can have.</summary>
    public static IReadOnlyList<string> EffectKinds { get; } =
    [
        "weaponDamage", "flatDamage", "gainResource", "stun", "slow", "applyAura", "taunt", "extraThreat", "area",
        "interrupt", "incapacitate", "dispel", "detonate", "heal", "cleanse", "scaleThreat", "raise", "move", "root",
        "radiance", "summonCompanion", "dismissCompanion", "companionCommand", "reviveCompanion",
    ];

    /// <summary>The commands a player gives their companion: engage, recall, or set the stance.</summary>
    public static IReadOnlyList<string> CompanionCommands { get; } = ["attack", "recall", "stance"];

    /// <summary>The stances a player sets: hold near, hunt the near ones, or hold the spot.</summary>
    public static IReadOnlyList<string> CompanionStances { get; } = ["guarding", "hunting", "holding"];

    /// <summary>Movements a move effect can make.</summary>
    public static IReadOnlyList<string> MotionKinds { get; } = ["dashToTarget"];

    /// <summary>Effects that may run when a timed move arrives.</summary>
    public static IReadOnlyList<string> ArrivalKinds { get; } =
        ["weaponDamage", "flatDamage", "gainResource", "stun", "slow", "applyAura", "taunt", "interrupt", "incapacitate", "root"];

    /// <summary>Aura kinds an applyAura effect can put on.</summary>
    public static IReadOnlyList<string> AuraKinds { get; } = [
        "damageOverTime", "healOverTime", "absorb", "statPercent", "damageTakenPercent", "damageDealtPercent", "stun", "slow",
        "resourceOverTime", "instantCasts", "fasterCast", "freeHeals", "controlImmune", "redirect", "reflect", "spellReflect",
        "cheatDeath", "healingTakenPercent",
    ];

    /// <summary>Stats a <c>statPercent</c> aura can change.</summary>
    public static IReadOnlyList<string> AuraStats { get; } = ["brawn", "grace", "heart", "wits", "all", "maxHealth"];

    /// <summary>Effect kinds that change a target for the worse.</summary>
    public static bool IsHarmful(AbilityEffectDto effect)
    {
        ArgumentNullException.ThrowIfNull(effect);

        // The arms list the effect kinds that always harm. An aura harms only when its kind and
        // the sign of its percent make it do so.
        return effect.Kind switch
        {
            "weaponDamage" or "incapacitate" or "flatDamage" or "stun" or "slow" or "root" or "taunt" or "extraThreat" or "interrupt" or "dispel" or "detonate" => true,
            "applyAura" => IsHarmfulAura(effect),
            _ => false,
        };
    }

    /// <summary>An aura that costs a target something — damage over time, a weaker stat, a stun, a slow, more damage taken.</summary>
    public static bool IsHarmfulAura(AbilityEffectDto effect)
    {
        ArgumentNullException.ThrowIfNull(effect);

        return effect.Aura switch
        {
            "damageOverTime" or "stun" or "slow" => true,
            "statPercent" or "damageDealtPercent" or "healingTakenPercent" => effect.Percent < 0,
            "damageTakenPercent" => effect.Percent > 0,
            _ => false,
        };
    }

    /// <summary>An aura that does a friend well: a stat up, less damage, a heal over time, a shield, a reserve back,
    /// or a force that guards it.</summary>
    public static bool IsHelpfulAura(AbilityEffectDto effect) => effect is { Kind: "applyAura" } &&
        AuraKinds.Contains(effect.Aura) && !IsHarmfulAura(effect)
        && (effect.Aura is not ("statPercent" or "damageTakenPercent" or "damageDealtPercent" or "healingTakenPercent")
            || effect.Percent != 0);

    /// <summary>An aura that lands <c>Amount</c> a period, over and over until it runs out.</summary>
    public static bool IsOverTime(string aura) => aura is "damageOverTime" or "healOverTime" or "resourceOverTime";

    /// <summary>A shape measured around the caster (and facing them), not around a point.</summary>
    public static bool IsAroundCaster(string shape) => shape is "frontCone" or "circleAroundCaster";
}
public sealed partial class AbilityValidator
{
    public void Validate(ContentSet content, ContentValidationReport report)
    {
        // The first progression file's max level is the rank level cap. With no valid progression
        // file it stays null, and rank levels are then checked only against 1.
        var cap = ContentJson.ReadValid<ProgressionDto>(content, "progression")
            .Select(p => (int?)p.Value.MaxLevel).FirstOrDefault();
        // Every ability by id, with ordinal matching, so detonate and fasterCast references are
        // looked up exactly as written. When two abilities share an id, the first one is kept; the
        // duplicate-id check reports the others.
        var all = ContentJson.ReadValid<AbilityDto>(content, "abilities")
            .GroupBy(a => a.Value.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);

        // The abilities are read a second time so each file's path is there for its report lines.
        foreach (var (file, ability) in ContentJson.ReadValid<AbilityDto>(content, "abilities"))
        {
            CheckAbility(ability, file.RelativePath, report);
            CheckRanks(ability, cap, file.RelativePath, report);
            CheckDetonates(ability, all, file.RelativePath, report);
            CheckFasterCasts(ability, all, file.RelativePath, report);
        }
    }

    private void CheckFasterCasts(AbilityDto ability, IReadOnlyDictionary<string, AbilityDto> all, string path, ContentValidationReport report)
    {
        for (var i = 0; i < ability.Effects.Count; i++)
        {
            var effect = ability.Effects[i];
            // A fasterCast aura with no ability gets its own message from CheckAura, so here only
            // a named ability is looked up.
            if (effect.Kind != "applyAura" || effect.Aura != "fasterCast" || string.IsNullOrWhiteSpace(effect.Ability))
            {
                continue;
            }

            if (!all.TryGetValue(effect.Ability!, out var shortened))
            {
                report.Add(this, path, $"effects[{i}] (fasterCast aura): ability '{effect.Ability}' does not exist.");
            }
            else if (shortened.CastTicks == 0)
            {
                report.Add(this, path, $"effects[{i}] (fasterCast aura): ability '{effect.Ability}' has no cast time to shorten.");
            }
        }
    }

    /// <summary>A detonate has to name an ability that exists and that puts a damageOverTime aura on its target.</summary>
    private void CheckDetonates(AbilityDto ability, IReadOnlyDictionary<string, AbilityDto> all, string path, ContentValidationReport report)
    {
        for (var i = 0; i < ability.Effects.Count; i++)
        {
            var effect = ability.Effects[i];
            // A missing ability name is reported by CheckEffect, so only a named one is resolved
            // here.
            if (effect.Kind != "detonate" || string.IsNullOrWhiteSpace(effect.Ability))
            {
                continue;
            }

            if (!all.TryGetValue(effect.Ability!, out var detonated))
            {
                report.Add(this, path, $"effects[{i}] (detonate): ability '{effect.Ability}' does not exist.");
            }
            else if (!detonated.Effects.Any(e => e.Kind == "applyAura" && e.Aura == "damageOverTime"))
            {
                report.Add(this, path, $"effects[{i}] (detonate): ability '{effect.Ability}' puts no damageOverTime aura on its target.");
            }
        }
    }

    private void CheckRanks(AbilityDto ability, int? cap, string path, ContentValidationReport report)
    {
        foreach (var problem in RankProblems(ability, cap))
        {
            report.Add(this, path, problem);
        }
    }

    /// <summary>The shape-level rules that never depend on what is in the list: a range for each targeting kind, a cost and cooldown in
    /// bounds, and exactly one area effect — first, so the sim, the client and a player reading its stats all see the same list.</summary>
    private void CheckAbility(AbilityDto ability, string path, ContentValidationReport report)
    {
        void need(bool ok, string message)
        {
            if (!ok) { report.Add(this, path, message); }
        }

        need(!string.IsNullOrWhiteSpace(ability.Name), "name must not be empty.");

        var known = Targets.Contains(ability.Target);
        need(known, $"target '{ability.Target}' is not one of: {string.Join(", ", Targets)}.");

        // Only the first area effect shapes the range rule. CheckArea reports a second one, or one
        // that isn't first.
        var area = ability.Effects.FirstOrDefault(e => e.Kind == "area");

        // Self comes first, so a self ability needs range 0 even with an area. CheckArea reports
        // that area separately.
        if (ability.Target == "self")
        {
            need(ability.Range == 0f, $"range must be 0 for a self ability, was {Show(ability.Range)}.");
        }
        else if (known && IsAroundCaster(area?.Shape))
        {
            need(ability.Range == 0f, $"range must be 0 for an area around the caster ({area!.Shape}; its radius says how far), was {Show(ability.Range)}.");
        }
        else if (known && (area is null || Shapes.Contains(area.Shape)))
        {
            need(PlayerDefaultsValidator.IsPositive(ability.Range) && ability.Range <= MaxRange,
                $"range must be a positive number up to {Show(MaxRange)} m, was {Show(ability.Range)}.");
        }

        need(ability.Cost >= 0 && ability.Cost <= MaxAmount, $"cost must be from 0 to {MaxAmount}, was {ability.Cost}.");
        need(ability.ExtraCost >= 0 && ability.ExtraCost <= MaxAmount, $"extraCost must be from 0 to {MaxAmount}, was {ability.ExtraCost}.");
        need(ability.TargetHealthBelowPercent >= 0 && ability.TargetHealthBelowPercent <= 99,
            $"targetHealthBelowPercent must be from 0 (any) to 99, was {ability.TargetHealthBelowPercent}.");
        // Checks that mention a target are waived when the target is unknown, since the target
        // message already covers it.
        need(ability.TargetHealthBelowPercent == 0 || !known || ability.Target == "enemy",
            "targetHealthBelowPercent needs an enemy ability (target \"enemy\").");
        need(ability.CooldownTicks >= 0 && ability.CooldownTicks <= MaxCooldownTicks,
            $"cooldownTicks must be from 0 to {MaxCooldownTicks}, was {ability.CooldownTicks}.");
        need(ability.CastTicks >= 0 && ability.CastTicks <= MaxCastTicks,
            $"castTicks must be from 0 (instant) to {MaxCastTicks} (10 s), was {ability.CastTicks}.");
        // Casts run on the global cooldown, so a cast time without triggersGlobalCooldown is an
        // error.
        need(ability.CastTicks == 0 || ability.TriggersGlobalCooldown,
            "an ability with a cast time must trigger the global cooldown (casts are on it).");

        need(ability.Effects.Count > 0, "effects must have at least one effect.");

        need(ability.TargetLockoutTicks is >= 0 and <= MaxCooldownTicks,
            $"targetLockoutTicks must be from 0 to {MaxCooldownTicks}, was {ability.TargetLockoutTicks}.");
        need(ability.TargetLockoutTicks == 0 || !known || ability.Target != "enemy",
            "targetLockoutTicks is for friendly and self abilities (target \"friendly\" or \"self\").");

        need(ability.CastDamageTakenPercent is >= -90 and <= 0,
            $"castDamageTakenPercent must be from -90 to 0 (none), was {ability.CastDamageTakenPercent}.");
        // Shorter damage taken while casting needs both a cast time and something that heals,
        // either a heal or a healOverTime aura.
        need(ability.CastDamageTakenPercent == 0 || (ability.CastTicks > 0 && ability.Effects.Any(e =>
                e.Kind == "heal" || e.Kind == "applyAura" && e.Aura == "healOverTime")),
            "castDamageTakenPercent is for heals with a cast time (castTicks above 0 and a heal effect).");

        if (ability.Target == "deadFriendly")
        {
            // The Count check keeps All from passing on an empty list; an ability with no effects
            // is already reported above.
            need(ability.Effects.Count > 0 && ability.Effects.All(e => e.Kind == "raise"),
                "a deadFriendly ability can only raise (effects: one raise).");
        }

        CheckArea(ability, need);
        CheckMovement(ability, known, need);
        CheckRadiance(ability, known, need);

        if (ability.Effects.Any(e => e.Kind == "extraThreat"))
        {
            need(ability.Effects.Any(DealsDamage), "extraThreat needs damage in the same ability (weaponDamage, flatDamage or a damageOverTime aura).");
        }

        // Each effect is also checked on its own. These messages start "effects[i] (kind)".
        for (var i = 0; i < ability.Effects.Count; i++)
        {
            CheckEffect(ability, i, report, path);
        }
    }

    /// <summary>The one way an ability's effects become different at a rank: the same ability, with the given numbers changed. It only
    /// changes numbers, never what the ability does — <see cref="RankChangeProblems"/> keeps a rank to those — so each rank can be
    /// checked as it would stand.</summary>
    public static AbilityDto ApplyRank(AbilityDto ability, AbilityRankDto r)
    {
        ArgumentNullException.ThrowIfNull(ability);
        ArgumentNullException.ThrowIfNull(r);

        return ability with
        {
            Cost = r.Cost ?? ability.Cost,
            Effects = Ranked(ability.Effects),
        };

        // Ranked is recursive so a move's onArrival rider gets the same rank numbers as top-level
        // effects. A rider holding another move would be ranked too.
        AbilityEffectDto[] Ranked(IReadOnlyList<AbilityEffectDto> effects) => [.. effects.Select(e => e.Kind switch
        {
            // A timed move's rider changes just like the ability's own effects do.
            "move" when e.OnArrival is not null => e with { OnArrival = Ranked(e.OnArrival) },
            "weaponDamage" when r.Bonus is int bonus => e with { Bonus = bonus },
            "heal" or "flatDamage" => e with { Min = r.Min ?? e.Min, Max = r.Max ?? e.Max },
            "gainResource" when r.Gain is int gain => e with { Amount = gain },
            "stun" or "slow" or "root" or "incapacitate" or "taunt" or "interrupt" when r.DurationTicks is int ticks => e with { Ticks = ticks },
            "applyAura" => e with
            {
                DurationTicks = r.DurationTicks ?? e.DurationTicks,
                Amount = r.AuraAmount ?? e.Amount,
                Percent = r.AuraPercent ?? e.Percent,
            },
            _ => e,
        })];
    }

    /// <summary>What a rank ability changes — the only thing one is allowed to change.</summary>
    /// <returns>Each field of <paramref name="r"/> that <paramref name="ability"/> has nothing for, as a message — empty when none.</returns>
    public static IEnumerable<string> RankChangeProblems(AbilityDto ability, AbilityRankDto r)
    {
        ArgumentNullException.ThrowIfNull(ability);
        ArgumentNullException.ThrowIfNull(r);

        // Riders count here: a rank may change a field that only an arrival effect uses.
        var all = WithArrivals(ability.Effects).ToArray();

        if (r.Bonus is not null && !HasEffect("weaponDamage"))
        {
            yield return "bonus needs a weaponDamage effect.";
        }

        if ((r.Min is not null || r.Max is not null) && !(HasEffect("flatDamage") || HasEffect("heal")))
        {
            yield return "min and max need a flatDamage or heal effect.";
        }

        if (r.Gain is not null && !HasEffect("gainResource"))
        {
            yield return "gain needs a gainResource effect.";
        }

        if (r.DurationTicks is not null && !all.Any(e => e.Kind is "stun" or "slow" or "taunt" or "applyAura" or "interrupt" or "incapacitate" or "root"))
        {
            yield return "durationTicks needs a stun, slow, taunt, applyAura, interrupt, incapacitate or root effect.";
        }

        if (r.AuraAmount is not null && !AnyAuraUses("amount"))
        {
            yield return "auraAmount needs an applyAura effect that uses an amount.";
        }

        if (r.AuraPercent is not null && !AnyAuraUses("percent"))
        {
            yield return "auraPercent needs an applyAura effect that uses a percent.";
        }

        bool HasEffect(string kind) => all.Any(e => e.Kind == kind);

        // Whether an aura uses amount or percent comes from FieldsOf, so this and the field check
        // can't drift apart.
        bool AnyAuraUses(string field) => all.Any(e => e.Kind == "applyAura" && FieldsOf("applyAura", e.Aura).Contains(field));
    }

    /// <summary>Whether a rank sets any number of its own.</summary>
    private static bool Changes(AbilityRankDto r) => r.Cost is not null || r.Bonus is not null || r.Min is not null
        || r.Max is not null || r.Gain is not null || r.DurationTicks is not null || r.AuraAmount is not null || r.AuraPercent is not null;

    /// <summary>Each rank's own level, price and changes — a rank's changes reuse <see cref="RankChangeProblems"/>, and the ability a
    /// rank makes is then checked as the ability would actually stand.</summary>
    /// <returns>One message per problem, prefixed with the rank it is about; empty when the ranks are as they should be.</returns>
    public static IEnumerable<string> RankProblems(AbilityDto ability, int? cap)
    {
        ArgumentNullException.ThrowIfNull(ability);

        var ranks = ability.Ranks;
        // No ranks at all is valid: the ability has one free rank.
        if (ranks is null)
        {
            yield break;
        }

        // An empty list is reported but still walked, which yields nothing more; a list over
        // MaxRanks is still checked rank by rank.
        if (ranks.Count is < 1 or > MaxRanks)
        {
            yield return $"ranks must have 1 to {MaxRanks} ranks (leave it out for one free rank), had {ranks.Count}.";
        }

        var effective = ability with { Ranks = null };
        for (var i = 0; i < ranks.Count; i++)
        {
            var r = ranks[i];
            var where = $"ranks[{i}] (rank {i + 1})";

            // With no progression file the cap is null, so only the lower bound of 1 holds and the
            // message shows "?" for the cap.
            if (r.Level is < 1 || (cap is { } cap1 && r.Level > cap1))
            {
                yield return $"{where} level must be from 1 to the level cap ({cap?.ToString(CultureInfo.InvariantCulture) ?? "?"}), was {r.Level}.";
            }

            // Levels must strictly rise from one rank to the next. Two ranks at the same level are
            // an error.
            if (i > 0 && r.Level <= ranks[i - 1].Level)
            {
                yield return $"{where} level must be above the rank before's ({(i > 0 ? ranks[i - 1].Level : 0)}), was {r.Level}.";
            }

            if (r.Price is < 0 or > MaxTrainingPrice)
            {
                yield return $"{where} price must be from 0 to {MaxTrainingPrice} copper, was {r.Price}.";
            }

            // Rank 1 is the ability as written, so it is neither applied nor checked again; only
            // its level and price are. Any number it sets is an error.
            if (i == 0)
            {
                if (Changes(r))
                {
                    yield return $"{where} is the ability as written: it changes nothing (leave its numbers out).";
                }

                continue;
            }

            foreach (var problem in RankChangeProblems(ability, r))
            {
                yield return $"{where}: {problem}";
            }

            // Ranks add up: each one applies over the ability as the ranks before it left it, so a
            // field rank 2 sets and rank 3 leaves out stays at rank 2's value.
            effective = ApplyRank(effective, r);
            var worked = new ContentValidationReport();
            // The ranked ability is checked through a fresh validator into a throwaway report with
            // an empty path, and only the messages are kept, each prefixed with the rank they came
            // from.
            new AbilityValidator().CheckAbility(effective, string.Empty, worked);

            foreach (var problem in worked.Issues)
            {
                yield return $"{where} worked out: {problem.Message}";
            }
        }
    }

    /// <summary>The effects in an ability, with each timed move's rider among them — what a check that looks at every effect
    /// should look at.</summary>
    public static IEnumerable<AbilityEffectDto> WithArrivals(IReadOnlyList<AbilityEffectDto> effects)
    {
        ArgumentNullException.ThrowIfNull(effects);

        foreach (var e in effects)
        {
            yield return e;
            foreach (var arrival in e.OnArrival ?? [])
            {
                yield return arrival;
            }
        }
    }

    /// <summary>What a kind of effect takes beyond "kind" itself — and an aura's, when <paramref name="aura"/> names one. The
    /// validator reads what an effect may carry from this one table.</summary>
    public static IReadOnlyList<string> FieldsOf(string kind, string? aura = null) => kind switch
    {
        "weaponDamage" => ["multiplier", "bonus", "perExtra"],
        "flatDamage" or "heal" => ["min", "max", "wits"],
        "cleanse" => [],
        "scaleThreat" or "raise" => ["percent"],
        "incapacitate" or "interrupt" => ["ticks"],
        "dispel" => [],
        "detonate" => ["ability"],
        "gainResource" => ["amount"],
        "stun" or "root" => ["ticks"],
        "slow" => ["percent", "ticks"],
        "taunt" => ["ticks"],
        "extraThreat" => ["percent"],
        "area" => ["shape", "angle", "radius", "maxTargets"],
        "move" => ["motion", "speed", "maxDistance", "stopAtReach", "stopDistance", "needsClearPath", "onArrival"],
        "radiance" => ["radius"],
        "summonCompanion" => ["companion"],
        "companionCommand" => ["command", "stance"],
        "reviveCompanion" => ["percent"],
        "applyAura" => aura switch
        {
            "damageOverTime" => ["aura", "durationTicks", "periodTicks", "multiplier", "amount", "wits"],
            "healOverTime" => ["aura", "durationTicks", "periodTicks", "amount", "percent", "wits"],
            "absorb" => ["aura", "durationTicks", "amount", "percent", "wits"],
            "resourceOverTime" => ["aura", "durationTicks", "periodTicks", "percent"],
            "instantCasts" => ["aura", "durationTicks", "amount"],
            "fasterCast" => ["aura", "durationTicks", "percent", "ability"],
            "freeHeals" => ["aura", "durationTicks"],
            "spellReflect" or "cheatDeath" or "controlImmune" => ["aura", "durationTicks"],
            "redirect" or "reflect" => ["aura", "durationTicks", "percent"],
            "statPercent" => ["aura", "stat", "durationTicks", "percent"],
            "damageTakenPercent" or "damageDealtPercent" or "slow" or "healingTakenPercent" => ["aura", "durationTicks", "percent"],
            _ => ["aura", "durationTicks"],
        },
        _ => [],
    };

    /// <summary>Effects that deal damage: weaponDamage, flatDamage or a damageOverTime aura.</summary>
    private static bool DealsDamage(AbilityEffectDto e) => e.Kind is "weaponDamage" or "flatDamage" || e.Kind == "applyAura" && e.Aura == "damageOverTime";

    /// <summary>At most one area effect, it has to come first, and there has to be at least one other effect for it to land.</summary>
    private static void CheckArea(AbilityDto ability, Action<bool, string> need)
    {
        // "all" counts area effects; with none, none of the area rules apply.
        var all = ability.Effects.Count(e => e.Kind == "area");
        if (all == 0)
        {
            return;
        }

        need(all == 1, $"only one area effect is allowed, found {all}.");
        need(ability.Effects[0].Kind == "area", "the area effect must be the first effect (effects[0]).");
        // There must be more effects than areas, so a list made only of areas fails even when
        // there's just one.
        need(ability.Effects.Count > all, "an area needs at least one other effect to land on its targets.");
        need(ability.Target != "self", "a self ability can't have an area effect (use \"friendly\" for an area of friendly players).");
    }
    private static void CheckRadiance(AbilityDto ability, bool knownTarget, Action<bool, string> need)
    {
        var all = ability.Effects.Count(e => e.Kind == "radiance");
        if (all == 0)
        {
            return;
        }

        need(all == 1, $"only one radiance effect is allowed, found {all}.");
        // An unknown target is waived here; the target message covers it.
        need(!knownTarget || ability.Target == "self", "a radiance (a glow) needs a self ability (target \"self\").");
        need(ability.Effects.Any(e => e.Kind == "applyAura"), "a radiance gives the ability's auras to friends nearby: it needs at least one applyAura effect.");

        for (var i = 0; i < ability.Effects.Count; i++)
        {
            var e = ability.Effects[i];
            if (e.Kind == "applyAura")
            {
                // The glow renews each aura every second, so an aura it gives has to be short. The
                // limit is written as 200 and not taken from MaxRadianceAuraTicks.
                need(e.DurationTicks is >= 1 and <= 200, $"effects[{i}] ({e.Aura} aura): an aura a glow gives must last from 1 to {200} ticks (the glow renews it every second), was {e.DurationTicks}.");
            }
        }
    }

    /// <summary>A minimum range only on an enemy ability and below the range, and at most one move effect — it takes the caster to
    /// one place — on an instant enemy ability with no area.</summary>
    private static void CheckMovement(AbilityDto ability, bool knownTarget, Action<bool, string> need)
    {
        // NaN fails IsFinite, and every comparison below is false for it, so this check is the one
        // that catches it.
        need(float.IsFinite(ability.MinRange) && ability.MinRange >= 0f, "minRange must be 0 or more, was " + Show(ability.MinRange) + ".");
        if (ability.MinRange > 0f)
        {
            need(!knownTarget || ability.Target == "enemy", "minRange needs an enemy ability (target \"enemy\").");
            // minRange must stay under range. For a self or around-caster ability, range 0 makes
            // any positive minRange fail.
            need(ability.MinRange < ability.Range, $"minRange ({Show(ability.MinRange)}) must be below the range ({Show(ability.Range)}).");
        }

        var all = ability.Effects.Count(e => e.Kind == "move");
        if (all == 0)
        {
            return;
        }
        need(all == 1, $"only one move effect is allowed, found {all}.");
        need(!knownTarget || ability.Target == "enemy", "a move (dashToTarget) needs an enemy ability (target \"enemy\").");
        // A move only works on an instant ability: a cast time or an area beside a move is
        // reported.
        need(ability.CastTicks == 0, "an ability with a move must be instant (castTicks 0).");
        need(ability.Effects.All(e => e.Kind != "area"), "an ability with a move can't have an area (not yet).");
    }

    public const int MaxRadianceAuraTicks = 200;

    /// <summary>The fastest a move effect may carry the caster, in m/s.</summary>
    public const float MaxDashSpeed = 40f;

    /// <summary>The longest cast time: 10 s.</summary>
    public const int MaxCastTicks = 200;

    /// <summary>Effects like stun and incapacitate: long enough to mean something, short enough to always be dispelled or waited out.</summary>
    public const int MaxEffectTicks = 600;

    public const float MaxWits = 10f;

    public const int MaxCharges = 10;

    public const int MaxSharePercent = 100;

    public const float MinRadianceRadius = 1f;

    public const float MaxRange = 100f;

    public const int MaxAmount = 100000;

    public const int MaxAreaTargets = 40;

    public const int MaxCooldownTicks = 72000;

    public const float MaxMultiplier = 10f;

    public const int MaxExtraThreatPercent = 1000;

    public const int MaxAuraTicks = 72000;

    public const int MaxAuraPeriods = 100;

    public const int MaxRanks = 20;

    public const float MaxRadius = 40f;

    public const int MaxTrainingPrice = 10_000_000;

    /// <summary>Shapes an area effect can take.</summary>
    public static IReadOnlyList<string> Shapes { get; } = ["frontCone", "circleAroundCaster", "circleAtTarget"];

    /// <summary>
    /// The field check runs before any value check. A field the kind doesn't use is reported even
    /// when its value would pass.
    /// </summary>
    private void CheckEffect(AbilityDto ability, int i, ContentValidationReport report, string path)
    {
        var e = ability.Effects[i];
        var where = $"effects[{i}] ({e.Kind})";

        void need(bool ok, string message)
        {
            if (!ok)
            {
                report.Add(this, path, $"{where}: {message}");
            }
        }

        // An unknown kind ends the check here, because FieldsOf has nothing for it and every field
        // would be flagged.
        if (!EffectKinds.Contains(e.Kind))
        {
            report.Add(this, path, $"effects[{i}] kind '{e.Kind}' is not one of: {string.Join(", ", EffectKinds)}.");
            return;
        }

        // An unknown or missing aura also ends the check; otherwise every aura field would be
        // flagged against the fallback list.
        if (e.Kind == "applyAura" && !AuraKinds.Contains(e.Aura))
        {
            need(false, e.Aura is null
                ? $"applyAura needs an aura: one of " + string.Join(", ", AuraKinds) + "."
                : $"aura '{e.Aura}' is not one of: {string.Join(", ", AuraKinds)}.");
            return;
        }
        var appliedAura = e.Kind == "applyAura";
        var what = appliedAura
            ? $"{e.Aura} aura"
            : e.Kind;

        // Every field an effect carries is checked against the one table that says which belong to its kind.
        var expected = FieldsOf(e.Kind, e.Aura);
        // A field counts as set when it isn't its default, so a number left at 0 can't be told
        // from one left out. The range checks below then reject 0 wherever 0 isn't allowed.
        foreach (var (field, present) in Numbers(e))
        {
            need(!present || expected.Contains(field), $"{what} doesn't use '{field}'; leave it out.");
        }

        // Despite its name, this is true for any known target. Each target rule below is skipped
        // when the target is unknown.
        var onEnemies = Targets.Contains(ability.Target);

        // Harmful and helpful are decided by the effect alone. A percent aura at 0 is neither, so
        // its target isn't checked; its percent is rejected below.
        if (IsHarmful(e))
        {
            need(!onEnemies || ability.Target == "enemy", $"{what} needs an enemy ability (target \"enemy\").");
        }
        else if (IsHelpfulAura(e))
        {
            need(!onEnemies || ability.Target != "enemy", $"{what} is helpful: it needs a friendly or self ability.");
        }

        if (onEnemies)
        {
            need(e.Kind != "raise" || ability.Target == "deadFriendly", "raise needs a deadFriendly ability (target \"deadFriendly\").");
            need(e.Kind != "scaleThreat" || ability.Target == "self", "scaleThreat changes your own threat: it needs a self ability (target \"self\").");
            need(e.Kind is not ("heal" or "cleanse") || ability.Target is "friendly" or "self" or "ownCompanion",
                $"{what} needs a friendly or self ability.");
            CheckCompanionEffect(ability, e, need);
        }

        switch (e.Kind)
        {
            case "weaponDamage":
                CheckMultiplier(e.Multiplier, need);
                need(e.Bonus is >= 0 and <= MaxAmount, $"bonus must be from 0 to {MaxAmount}, was {e.Bonus}.");
                need(e.PerExtra is >= 0 and <= MaxAmount, $"perExtra must be from 0 to {MaxAmount}, was {e.PerExtra}.");
                // perExtra scales with extra resource spent, so it needs an extraCost to draw on.
                need(e.PerExtra == 0 || ability.ExtraCost > 0,
                    $"perExtra needs the ability's extraCost above 0.");
                break;

            case "flatDamage":
                need(e.Min is >= 1 and <= MaxAmount, $"min must be from 1 to {MaxAmount}, was {e.Min}.");
                need(e.Max >= e.Min && e.Max <= MaxAmount, $"max must be from min ({e.Min}) to {MaxAmount}, was {e.Max}.");
                CheckWits(e.Wits, need);
                break;

            case "heal":
                need(e.Min is >= 1 and <= MaxAmount, $"min must be from 1 to {MaxAmount}, was {e.Min}.");
                need(e.Max >= e.Min && e.Max <= MaxAmount, $"max must be from min ({e.Min}) to {MaxAmount}, was {e.Max}.");
                CheckWits(e.Wits, need);
                break;

            case "scaleThreat":
                need(e.Percent is >= 0 and <= 99, $"percent (what your threat becomes) must be from 0 to 99, was {e.Percent}.");
                break;

            case "raise":
                need(e.Percent is >= 1 and <= 100, $"percent (the health it comes back with) must be from 1 to 100, was {e.Percent}.");
                break;

            case "gainResource":
                need(e.Amount is >= 1 and <= MaxAmount, $"amount must be from 1 to {MaxAmount}, was {e.Amount}.");
                break;

            case "stun" or "root" or "taunt":
                need(e.Ticks is >= 1 and <= MaxEffectTicks, $"ticks must be from 1 to {MaxEffectTicks}, was {e.Ticks}.");
                break;

            case "interrupt":
                need(e.Ticks is >= 1 and <= MaxEffectTicks, $"ticks (the silence after it) must be from 1 to {MaxEffectTicks}, was {e.Ticks}.");
                break;

            case "incapacitate":
                need(e.Ticks is >= 1 and <= MaxEffectTicks, $"ticks must be from 1 to {MaxEffectTicks}, was {e.Ticks}.");
                break;
            case "detonate":
                need(!string.IsNullOrWhiteSpace(e.Ability), "detonate needs an ability (whose damage over time goes off).");
                break;
            case "slow":
                need(e.Percent is >= 1 and <= 99, $"percent must be from 1 to 99, was {e.Percent}.");
                need(e.Ticks is >= 1 and <= MaxEffectTicks, $"ticks must be from 1 to {MaxEffectTicks}, was {e.Ticks}.");
                break;

            case "extraThreat":
                need(e.Percent is >= 1 and <= MaxExtraThreatPercent,
                    $"percent must be from 1 to {MaxExtraThreatPercent}, was {e.Percent}.");
                break;

            case "area":
                CheckAreaShape(e, need);
                break;

            case "applyAura":
                CheckAura(e, need);
                break;

            case "move":
                CheckMove(ability, i, e, need, report, path);
                break;

            case "reviveCompanion":
                need(e.Percent is >= 1 and <= 100, $"percent (the health it comes back with) must be from 1 to 100, was {e.Percent}.");
                break;

            case "radiance":
                need(float.IsFinite(e.Radius) && e.Radius >= MinRadianceRadius && e.Radius <= MaxRadius,
                    $"radius must be from {Show(MinRadianceRadius)} to {Show(MaxRadius)} m, was {Show(e.Radius)}.");
                break;
        }
    }

    /// <summary>A companion effect is about the caster's own companion only: a summon, a dismissal and an order are self abilities
    /// (an attack order may also be an enemy one), a revive targets the companion, and an ownCompanion ability only helps it.</summary>
    private static void CheckCompanionEffect(AbilityDto ability, AbilityEffectDto e, Action<bool, string> need)
    {
        var onEnemies = Targets.Contains(ability.Target);

        switch (e.Kind)
        {
            case "summonCompanion":
                need(!string.IsNullOrWhiteSpace(e.Companion), "summonCompanion needs a companion (a content/companions id).");
                need(!onEnemies || ability.Target == "self", "summonCompanion needs a self ability (target \"self\").");
                break;

            case "dismissCompanion":
                need(!onEnemies || ability.Target == "self", "dismissCompanion needs a self ability (target \"self\").");
                break;

            case "companionCommand":
                need(CompanionCommands.Contains(e.Command),
                    e.Command is null
                        ? "companionCommand needs a command: one of " + string.Join(", ", CompanionCommands) + "."
                        : $"command '{e.Command}' is not one of: {string.Join(", ", CompanionCommands)}.");

                if (e.Command == "stance")
                {
                    need(CompanionStances.Contains(e.Stance),
                        e.Stance is null
                            ? "a stance command needs a stance: one of " + string.Join(", ", CompanionStances) + "."
                            : $"stance '{e.Stance}' is not one of: {string.Join(", ", CompanionStances)}.");
                }
                else
                {
                    // A stance given without a stance command is an error, on top of the field
                    // check.
                    need(e.Stance is null, "only a stance command uses 'stance'; leave it out.");
                }

                // Only an attack order may target an enemy. Every other order is a self ability.
                need(!onEnemies || ability.Target == "self" || (e.Command == "attack" && ability.Target == "enemy"), "a companion order needs a self ability (Send In may also be an enemy ability).");
                break;

            case "reviveCompanion":
                need(!onEnemies || ability.Target == "ownCompanion", "reviveCompanion needs an ownCompanion ability (target \"ownCompanion\").");
                break;
        }

        // An ownCompanion ability only helps: a heal, a cleanse, a revive, or an aura that isn't
        // harmful.
        if (onEnemies && ability.Target == "ownCompanion")
        {
            need(e.Kind is "heal" or "cleanse" or "reviveCompanion" or "applyAura",
                $"an ownCompanion ability can only heal, cleanse, revive or put a helpful aura (not {e.Kind}).");
            need(e.Kind != "applyAura" || !IsHarmfulAura(e), "an ownCompanion ability can only put a helpful aura.");
        }
    }

    private void CheckMove(AbilityDto ability, int i, AbilityEffectDto e, Action<bool, string> need, ContentValidationReport report, string path)
    {
        need(MotionKinds.Contains(e.Motion), e.Motion is null
            ? "a move needs a motion: one of " + string.Join(", ", MotionKinds) + "."
            : $"motion '{e.Motion}' is not one of: {string.Join(", ", MotionKinds)}.");
        need(float.IsFinite(e.Speed) && e.Speed is >= 1f and <= MaxDashSpeed,
            $"speed must be from 1 to {Show(MaxDashSpeed)} m/s, was {Show(e.Speed)}.");
        // A dash can never go farther than the ability's range, so maxDistance is capped by it. A
        // self ability's range of 0 makes any dash fail.
        need(float.IsFinite(e.MaxDistance) && e.MaxDistance > 0f && e.MaxDistance <= ability.Range,
            $"maxDistance must be above 0 and at most the range ({Show(ability.Range)} m), was {Show(e.MaxDistance)}.");
        need(!e.StopAtReach || e.StopDistance == 0f, "stopAtReach and stopDistance can't both be set: stop at melee reach, or at your own distance.");
        // stopDistance of 0 means no early stop. Any other value has to be below maxDistance, or
        // the dash would stop before it moved.
        need(float.IsFinite(e.StopDistance) && e.StopDistance >= 0f && (e.StopDistance == 0f || e.StopDistance < e.MaxDistance),
            $"stopDistance must be 0 or more and below maxDistance ({Show(e.MaxDistance)} m), was {Show(e.StopDistance)}.");

        var arrival = e.OnArrival ?? [];
        for (var j = 0; j < arrival.Count; j++)
        {
            if (!ArrivalKinds.Contains(arrival[j].Kind))
            {
                need(false, $"onArrival[{j}] kind '{arrival[j].Kind}' is not one of: {string.Join(", ", ArrivalKinds)}.");
                continue;
            }

            // A report of its own, so each rider issue can be reworded before it goes into the
            // real one.
            var riderReport = new ContentValidationReport();
            // Each rider is checked as the lone effect list of a copy of the ability, so index j
            // points at the rider itself and the ability's own target still decides what a rider
            // may do. Ranks are dropped so nothing rank-related runs on the copy.
            CheckEffect(ability with { Effects = arrival, Ranks = null }, j, riderReport, path);

            foreach (var issue in riderReport.Issues)
            {
                // Strips the leading "effects" from the rider's message, keeping its "[j] (kind):
                // ..." part, so "effects[0] (stun): ticks..." reads "effects[2] (move)
                // onArrival[0] (stun): ticks..." under the move at index 2.
                report.Add(this, path, $"effects[{i}] (move) onArrival{issue.Message["effects".Length..]}");
            }
        }
    }

    /// <summary>The effect's area — where it lands. One shape at a time, each with the kind of parameters that fit it: a cone takes
    /// an angle, and every shape a <c>radius</c> and a number of targets.</summary>
    private static void CheckAreaShape(AbilityEffectDto e, Action<bool, string> need)
    {
        if (!Shapes.Contains(e.Shape))
        {
            need(false, e.Shape is null
                ? "an area needs a shape: one of " + string.Join(", ", Shapes) + "."
                : $"shape '{e.Shape}' is not one of: {string.Join(", ", Shapes)}.");

            return;
        }

        need(float.IsFinite(e.Radius) && e.Radius > 0f && e.Radius <= MaxRadius,
            $"radius must be above 0 and at most {Show(MaxRadius)} m, was {Show(e.Radius)}.");
        need(e.MaxTargets is >= 1 and <= MaxAreaTargets, $"maxTargets must be from 1 to {MaxAreaTargets}, was {e.MaxTargets}.");

        if (e.Shape == "frontCone")
        {
            // Only a cone uses an angle. The other shapes must leave it at 0, even though the
            // field check allows it for every area.
            need(e.Angle is >= 1 and <= 180, $"angle must be from 1 to 180 degrees for a front cone, was {e.Angle}.");
        }
        else
        {
            need(e.Angle == 0, $"a {e.Shape} doesn't use 'angle'; leave it out.");
        }
    }

    /// <summary>An over-time aura ticks only when its period divides its duration, at most <see cref="MaxAuraPeriods"/> times,
    /// and every aura has to say what it does.</summary>
    private static void CheckAura(AbilityEffectDto e, Action<bool, string> need)
    {
        need(e.DurationTicks is >= 1 and <= MaxAuraTicks, $"durationTicks must be from 1 to {MaxAuraTicks}, was {e.DurationTicks}.");

        if (IsOverTime(e.Aura))
        {
            need(e.PeriodTicks >= 1, $"periodTicks must be at least 1, was {e.PeriodTicks}.");

            // The divisibility checks run only once both numbers are positive, which keeps a zero
            // period out of % and /.
            if (e.PeriodTicks >= 1 && e.DurationTicks >= 1)
            {
                // Example: duration 100 over period 20 lands 5 times; period 30 leaves a remainder
                // and is rejected.
                need(e.DurationTicks % e.PeriodTicks == 0,
                    $"periodTicks ({e.PeriodTicks}) must divide durationTicks ({e.DurationTicks}): the aura ticks a whole number of times.");
                need(e.DurationTicks / e.PeriodTicks <= MaxAuraPeriods,
                    $"at most {MaxAuraPeriods} ticks of it (durationTicks / periodTicks), was {e.DurationTicks / e.PeriodTicks}.");
            }
        }

        switch (e.Aura)
        {
            // "multiplier" is weapon damage here the way it is on a weaponDamage effect.
            case "damageOverTime":
                // A multiplier of 0 means none. It is checked only when set, so a damageOverTime
                // aura can run on amount alone.
                if (e.Multiplier != 0f)
                {
                    CheckMultiplier(e.Multiplier, need);
                }

                need(e.Amount is >= 0 and <= MaxAmount, $"amount must be from 0 to {MaxAmount}, was {e.Amount}.");
                need(e.Multiplier > 0f || e.Amount > 0, "damageOverTime aura needs a multiplier or an amount above 0.");

                break;

            case "healOverTime" or "absorb":
                need(e.Amount is >= 0 and <= MaxAmount, $"amount must be from 0 to {MaxAmount}, was {e.Amount}.");
                need(e.Percent is >= 0 and <= 100, $"percent (of the user's max health) must be from 0 to 100, was {e.Percent}.");
                need(e.Amount > 0 || e.Percent > 0, $"{e.Aura} aura needs an amount or a percent above 0.");

                break;

            case "statPercent":
                need(AuraStats.Contains(e.Stat), e.Stat is null
                    ? "statPercent aura needs a stat: one of " + string.Join(", ", AuraStats) + "."
                    : $"stat '{e.Stat}' is not one of: {string.Join(", ", AuraStats)}.");
                // A 0 percent would change nothing, and would also make IsHarmfulAura and
                // IsHelpfulAura both false, so it is rejected.
                need(e.Percent is >= -90 and <= 100 and not 0, $"percent must be from -90 to 100 and not 0, was {e.Percent}.");

                break;

            case "damageTakenPercent" or "damageDealtPercent":
                need(e.Percent is >= -90 and <= 100 and not 0, $"percent must be from -90 to 100 and not 0, was {e.Percent}.");

                break;

            case "slow":
                need(e.Percent is >= 1 and <= 99, $"percent must be from 1 to 99, was {e.Percent}.");

                break;

            case "resourceOverTime":
                need(e.Percent is >= 1 and <= 100, $"percent (of the resource's maximum) must be from 1 to 100, was {e.Percent}.");

                break;

            case "instantCasts":
                need(e.Amount is >= 1 and <= MaxCharges, $"amount (charges) must be from 1 to {MaxCharges}, was {e.Amount}.");

                break;

            case "fasterCast":
                need(e.Percent is >= 1 and <= 90, $"percent (less cast time) must be from 1 to 90, was {e.Percent}.");
                need(!string.IsNullOrWhiteSpace(e.Ability), "fasterCast aura needs an ability (the one it speeds up).");

                break;

            case "redirect":
                need(e.Percent is >= 1 and <= MaxSharePercent, $"percent (the share of each hit sent to the protector) must be from 1 to {MaxSharePercent}, was {e.Percent}.");

                break;

            case "reflect":
                need(e.Percent is >= 1 and <= MaxSharePercent, $"percent (the share of melee damage dealt back) must be from 1 to {MaxSharePercent}, was {e.Percent}.");

                break;

            case "healingTakenPercent":
                need(e.Percent is >= 1 and <= 100, $"percent (more healing received) must be from 1 to 100, was {e.Percent}.");

                break;
        }

        if (e.Aura is "damageOverTime" or "absorb" or "healOverTime")
        {
            CheckWits(e.Wits, need);
        }
    }

    /// <summary>The wielder's share of an action, when it has one: above 0, at most <see cref="MaxWits"/>, and in the same 0.01 steps
    /// a multiplier comes in.</summary>
    private static void CheckWits(float wits, Action<bool, string> need)
    {
        // 0 means the effect has no wits share; any other value must be a finite positive.
        if (wits == 0f)
        {
            return;
        }

        var ok = float.IsFinite(wits) && wits > 0f && wits <= MaxWits;
        need(ok, $"wits must be above 0 and at most {Show(MaxWits)}, was {Show(wits)}.");
        // Rounded to the sim's whole percent and back, the value must land within 0.0001 of
        // itself. 1.25 becomes 125 and back, but 1.255 does not.
        need(!ok || MathF.Abs(SimContentLoader.MultiplierPercent(wits) / 100f - wits) < 0.0001f,
            "wits must be in steps of 0.01, was " + Show(wits) + ".");
    }

    /// <summary>A multiplier is weapon damage in plain numbers (1.25, not 125%), in steps of 0.01 up to a ceiling.</summary>
    private static void CheckMultiplier(float multiplier, Action<bool, string> need)
    {
        var ok = float.IsFinite(multiplier) && multiplier > 0f && multiplier <= MaxMultiplier;
        need(ok, $"multiplier must be above 0 and at most {Show(MaxMultiplier)}, was {Show(multiplier)}.");
        need(!ok || MathF.Abs(SimContentLoader.MultiplierPercent(multiplier) / 100f - multiplier) < 0.0001f,
            "multiplier must be in steps of 0.01, was " + Show(multiplier) + ".");
    }

    /// <summary>Each field an effect may carry, and whether it is set: a number by not being 0, a string or list by not being null,
    /// a flag by being true.</summary>
    private static (string Field, bool IsSet)[] Numbers(AbilityEffectDto e) =>
    [
        ("aura", e.Aura is not null), ("stat", e.Stat is not null), ("shape", e.Shape is not null), ("angle", e.Angle != 0),
        ("radius", e.Radius != 0f), ("maxTargets", e.MaxTargets != 0), ("durationTicks", e.DurationTicks != 0),
        ("periodTicks", e.PeriodTicks != 0), ("multiplier", e.Multiplier != 0f), ("bonus", e.Bonus != 0), ("perExtra", e.PerExtra != 0),
        ("min", e.Min != 0), ("max", e.Max != 0), ("amount", e.Amount != 0), ("percent", e.Percent != 0), ("ticks", e.Ticks != 0),
        ("wits", e.Wits != 0f), ("ability", e.Ability is not null), ("companion", e.Companion is not null), ("command", e.Command is not null),
        ("stance", e.Stance is not null), ("motion", e.Motion is not null), ("speed", e.Speed != 0f),
        ("maxDistance", e.MaxDistance != 0f), ("stopAtReach", e.StopAtReach), ("stopDistance", e.StopDistance != 0f),
        ("needsClearPath", e.NeedsClearPath), ("onArrival", e.OnArrival is not null),
    ];

    /// <summary>
    /// Invariant culture keeps decimals as "1.5" in every report, whatever the build machine's
    /// locale.
    /// </summary>
    private static string Show(float value) => value.ToString(CultureInfo.InvariantCulture);
}
