/*
 * Checks talent-tree content against the class, ability, faction and progression data of the same
 * content set, and reports each broken rule as a message. Validate builds lookup tables from the
 * content, runs Problems on each tree, and then checks rules that span trees: path names against
 * factions, talent ids, and which talent unlocks each ability. Problems checks the tree and its
 * paths, passes each path to PathProblems and each talent to TalentProblems, which calls
 * ChangeProblems for each change. WorkedOutProblems then maps the tree and its abilities to sim
 * definitions and sums every change at top rank.
 */
using System.Globalization;
using Renvevik.Content.Typed;
using Renvevik.Sim;
using TalentDto = Renvevik.Content.Typed.TalentDto;
using TalentTreeDto = Renvevik.Content.Typed.TalentTreeDto;
using TalentPathDto = Renvevik.Content.Typed.TalentPathDto;
using TalentChangeDto = Renvevik.Content.Typed.TalentChangeDto;
using AbilityDto = Renvevik.Content.Typed.AbilityDto;
using ClassDto = Renvevik.Content.Typed.ClassDto;
using ClassAbilityDto = Renvevik.Content.Typed.ClassAbilityDto;
using TalentChangeDef = Renvevik.Sim.TalentChangeDef;

namespace Renvevik.Content.Validation;

/// <summary>
/// Checks everything about a talent tree that no schema can say:
/// paths, tiers, requirements, the unlocked abilities and the changed ones.
/// </summary>
public sealed class TalentTreeValidator : IContentValidator
{
    /// <summary>Every class has exactly three paths.</summary>
    public const int PathsPerTree = 3;

    /// <summary>
    /// Longest allowed path or talent name; the blank test runs first, so a valid name has 1 to 40
    /// characters.
    /// </summary>
    public const int MaxNameLength = 40;
    /// <summary>
    /// Longest allowed path description, checked the same way as names.
    /// </summary>
    public const int MaxDescriptionLength = 200;
    /// <summary>
    /// Largest absolute percent per rank for passives and for every "Percent" change except
    /// auraPercent; zero is refused separately.
    /// </summary>
    public const int MaxPercentPerRank = 50;

    /// <summary>
    /// Stat names a passive may raise, matched with list Contains, so the match is exact and
    /// case-sensitive.
    /// </summary>
    public static IReadOnlyList<string> Stats { get; } = new[]
    {
        "critChance",
        "guard",
        "maxHealth",
        "maxResource",
        "threat",
        "healingReceived",
        "autoAttackDamage",
        "companionHealth",
        "companionDamage",
    };

    /// <summary>
    /// Number names a change may alter; each is turned into a TalentChangeKind by SimContentLoader
    /// and then checked against the ability with Has.
    /// </summary>
    public static IReadOnlyList<string> Numbers { get; } = new[]
    {
        "damagePercent", "healPercent", "absorbPercent", "costPercent",
        "cost", "cooldownTicks", "durationTicks", "castTicks",
        "range", "radius", "maxTargets", "gain", "auraPercent",
        "perExtra", "lockoutTicks",
    };

    /// <summary>The levels the tiers above the third open at: 30, 40 and 50.</summary>
    public static IReadOnlyList<int> HighTierLevels { get; } = new[] { 30, 40, 50 };

    /// <summary>What level a talent of the given tier opens at, under a talent system that starts at the
    /// given level: through tier 3 the first level plus the points the tier needs; above it, the fixed
    /// <see cref="HighTierLevels"/>.</summary>
    public static int UpgradeLevel(int tier, int firstLevel) =>
        tier > 3 ? HighTierLevels[Math.Min(tier, 6) - 4] : firstLevel + TalentRules.PointsToOpen(tier);

    public string Name => "talent";

    /// <summary>
    /// Only entries that ReadValid yields are checked, and each tree's problems are filed under
    /// that tree file's relative path.
    /// </summary>
    public void Validate(ContentSet content, ContentValidationReport report)
    {
        var classes = new Dictionary<string, ClassDto>(StringComparer.Ordinal);
        foreach (var item in content.ReadValid<ClassDto>("classes"))
        {
            // TryAdd keeps the first class with a given id, so a duplicate id does not throw here
            // and the later entry is ignored.
            classes.TryAdd(item.Item2.Id, item.Item2);
        }

        var abilities = new Dictionary<string, AbilityDto>(StringComparer.Ordinal);
        foreach (var item in content.ReadValid<AbilityDto>("abilities"))
        {
            // As with classes, the first ability with a given id wins.
            abilities.TryAdd(item.Item2.Id, item.Item2);
        }

        var factions = content.ReadValid<FactionDto>("factions").Select(f => f.Item2).ToArray();
        // Only the first progression entry is used; when there is none, the first level falls back
        // to the standard respec rules and maxPoints becomes int.MaxValue, so the cap check in
        // PathProblems can never fire.
        var progression = content.ReadValid<ProgressionDto>("progression").Select(p => p.Item2).FirstOrDefault();
        var firstLevel = progression?.Talents.FirstLevel ?? TalentRespecRules.Standard.FirstLevel;
        // One point per level from firstLevel through MaxLevel inclusive: a cap of 50 with talents
        // from level 10 gives 41. Math.Max keeps this at 0 when the cap is below the first level.
        var maxPoints = progression == null ? int.MaxValue : Math.Max(0, progression.MaxLevel - firstLevel + 1);

        // Abilities listed by any class, not only the tree's own, so an unlock is refused if any
        // class trains it.
        var trained = new HashSet<string>(classes.Values.SelectMany(c => c.Abilities.Select(a => a.Ability)), StringComparer.Ordinal);
        // Maps each talent id to the file where it was first seen, so a duplicate message can name
        // that file; it is shared by all trees.
        var talentIds = new Dictionary<string, string>(StringComparer.Ordinal);
        // Maps each unlocked ability id to the first talent that unlocks it, across all trees.
        var abilitySource = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (add, tree) in content.ReadValid<TalentTreeDto>("talents"))
        {
            foreach (var problem in Problems(tree, classes, abilities, trained, firstLevel, maxPoints))
            {
                report.Add(this, add.RelativePath, problem);
            }

            foreach (var path in tree.Paths)
            {
                // Distinct is case-insensitive, so a path whose id and name differ only in case is
                // reported once, not twice.
                foreach (var word in new[] { path.Id, path.Name }.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // A word clashes with the first faction whose id or name equals it, ignoring
                    // case.
                    var faction = factions.FirstOrDefault(
                        f => string.Equals(f.Id, word, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(f.Name, word, StringComparison.OrdinalIgnoreCase));
                    if (faction != null)
                    {
                        report.Add(this, add.RelativePath, $"path '{path.Id}' is called '{word}', like the faction '{faction.Name}'; a talent path never shares a faction's id or name.");
                    }
                }
            }

            foreach (var talent in tree.Paths.SelectMany(p => p.Talents))
            {
                // The first file read wins; a repeat, even inside the same tree, is reported
                // against the current file and names the first one.
                if (!talentIds.TryAdd(talent.Id, add.RelativePath))
                {
                    report.Add(this, add.RelativePath, $"talent id '{talent.Id}' is already used in {talentIds[talent.Id]}; talent ids are unique across trees.");
                }

                var unlocks = talent.Unlocks;
                // Talents that unlock nothing are skipped before the lookup.
                if (unlocks is not null && !abilitySource.TryAdd(unlocks, talent.Id))
                {
                    report.Add(this, add.RelativePath, $"talent '{talent.Id}' unlocks '{unlocks}', which talent '{abilitySource[unlocks]}' already unlocks; an ability comes from one talent.");
                }
            }
        }
    }

    /// <summary>The problems with one tree, with every fact it is checked against passed in so the rule can
    /// be tested over hand-built trees and dictionaries, never touching disk.</summary>
    public static IEnumerable<string> Problems(
        TalentTreeDto tree,
        IReadOnlyDictionary<string, ClassDto> classes,
        IReadOnlyDictionary<string, AbilityDto> abilities,
        IReadOnlySet<string> trainedAnywhere,
        int firstLevel,
        int maxPoints)
    {
        // The reference arguments must be non-null; the two level counts are used as given.
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(classes);
        ArgumentNullException.ThrowIfNull(abilities);
        ArgumentNullException.ThrowIfNull(trainedAnywhere);

        var problems = new List<string>();
        // The tree id must be a class id; when it is not, cls stays null and the later checks run
        // without that class's ability list.
        classes.TryGetValue(tree.Id, out var cls);
        if (cls is null)
        {
            problems.Add($"'{tree.Id}' is not a class id; a talent tree is named after its class.");
        }

        if (tree.Version < 1)
        {
            problems.Add($"version must be 1 or more, was {tree.Version}.");
        }

        // A wrong path count is reported, but every path that is present is still checked.
        if (tree.Paths.Count != PathsPerTree)
        {
            problems.Add($"a tree has {PathsPerTree} paths, this one has {tree.Paths.Count}.");
        }

        // Maps each ability the class has to the level it is had from. The indexer means a later
        // listing of the same ability overrides an earlier level.
        var learnedAt = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var had in cls?.Abilities ?? Array.Empty<ClassAbilityDto>())
        {
            learnedAt[had.Ability] = had.Level;
        }

        foreach (var talent in tree.Paths.SelectMany(p => p.Talents))
        {
            var learnedId = talent.Unlocks;
            if (learnedId is { } && talent.Tier is >= 1 and <= 6)
            {
                // TryAdd means a level from the class list wins over a talent's, and the first
                // talent in path order wins among talents. Every tier is counted here as
                // firstLevel plus PointsToOpen, and the tier range guard keeps that call to tiers
                // 1 to 6.
                learnedAt.TryAdd(learnedId, firstLevel + TalentRules.PointsToOpen(talent.Tier));
            }
        }

        var pathIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in tree.Paths)
        {
            var where = $"path '{path.Id}'";
            // Because of the short-circuit, an id that is not snake_case is never added to the
            // set, and both faults share one message.
            if (!ContentIds.IsSnakeCase(path.Id) || !pathIds.Add(path.Id))
            {
                problems.Add($"{where}: path ids are snake_case and unique in the tree.");
            }

            // The blank test comes first, so Length is never read on a null name.
            if (string.IsNullOrWhiteSpace(path.Name) || path.Name.Length > MaxNameLength)
            {
                problems.Add($"{where}: name must be 1 to {MaxNameLength} characters.");
            }

            if (string.IsNullOrWhiteSpace(path.Description) || path.Description.Length > MaxDescriptionLength)
            {
                problems.Add($"{where}: description must be 1 to {MaxDescriptionLength} characters (one plain sentence on what the path is for).");
            }

            problems.AddRange(PathProblems(path, firstLevel, maxPoints));
            foreach (var talent in path.Talents)
            {
                // Each talent message gets the talent id as a prefix; path messages already carry
                // their own path prefix.
                problems.AddRange(TalentProblems(path, talent, cls, abilities, trainedAnywhere, learnedAt, firstLevel).Select(p => $"talent '{talent.Id}': {p}"));
            }
        }

        // The worked-out checks run for every tree, even one that already has problems.
        problems.AddRange(WorkedOutProblems(tree, abilities));
        return problems;
    }

    /// <summary>
    /// Yields lazily; Problems collects the results with AddRange.
    /// </summary>
    private static IEnumerable<string> PathProblems(TalentPathDto path, int firstLevel, int maxPoints)
    {
        var where = $"path '{path.Id}'";
        if (path.Talents.Count == 0)
        {
            yield return $"{where}: a path needs talents.";
            // An empty path stops here, because tiers.Max() below would throw on an empty array.
            yield break;
        }

        var tiers = path.Talents.Select(t => t.Tier).ToArray();
        for (var i = 1; i < tiers.Length; i++)
        {
            if (tiers[i] < tiers[i - 1])
            {
                yield return $"{where}: talents are listed in tier order (tier {tiers[i]} comes after tier {tiers[i - 1]}).";
                // Only the first drop in tier order is reported: tiers 1, 3, 2, 1 give one
                // message, for the 2 after the 3.
                break;
            }
        }

        var highest = tiers.Max();
        for (var tier = 1; tier <= highest; tier++)
        {
            if (!tiers.Contains(tier))
            {
                yield return $"{where}: tier {tier} is empty; tiers run from 1 with no gaps.";
                // A missing tier skips its points and unlock checks, so one gap gives one message.
                continue;
            }

            // Sums the ranks of every talent in a lower tier, counting only positive ranks, so a
            // bad rank cannot lower the sum. For example, tier-1 talents with 3 and 2 ranks give 5
            // toward tier 2.
            var ranksBelow = path.Talents.Where(t => t.Tier < tier && t.Ranks >= 1).Sum(t => t.Ranks);
            if (ranksBelow < TalentRules.PointsToOpen(tier))
            {
                yield return $"{where}: tier {tier} opens at {TalentRules.PointsToOpen(tier)} points in the path, but the tiers below it hold only {ranksBelow} ranks.";
            }

            var unlocks = path.Talents.Count(t => t.Tier == tier && t.Unlocks is not null);
            // Tiers 2, 4 and 6 must hold exactly one unlocking talent, and every other tier none;
            // for example, a tier 4 with two unlocking talents reports "found 2".
            if (tier is 2 or 4 or 6 && unlocks != 1)
            {
                yield return $"{where}: tier {tier} holds the path's one unlock, found {unlocks}.";
            }
            else if (tier is not (2 or 4 or 6) && unlocks > 0)
            {
                yield return $"{where}: only tiers 2, 4 and 6 unlock abilities; tier {tier} has {unlocks}.";
            }
        }

        // Reaching the top tier takes the points that open it plus one rank in it. With maxPoints
        // 41, a tier that opens at 41 points needs 42 and is reported.
        if (highest >= 1 && TalentRules.PointsToOpen(highest) + 1 > maxPoints)
        {
            // The invariant culture keeps the numbers in this message the same whatever the
            // current culture.
            yield return string.Create(
                CultureInfo.InvariantCulture,
                $"{where}: tier {highest} needs {TalentRules.PointsToOpen(highest) + 1} points, more than a character at the cap has ({maxPoints}; talents start at level {firstLevel}).");
        }
    }

    /// <summary>
    /// Checks one talent's own fields and its fit with its path; Problems adds the talent prefix to
    /// each message.
    /// </summary>
    private static IEnumerable<string> TalentProblems(
        TalentPathDto path,
        TalentDto t,
        ClassDto? cls,
        IReadOnlyDictionary<string, AbilityDto> abilities,
        IReadOnlySet<string> trainedAnywhere,
        IReadOnlyDictionary<string, int> learnedAt,
        int firstLevel)
    {
        if (!ContentIds.IsSnakeCase(t.Id))
        {
            yield return "its id must be snake_case.";
        }

        if (string.IsNullOrWhiteSpace(t.Name) || t.Name.Length > MaxNameLength)
        {
            yield return $"name must be 1 to {MaxNameLength} characters.";
        }

        // A bad tier is reported, but the checks below still run with it.
        if (t.Tier is < 1 or > 6)
        {
            yield return $"tier must be from 1 to 6, was {t.Tier}.";
        }

        if (t.Ranks is < 1 or > 5)
        {
            yield return $"ranks must be from 1 to 5, was {t.Ranks}.";
        }

        // Counts how many of the three forms are set; zero or more than one is an error.
        var forms = (t.Unlocks is null ? 0 : 1) + (t.Passive is null ? 0 : 1) + (t.Changes is null ? 0 : 1);
        if (forms != 1)
        {
            yield return "a talent has exactly one of: unlocks, passive, changes.";
        }

        if (t.Requires is { } requiredId)
        {
            // The required talent is looked up only in the same path, with an exact id match, and
            // must be of a lower tier.
            var requiredTalent = path.Talents.FirstOrDefault(o => o.Id == requiredId);
            if (requiredTalent is null)
            {
                yield return $"requires '{requiredId}', which is not a talent of the same path.";
            }
            else if (requiredTalent.Tier >= t.Tier)
            {
                yield return $"requires '{requiredId}' (tier {requiredTalent.Tier}), which must be of an earlier tier than {t.Tier}.";
            }
        }

        if (t.Unlocks is { } abilityId)
        {
            if (t.Ranks != 1)
            {
                yield return "an unlock has one rank.";
            }

            if (!abilities.TryGetValue(abilityId, out var ability))
            {
                yield return $"unlocks '{abilityId}', which is not an ability id.";
            }
            else
            {
                // The check runs against every class's list, not only this tree's class.
                if (trainedAnywhere.Contains(abilityId))
                {
                    yield return $"unlocks '{abilityId}', which a class trains; a talent's ability comes only from the talent.";
                }

                // A null or empty Ranks list passes; any trainer rank is refused.
                if (ability.Ranks is { Count: > 0 })
                {
                    yield return $"unlocks '{abilityId}', which has trainer ranks; talent abilities have none in Phase 5.";
                }
            }
        }

        var passive = t.Passive;
        if (passive is not null)
        {
            if (!Stats.Contains(passive.Stat))
            {
                yield return $"passive stat '{passive.Stat}' is not one of: {string.Join(", ", Stats)}.";
            }

            // The valid range is -50 to 50 with 0 left out; a value of 0 and a value of 60 both
            // give this message.
            if (passive.PercentPerRank is 0 || Math.Abs(passive.PercentPerRank) > MaxPercentPerRank)
            {
                yield return $"passive percentPerRank must be from -{MaxPercentPerRank} to {MaxPercentPerRank} and not 0, was {passive.PercentPerRank}.";
            }
        }

        var changes = t.Changes;
        if (changes is not null)
        {
            // An empty list gets its own message. Otherwise, entries that differ in either number
            // or perRank give one message: damagePercent 5 next to damagePercent 10 fails.
            if (changes.Count == 0)
            {
                yield return "changes lists at least one ability.";
            }
            else if (changes.Select(c => (c.Number, c.PerRank)).Distinct().Count() > 1)
            {
                yield return "every ability in changes gets the same change (the same number and perRank).";
            }

            // The latest level a changed ability may come from: tier 5 gives 40 and tier 2 gives
            // firstLevel plus PointsToOpen(2).
            var maxLevel = UpgradeLevel(t.Tier, firstLevel);
            foreach (var c in changes)
            {
                foreach (var problem in ChangeProblems(c, cls, abilities, learnedAt, maxLevel, t.Tier))
                {
                    yield return problem;
                }
            }
        }
    }

    /// <summary>
    /// Checks one change. It stops at an unknown number, an unknown ability or an ability the class
    /// does not have, because the later checks need all three.
    /// </summary>
    private static IEnumerable<string> ChangeProblems(
        TalentChangeDto c,
        ClassDto? cls,
        IReadOnlyDictionary<string, AbilityDto> abilities,
        IReadOnlyDictionary<string, int> learnedAt,
        int tierLevel,
        int tier)
    {
        // Stops here because the kind lookup and Has below need a known number name.
        if (!Numbers.Contains(c.Number))
        {
            yield return $"number '{c.Number}' is not one of: {string.Join(", ", Numbers)}.";
            yield break;
        }

        if (c.PerRank == 0)
        {
            yield return $"'{c.Ability}' {c.Number}: perRank must not be 0.";
        }

        // The bound applies to damagePercent, healPercent, absorbPercent and costPercent;
        // auraPercent is checked in WorkedOutProblems.
        if (c.Number.EndsWith("Percent", StringComparison.Ordinal) && c.Number != "auraPercent"
            && Math.Abs(c.PerRank) > MaxPercentPerRank)
        {
            yield return $"'{c.Ability}' {c.Number}: perRank must be from -{MaxPercentPerRank} to {MaxPercentPerRank}, was {c.PerRank}.";
        }

        if (!abilities.TryGetValue(c.Ability, out var dto))
        {
            yield return $"changes '{c.Ability}', which is not an ability id.";
            yield break;
        }

        // learnedAt holds the class's list plus this tree's unlocks, so a change may target an
        // ability another talent in the same tree unlocks.
        if (!learnedAt.TryGetValue(c.Ability, out var had))
        {
            // The class id is left out of the message when the tree named no class.
            yield return $"changes '{c.Ability}', which the class {(cls is null ? "" : $"'{cls.Id}' ")}doesn't have (not on its list, not taught by its talents).";
            yield break;
        }

        // For example, an ability had from level 35 cannot be changed by a tier-4 talent, whose
        // level is 30.
        if (had > tierLevel)
        {
            yield return $"changes '{c.Ability}' (had from level {had}), but a tier-{tier} talent may only upgrade abilities had by level {tierLevel}.";
        }

        // Reads the ability in its sim shape, so Has and the aura periods see the values the sim
        // uses.
        var ability = SimContentLoader.MapAbility(dto);
        if (!Has(ability, TalentChangeKindOf(c.Number)))
        {
            yield return $"changes {c.Number} of '{c.Ability}', which has no such number.";
        }

        if (c.Number == "durationTicks")
        {
            foreach (var pulse in ability.Effects.OfType<ApplyAuraEffect>())
            {
                // Each aura with a period needs perRank to be a multiple of that period: with
                // period 3, a perRank of 4 leaves 1 and is reported, while 6 or -6 passes.
                if (pulse.PeriodTicks > 0 && c.PerRank % pulse.PeriodTicks != 0)
                {
                    yield return $"'{c.Ability}' ticks every {pulse.PeriodTicks} ticks; a longer duration must add whole ticks (perRank a multiple of {pulse.PeriodTicks}), was {c.PerRank}.";
                }
            }
        }
    }

    /// <summary>The sim's change kind for a change's number, as the content loader maps it.</summary>
    private static TalentChangeKind TalentChangeKindOf(string number) => SimContentLoader.TalentChangeKindOf(number);

    /// <summary>Whether an ability has the kind of thing a change may name.</summary>
    public static bool Has(
        AbilityDef a,
        TalentChangeKind kind)
    {
        // Matches each change kind to the part of an ability it needs; Cost and CostPercent both
        // need a cost above 0, and any kind not listed gives false.
        ArgumentNullException.ThrowIfNull(a);
        return kind switch
        {
            TalentChangeKind.DamagePercent => a.Effects.Any(e => e is WeaponDamageEffect or FlatDamageEffect or ApplyAuraEffect { Kind: AuraKind.DamageOverTime }),
            TalentChangeKind.HealPercent => a.Effects.Any(e => e is HealEffect or ApplyAuraEffect { Kind: AuraKind.HealOverTime }),
            TalentChangeKind.AbsorbPercent => a.Effects.Any(e => e is ApplyAuraEffect { Kind: AuraKind.Absorb }),
            TalentChangeKind.CostPercent or TalentChangeKind.Cost => a.Cost > 0,
            TalentChangeKind.CooldownTicks => a.CooldownTicks > 0,
            TalentChangeKind.DurationTicks => a.Effects.Any(e => e is ApplyAuraEffect or StunEffect or SlowEffect or TauntEffect or InterruptEffect or IncapacitateEffect),
            TalentChangeKind.CastTicks => a.CastTicks > 0,
            TalentChangeKind.Range => a.Range > 0,
            TalentChangeKind.Radius or TalentChangeKind.MaxTargets => a.Area is not null,
            TalentChangeKind.Gain => a.Effects.Any(e => e is GainResourceEffect),
            TalentChangeKind.AuraPercent => a.Effects.Any(e => e is ApplyAuraEffect { Percent: not 0 }),
            TalentChangeKind.PerExtra => a.Effects.Any(e => e is WeaponDamageEffect { BonusPerExtra: > 0 }),
            TalentChangeKind.LockoutTicks => a.TargetLockoutTicks > 0,
            _ => false,
        };
    }

    /// <summary>The worked-out rules: with every talent at its top rank, each changed ability still has a
    /// legal shape at each of its ranks. These read the mapped sim defs through <see cref="SimContentLoader"/>.</summary>
    private static IEnumerable<string> WorkedOutProblems(
        TalentTreeDto tree,
        IReadOnlyDictionary<string, AbilityDto> abilities)
    {
        // def.All holds the tree's mapped talents; max is 1-based, so index 0 is unused and max[i
        // + 1] is the top rank of talent i.
        var def = SimContentLoader.MapTalentTree(tree);
        var max = new byte[def.All.Count + 1];
        for (var id = 1; id <= def.All.Count; id++)
        {
            // Clamped to fit a byte, so a rank above 255 counts as 255 and a negative rank counts
            // as 0.
            max[id] = (byte)Math.Clamp(def.All[id - 1].MaxRank, 0, 255);
        }

        // An ordinal sorted set gives each changed ability once, in a fixed order, so the messages
        // come out in the same order on every run.
        var ids = new SortedSet<string>(
            def.All.SelectMany(t => t.Changes).Select(c => c.AbilityId),
            StringComparer.Ordinal);
        foreach (var id in ids)
        {
            if (!abilities.TryGetValue(id, out var dto))
            {
                // Unknown ability ids are skipped here.
                continue;
            }

            var def0 = SimContentLoader.MapAbility(dto);
            for (var rank = 1; rank <= def0.RankCount; rank++)
            {
                // Totals PerRank times the talent's top rank over every change of kind k to this
                // ability. A 3-rank talent with cooldownTicks -2 per rank plus a 1-rank talent
                // with -5 gives -11.
                int Sum(TalentChangeKind k) => def.All.Select(
                    (t, i) => t.Changes
                        .Where(c => c.AbilityId == id && c.Kind == k)
                        .Sum(c => c.PerRank * max[i + 1])).Sum();

                var now = def0.AtRank(rank);
                // The rank shows in the label only for abilities with more than one rank.
                var label = def0.RankCount > 1 ? $"'{id}' rank {rank}" : $"'{id}'";
                // Only values above 0 are checked, and each must stay at least 1: a cooldown of 10
                // with a total of -11 ends at -1 and is reported.
                if (now.CastTicks > 0 && now.CastTicks + Sum(TalentChangeKind.CastTicks) < 1)
                {
                    yield return $"{label}: the talents take its cast time to {now.CastTicks + Sum(TalentChangeKind.CastTicks)} ticks; it must stay at least 1.";
                }

                if (now.CooldownTicks > 0 && now.CooldownTicks + Sum(TalentChangeKind.CooldownTicks) < 1)
                {
                    yield return $"{label}: the talents take its cooldown to {now.CooldownTicks + Sum(TalentChangeKind.CooldownTicks)} ticks; it must stay at least 1.";
                }

                if (now.Cost > 0 && now.Cost + Sum(TalentChangeKind.Cost) < 1)
                {
                    yield return $"{label}: the talents take its cost to {now.Cost + Sum(TalentChangeKind.Cost)}; it must stay at least 1.";
                }

                // These kinds are totals of percent changes, not applied to a base value; -60 and
                // -40 add up to -100 and are reported.
                foreach (var k in new[] { TalentChangeKind.DamagePercent, TalentChangeKind.HealPercent, TalentChangeKind.AbsorbPercent, TalentChangeKind.CostPercent })
                {
                    if (Sum(k) <= -100)
                    {
                        yield return $"{label}: the talents' {k} adds up to {Sum(k)}%; it must stay above -100%.";
                    }
                }

                // Both totals are the same for every effect at this rank, so they are worked out
                // once.
                var durationDelta = Sum(TalentChangeKind.DurationTicks);
                var percentDelta = Sum(TalentChangeKind.AuraPercent);
                foreach (var effect in now.Effects)
                {
                    // Takes each effect's own duration field, using LockoutTicks for an interrupt;
                    // effects with no duration give 0 and are skipped.
                    var duration = effect switch
                    {
                        ApplyAuraEffect aura => aura.DurationTicks,
                        StunEffect stun => stun.Ticks,
                        SlowEffect slow => slow.Ticks,
                        TauntEffect taunt => taunt.Ticks,
                        InterruptEffect interrupt => interrupt.LockoutTicks,
                        IncapacitateEffect incapacitate => incapacitate.Ticks,
                        _ => 0,
                    };
                    if (duration > 0 && duration + durationDelta < 1)
                    {
                        yield return $"{label}: the talents take a duration to {duration + durationDelta} ticks; it must stay at least 1.";
                    }

                    // An aura with a nonzero percent must end from 1 to 100 unless it is a
                    // DamageTakenPercent or DamageDealtPercent aura: 30 plus a total of 75 gives
                    // 105 and is reported.
                    if (effect is ApplyAuraEffect { Percent: not 0 } pct && pct.Percent + percentDelta is < 1 or > 100
                        && pct.Kind is not (AuraKind.DamageTakenPercent or AuraKind.DamageDealtPercent))
                    {
                        yield return $"{label}: the talents take its aura's percent to {pct.Percent + percentDelta}; it must stay from 1 to 100.";
                    }
                }
            }
        }
    }
}
