namespace Renvevik.Sim;

/// <summary>The pure rules of <see langword="docs/talents.md"/>: what a level is worth, whether a spend or a saved tree still stands, what its passives add, how it bends an ability, and what a reshuffle charges. No state, no clock, no randomness.</summary>
public static class TalentRules
{
    /// <summary>Rows a tree has (<see langword="docs/talents.md"/>, The tree).</summary>
    public const int Tiers = 6;
    /// <summary>Points a row asks before it opens for a path (<see langword="docs/talents.md"/>, The tree).</summary>
    public const int PointsPerTier = 5;
    /// <summary>The most a rank-cell takes (<see langword="docs/talents.md"/>, The tree).</summary>
    public const int MaxRanks = 5;
    /// <summary>What the capstone asks (<see langword="docs/talents.md"/>, The tree).</summary>
    public const int CapstonePrice = 26;

    /// <summary>Points a path must hold before <paramref name="tier"/> opens in it: none for the first row, <see cref="PointsPerTier"/> more for each row above.</summary>
    public static int PointsToOpen(int tier) => PointsPerTier * Math.Max(0, tier - 1);

    /// <summary>What your levels are worth in points (<see langword="docs/talents.md"/>, Spending points): one per level from the first talent level through the capped level.</summary>
    public static int PointsAt(ProgressionDef progression, int level)
    {
        ArgumentNullException.ThrowIfNull(progression);
        // Example: with the first talent level 10, max level 60 and level 15, this gives 15 - 10 +
        // 1 = 6 points; a level above the cap counts as the cap, and a level below the first
        // talent level gives 0, not a negative budget.
        return Math.Max(0, Math.Min(level, progression.MaxLevel) - progression.Talents.FirstLevel + 1);
    }

    /// <summary>Everything the character can ever spend: the points of the capped level (<see langword="docs/talents.md"/>).</summary>
    public static int MaxPoints(ProgressionDef progression) => PointsAt(progression, progression.MaxLevel);

    /// <summary>Points spent across a tree (<see langword="docs/talents.md"/>, Spending points).</summary>
    public static int Spent(ReadOnlySpan<byte> ranks)
    {
        int s = 0;
        foreach (byte r in ranks) s += r;
        return s;
    }

    /// <summary>Points spent in one path of a tree (<see langword="docs/talents.md"/>, Spending points).</summary>
    public static int SpentInPath(TalentTreeDef tree, ReadOnlySpan<byte> ranks, int path)
    {
        ArgumentNullException.ThrowIfNull(tree);
        int s = 0;
        // Cell numbers start at 1, so slot 0 of the span is never read; the loop stops at
        // whichever is shorter, the span or the tree, so a short span or extra trailing bytes are
        // tolerated.
        for (int n = 1; n < ranks.Length && n <= tree.All.Count; n++)
            if (tree.PathOf(n) == path) s += ranks[n];
        return s;
    }

    /// <summary>What stands in the way of one point being spent (<see langword="docs/talents.md"/>, Spending points), or <see langword="null"/> when it may be spent: a real cell the budget reaches, under its rank cap, with its row opened in its path, and with the cell it requires spent.</summary>
    public static TalentFailure? CanSpend(TalentTreeDef tree, ReadOnlySpan<byte> ranks,
        int number, int level, ProgressionDef progression)
    {
        // A null tree lands here as NoSuchRank rather than throwing, and the later uses of tree
        // are only reached once a cell was found.
        TalentDef? def = tree?.ByNumber(number);
        // A number past the span counts as no such rank even when the tree has it, because there
        // is no slot to raise.
        if (def is null || number >= ranks.Length) return TalentFailure.NoSuchTalent;
        if (ranks[number] >= def.MaxRank) return TalentFailure.MaxRank;
        // The check is >= because this spend would add one more point; at exactly the budget
        // nothing is left.
        if (Spent(ranks) >= PointsAt(progression, level)) return TalentFailure.NoPoints;
        // Every point in the path counts toward opening the row, including points in the same row
        // or above it.
        if (SpentInPath(tree!, ranks, tree!.PathOf(number)) < PointsToOpen(def.Tier)) return TalentFailure.TierLocked;
        int prereq = def.Requires is { } keyword ? tree.NumberOf(keyword) : 0;
        // A required keyword that resolves to 0 or less counts as no requirement; a requirement
        // whose slot lies past the span counts as unmet.
        return prereq <= 0 || prereq < ranks.Length && ranks[prereq] != 0 ? null : TalentFailure.NeedsTalent;
    }

    /// <summary>Whether a saved spend still stands at <paramref name="level"/> (<see langword="docs/talents.md"/>, Spending points and Reshuffling): inside the budget, every rank cell real and under its cap, every row opened by the points below it in its path, and every required cell spent.</summary>
    public static bool IsReachable(TalentTreeDef tree, ReadOnlySpan<byte> ranks, int level, ProgressionDef progression)
    {
        ArgumentNullException.ThrowIfNull(tree);
        // Unlike CanSpend this allows equality, since it checks points already spent, not one
        // more.
        if (Spent(ranks) > PointsAt(progression, level)) return false;
        for (int n = 1; n < ranks.Length; n++)
        {
            if (ranks[n] == 0) continue;
            TalentDef? def = tree.ByNumber(n);
            if (def is null || ranks[n] > def.MaxRank) return false;
            int need = 0;
            // Only rows strictly below the cell count here, which is stricter than CanSpend; a
            // tree that passes one check can fail this one. The loop stops at whichever is
            // shorter, the span or the tree, as in SpentInPath.
            for (int m = 1; m < ranks.Length && m <= tree.All.Count; m++)
                if (tree.PathOf(m) == tree.PathOf(n) && tree.ByNumber(m)!.Tier < def.Tier)
                    need += ranks[m];
            int prereq = def.Requires is { } keyword ? tree.NumberOf(keyword) : 0;
            // Unlike CanSpend, a prerequisite number past the span is not bounds-checked here.
            if (need < PointsToOpen(def.Tier) || prereq > 0 && ranks[prereq] == 0) return false;
        }
        return true;
    }

    /// <summary>What a reset of the spend costs (<see langword="docs/talents.md"/>, Reshuffling): below <see cref="TalentRespecRules.FlatBelowLevel"/> the flat price; above it free when no step is taken yet, else the price of the current discount rung.</summary>
    public static RespecQuote Quote(TalentRespecRules rules, int level, int step, long ticksSinceRespec)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // The flat price leaves the step where it was, so resets below the level do not climb the
        // ladder.
        if (level < rules.FlatBelowLevel) return new(rules.FlatPrice, TalentResetKind.Flat, step);
        int current = CurrentStep(rules, step, ticksSinceRespec);
        // The first reset above the level is free and sets the step to 1, so the next one is
        // charged from the first price.
        if (current == 0) return new(0, TalentResetKind.Free, 1);
        long price = rules.Prices.Count == 0 ? 0L
            : rules.Prices[Math.Min(current, rules.Prices.Count) - 1];
        // Each paid reset moves one rung up from the decayed step, not from the saved one.
        return new(price, TalentResetKind.Paid, current + 1);
    }

    /// <summary>The step a saved count stands at now (<see langword="docs/talents.md"/>, Reshuffling): one rung down for every discount period gone by since the last reset, never below the first — 0 meaning none taken yet.</summary>
    public static int CurrentStep(TalentRespecRules rules, int step, long ticksSinceRespec)
    {
        ArgumentNullException.ThrowIfNull(rules);
        if (step <= 0) return 0;
        // A non-positive period turns decay off instead of dividing by zero.
        long gone = rules.DiscountTicks > 0 ? ticksSinceRespec / rules.DiscountTicks : 0L;
        // Example: step 4, period 100 and 250 ticks gone give 4 - 2 = 2. Clamping gone to step
        // keeps the subtraction in int range before the cast, and the floor of 1 means a character
        // who has reset once never becomes free again.
        return (int)Math.Max(1, step - Math.Min(gone, step));
    }

    /// <summary>What a point sitting at each cell adds (<see langword="docs/talents.md"/>, How points change the build).</summary>
    public static TalentPassives Passives(TalentTreeDef tree, ReadOnlySpan<byte> ranks)
    {
        int crit = 0, guard = 0, hp = 0, resource = 0, threat = 0, healing = 0, autoAttack = 0,
            companionHp = 0, companionDamage = 0;
        for (int n = 1; tree is not null && n < ranks.Length && n <= tree.All.Count; n++)
        {
            if (ranks[n] == 0) continue;
            TalentPassiveDef? passive = tree!.All[n - 1].Passive;
            if (passive is null) continue;
            // Gains are summed as whole percents per rank; crit alone is kept in tenths, so 3% per
            // rank times 2 ranks stores 60.
            int gain = passive.PercentPerRank * ranks[n];
            switch (passive.Stat)
            {
                case TalentStat.CritChance: crit += gain * 10; break;
                case TalentStat.Guard: guard += gain; break;
                case TalentStat.MaxHealth: hp += gain; break;
                case TalentStat.MaxResource: resource += gain; break;
                case TalentStat.Threat: threat += gain; break;
                case TalentStat.HealingReceived: healing += gain; break;
                case TalentStat.AutoAttackDamage: autoAttack += gain; break;
                case TalentStat.CompanionHealth: companionHp += gain; break;
                case TalentStat.CompanionDamage: companionDamage += gain; break;
            }
        }
        return new(crit, guard, hp, resource, threat, healing, autoAttack, companionHp, companionDamage);
    }

    /// <summary>Whether a spent cell unlocks <paramref name="abilityId"/> (<see langword="docs/talents.md"/>, How points change the build); matched ordinally.</summary>
    public static bool Unlocks(TalentTreeDef tree, ReadOnlySpan<byte> ranks, string abilityId)
    {
        for (int n = 1; tree is not null && n < ranks.Length && n <= tree.All.Count; n++)
            if (ranks[n] > 0 && string.Equals(tree.All[n - 1].Unlocks, abilityId, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>Whether any cell of the tree unlocks <paramref name="abilityId"/>, spent or not.</summary>
    public static bool IsTalentAbility(TalentTreeDef tree, string abilityId)
    {
        foreach (TalentDef def in tree?.All ?? Array.Empty<TalentDef>())
            if (string.Equals(def.Unlocks, abilityId, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>Whether any allocated rank changes <paramref name="abilityId"/> (<see langword="docs/talents.md"/>, How points change the build); matched ordinally.</summary>
    public static bool Touches(TalentTreeDef tree, ReadOnlySpan<byte> ranks, string abilityId)
    {
        for (int n = 1; tree is not null && n < ranks.Length && n <= tree.All.Count; n++)
        {
            if (ranks[n] == 0) continue;
            foreach (TalentChangeDef change in tree.All[n - 1].Changes)
                if (string.Equals(change.AbilityId, abilityId, StringComparison.Ordinal))
                    return true;
        }
        return false;
    }

    /// <summary>The ability as the spent ranks bend it (<see langword="docs/talents.md"/>, What changes at a cell): every change naming it summed over its ranks, then applied once to the ability and its effects. An ability no change names comes back as it was.</summary>
    public static AbilityDef Apply(AbilityDef atRank, TalentTreeDef tree, ReadOnlySpan<byte> ranks)
    {
        ArgumentNullException.ThrowIfNull(atRank);
        // Flat cost and percent cost are kept apart, so the flat change is applied first and the
        // percent then scales the result.
        int cost = 0, costPercent = 0, cooldown = 0, duration = 0, cast = 0, range = 0, radius = 0, targets = 0,
            gain = 0, auraPercent = 0, perExtra = 0, lockout = 0, damage = 0, heal = 0, absorb = 0;
        bool touched = false;
        for (int n = 1; tree is not null && n < ranks.Length && n <= tree.All.Count; n++)
        {
            if (ranks[n] == 0) continue;
            foreach (TalentChangeDef change in tree.All[n - 1].Changes)
            {
                if (!string.Equals(change.AbilityId, atRank.Id, StringComparison.Ordinal)) continue;
                touched = true;
                int amount = change.PerRank * ranks[n];
                switch (change.Kind)
                {
                    case TalentChangeKind.DamagePercent: damage += amount; break;
                    case TalentChangeKind.HealPercent: heal += amount; break;
                    case TalentChangeKind.AbsorbPercent: absorb += amount; break;
                    case TalentChangeKind.CostPercent: costPercent += amount; break;
                    case TalentChangeKind.Cost: cost += amount; break;
                    case TalentChangeKind.CooldownTicks: cooldown += amount; break;
                    case TalentChangeKind.DurationTicks: duration += amount; break;
                    case TalentChangeKind.CastTicks: cast += amount; break;
                    case TalentChangeKind.Range: range += amount; break;
                    case TalentChangeKind.Radius: radius += amount; break;
                    case TalentChangeKind.MaxTargets: targets += amount; break;
                    case TalentChangeKind.Gain: gain += amount; break;
                    case TalentChangeKind.AuraPercent: auraPercent += amount; break;
                    case TalentChangeKind.PerExtra: perExtra += amount; break;
                    case TalentChangeKind.LockoutTicks: lockout += amount; break;
                }
            }
        }
        // An ability with no change naming it comes back as the same instance, not a copy.
        if (!touched) return atRank;

        AbilityEffect[] effects = Bend(atRank.Effects);
        int flat = Math.Max(0, atRank.Cost + cost);
        return atRank with
        {
            Effects = effects,
            Cost = costPercent == 0 ? flat : Math.Max(0, (int)((long)flat * (100 + costPercent) / 100)),
            CooldownTicks = Math.Max(0, atRank.CooldownTicks + cooldown),
            CastTicks = Math.Max(0, atRank.CastTicks + cast),
            Range = Math.Max(0f, atRank.Range + range),
            TargetLockoutTicks = Math.Max(0, atRank.TargetLockoutTicks + lockout),
            DamagePercent = atRank.DamagePercent + damage,
            HealPercent = atRank.HealPercent + heal,
            AbsorbPercent = atRank.AbsorbPercent + absorb,
        };

        // Effects nested under a move's arrival are bent with the same totals, to any depth.
        AbilityEffect[] Bend(IReadOnlyList<AbilityEffect> from)
        {
            var to = new AbilityEffect[from.Count];
            for (int i = 0; i < to.Length; i++)
                to[i] = from[i] switch
                {
                    MoveEffect move => move with
                    {
                        MaxDistance = Math.Max(0f, move.MaxDistance + range),
                        OnArrival = Bend(move.OnArrival),
                    },
                    AreaEffect area => area with
                    {
                        Radius = area.Radius + radius,
                        MaxTargets = Math.Max(1, area.MaxTargets + targets),
                    },
                    GainResourceEffect resource => resource with { Amount = Math.Max(0, resource.Amount + gain) },
                    WeaponDamageEffect weapon => weapon with { BonusPerExtra = Math.Max(0, weapon.BonusPerExtra + perExtra) },
                    StunEffect stun => stun with { Ticks = Math.Max(1, stun.Ticks + duration) },
                    SlowEffect slow => slow with { Ticks = Math.Max(1, slow.Ticks + duration) },
                    TauntEffect taunt => taunt with { Ticks = Math.Max(1, taunt.Ticks + duration) },
                    InterruptEffect interrupt => interrupt with { LockoutTicks = Math.Max(1, interrupt.LockoutTicks + duration) },
                    IncapacitateEffect incapacitate => incapacitate with { Ticks = Math.Max(1, incapacitate.Ticks + duration) },
                    ApplyAuraEffect aura => WithDuration(aura, duration) with { Percent = aura.Percent + auraPercent },
                    AbilityEffect other => other,
                };
            return to;
        }
    }

    /// <summary>An aura lengthened by <paramref name="extra"/> ticks, never below one; a ticking aura keeps its count of ticks as it was before the change.</summary>
    internal static ApplyAuraEffect WithDuration(ApplyAuraEffect aura, int extra)
    {
        // With no extra ticks the aura is returned untouched, so its tick count is not fixed in
        // place.
        if (extra == 0) return aura;
        int duration = Math.Max(1, aura.DurationTicks + extra);
        if (aura.PeriodTicks <= 0) return aura with { DurationTicks = duration };
        return aura with
        {
            DurationTicks = duration,
            AmountForTicks = aura.AmountForTicks > 0 ? aura.AmountForTicks : Math.Max(1, aura.DurationTicks / aura.PeriodTicks),
        };
    }
}
