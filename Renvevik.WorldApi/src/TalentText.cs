/*
 * Builds the English lines the talent screen and chat show by turning talent definitions from the
 * sim content into sentences. Effect does the main work, and Current and Next wrap it with rank
 * framing. It uses Signed and Invariant so numbers format the same under any machine culture, and
 * AbilityText.Seconds for tick counts. The remaining methods map point counts, reset kinds, prices
 * and failure reasons to fixed text.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Renvevik.WorldApi;

/// <summary>
/// Plain words for the talent screen: what a talent does now, what the next rank adds,
/// and the unlock rules spelled out (open by points, earn the one above).
/// </summary>
public static class TalentText
{
    public const string FreeResetChatLine =
        "Your talents were reset for free because the talent tree changed. Every point is yours to spend again.";

    /// <summary>
    /// Per-rank values are multiplied by rank, so the sentence states the total at that rank, not
    /// the step per rank. The branches are tried in order: a taught ability first, then a passive,
    /// then the list of changes.
    /// </summary>
    public static string Effect(Sim.SimContent content, Sim.TalentDef talent, int rank, string? resourceName = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(talent);
        // Only the passive and change wordings use this fallback word. The taught-ability branch
        // passes the caller's resourceName on to AbilityText.Describe unchanged.
        var resource = string.IsNullOrEmpty(resourceName) ? "resource" : resourceName;
        var unlocks = talent.Unlocks;
        if (unlocks is not null)
        {
            // When the content has no ability for that number, the raw unlock id is printed
            // instead of a name and description.
            var taught = content.AbilityByNumber(content.AbilityNumber(unlocks));
            return taught is null
                ? $"Teaches {unlocks}."
                : $"Teaches {taught.Name}: {AbilityText.Describe(taught, resourceName)}";
        }

        var passive = talent.Passive;
        if (passive is not null)
        {
            // For example, PercentPerRank 2 at rank 3 gives 6, which prints as "+6% crit chance."
            var total = passive.PercentPerRank * rank;
            // Any stat not named here gets the auto-attack damage wording. Threat prints a
            // negative total as a positive number with "less".
            return passive.Stat switch
            {
                Sim.TalentStat.CritChance => Invariant($"{Signed(total)}% crit chance."),
                Sim.TalentStat.Guard => Invariant($"{Signed(total)}% Guard."),
                Sim.TalentStat.MaxHealth => Invariant($"{Signed(total)}% max health."),
                Sim.TalentStat.MaxResource => Invariant($"{Signed(total)}% max {resource}."),
                Sim.TalentStat.Threat => total < 0
                    ? Invariant($"You cause {-total}% less threat.")
                    : Invariant($"You cause {total}% more threat."),
                Sim.TalentStat.HealingReceived => Invariant($"{Signed(total)}% healing received."),
                Sim.TalentStat.CompanionHealth => Invariant($"{Signed(total)}% companion health."),
                Sim.TalentStat.CompanionDamage => Invariant($"{Signed(total)}% companion damage."),
                _ => Invariant($"{Signed(total)}% auto-attack damage.")
            };
        }

        // Several changes that move on the same score show as one sentence ("Shield and Mercy heal 10% more.");
        // the score they all share is the whole point and only needs saying once.
        var parts = new List<string>();
        // Changes are grouped on kind and per-rank value together, so two changes of the same kind
        // with different values stay separate sentences. For example, two HealPercent changes of 5
        // at rank 2 become one sentence with +10%.
        foreach (var group in talent.Changes.GroupBy(c => (c.Kind, c.PerRank)))
        {
            // Each name falls back to the raw ability id when the content cannot resolve it.
            var owners = string.Join(" and ", group.Select(
                c => content.AbilityByNumber(content.AbilityNumber(c.AbilityId))?.Name ?? c.AbilityId));
            // Only the first change's ability definition feeds the aura wording for the whole
            // group.
            var def = content.AbilityByNumber(content.AbilityNumber(group.First().AbilityId));
            parts.Add(Change(owners, group.Key.Kind, group.Key.PerRank * rank, def, resource));
        }
        // A talent with no changes yields an empty string.
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Range and radius values are printed as they come: they are metres, which TalentRules adds
    /// to the ability's range and radius as they are.
    /// </summary>
    private static string Change(string ability, Sim.TalentChangeKind kind, int v, Sim.AbilityDef? def, string resource) => kind switch
    {
        Sim.TalentChangeKind.DamagePercent => Invariant($"{ability} deals {Signed(v)}% damage."),
        Sim.TalentChangeKind.HealPercent => Invariant($"{ability} heals {Signed(v)}%."),
        Sim.TalentChangeKind.AbsorbPercent => Invariant($"{ability} absorbs {Signed(v)}%."),
        Sim.TalentChangeKind.CostPercent => v < 0
            ? Invariant($"{ability} costs {-v}% less {resource}.")
            : Invariant($"{ability} costs {v}% more {resource}."),
        Sim.TalentChangeKind.Cost => v < 0
            ? Invariant($"{ability} costs {-v} less {resource}.")
            : Invariant($"{ability} costs {v} more {resource}."),
        Sim.TalentChangeKind.CooldownTicks => v < 0
            ? $"{ability}'s cooldown is {AbilityText.Seconds(-v)} shorter."
            : $"{ability}'s cooldown is {AbilityText.Seconds(v)} longer.",
        Sim.TalentChangeKind.DurationTicks => v < 0
            ? $"{ability} lasts {AbilityText.Seconds(-v)} less."
            : $"{ability} lasts {AbilityText.Seconds(v)} longer.",
        Sim.TalentChangeKind.CastTicks => v < 0
            ? $"{ability} casts {AbilityText.Seconds(-v)} faster."
            : $"{ability} casts {AbilityText.Seconds(v)} slower.",
        Sim.TalentChangeKind.Range => Invariant($"{ability} reaches {v} m farther."),
        Sim.TalentChangeKind.Radius => Invariant($"{ability} reaches {v} m farther."),
        Sim.TalentChangeKind.MaxTargets => Invariant($"{ability} hits {v} more targets."),
        Sim.TalentChangeKind.Gain => Invariant($"{ability} gives {v} more {resource}."),
        Sim.TalentChangeKind.AuraPercent => AuraPercent(ability, v, def),
        Sim.TalentChangeKind.PerExtra => Invariant($"{ability} deals {v} more damage per extra {resource}."),
        _ => v < 0
            ? $"{ability} can be put on the same target again {AbilityText.Seconds(-v)} sooner."
            : $"{ability}'s repeat limit is {AbilityText.Seconds(v)} longer."
    };

    /// <summary>
    /// Picks the first ApplyAuraEffect with a nonzero Percent. A null def, or no such effect,
    /// leaves aura null.
    /// </summary>
    private static string AuraPercent(string ability, int v, Sim.AbilityDef? def)
    {
        // What the aura multiplies is the one field the ability set, so that is the wording.
        var aura = def?.Effects.OfType<Sim.ApplyAuraEffect>().FirstOrDefault(a => a.Percent != 0);
        // A null aura gives a null Kind, which lands in the default arm and its generic signed
        // percentage.
        return aura?.Kind switch
        {
            Sim.AuraKind.Absorb => Invariant($"{ability} absorbs {v}% more of max health."),
            Sim.AuraKind.HealOverTime => Invariant($"{ability} heals {v}% more of max health."),
            Sim.AuraKind.StatPercent => Invariant(
                $"{ability} gives {v}% more {(aura!.Stat == Sim.AuraStat.MaxHealth ? "max health" : aura.Stat.ToString())}."),
            Sim.AuraKind.FasterCast => Invariant($"{ability} makes the next cast {v}% faster still."),
            Sim.AuraKind.ResourceOverTime => Invariant($"{ability} restores {v}% more."),
            _ => Invariant($"{ability}: {Signed(v)}%.")
        };
    }

    /// <summary>
    /// A rank of zero or below reads "Not learned.". Otherwise, for example, rank 2 of 5 gives
    /// "Rank 2/5: " followed by the effect at rank 2.
    /// </summary>
    public static string Current(Sim.SimContent content, Sim.TalentDef talent, int rank, string? resourceName = null)
        => rank <= 0 ? "Not learned." : Invariant($"Rank {rank}/{talent.MaxRank}: {Effect(content, talent, rank, resourceName)}");

    /// <summary>
    /// The text shows the full effect at rank + 1, not just what the one extra rank adds. Once rank
    /// reaches MaxRank it reads "Every rank learned.".
    /// </summary>
    public static string Next(Sim.SimContent content, Sim.TalentDef talent, int rank, string? resourceName = null)
        => rank < talent.MaxRank ? $"Next rank: {Effect(content, talent, rank + 1, resourceName)}" : "Every rank learned.";

    /// <summary>
    /// The point threshold comes from TalentRules.PointsToOpen, so the text follows the same rule
    /// that gates the tier.
    /// </summary>
    public static string Locked(int tier, string pathName, int spentInPath)
        => Invariant($"Tier {tier} opens at {Sim.TalentRules.PointsToOpen(tier)} points in {pathName} ({spentInPath} spent).");

    /// <summary>
    /// Negative counts read the same as zero, and exactly one point takes the singular wording.
    /// </summary>
    public static string PointsLeft(int left)
        => left <= 0 ? "No points to spend." : left == 1 ? "1 point to spend." : Invariant($"{left} points to spend.");

    /// <summary>
    /// Both the Free kind and a zero price show as free. Any other price is formatted by
    /// ItemText.Money.
    /// </summary>
    public static string RespecButton(long price, Sim.TalentResetKind kind)
        => kind == Sim.TalentResetKind.Free ? "Reset talents (free)" : price == 0 ? "Reset talents (free)" : $"Reset talents ({ItemText.Money(price)})";

    public static string Reset(Sim.TalentResetKind kind) => kind switch
    {
        Sim.TalentResetKind.Free => "Your talents are reset: every point is back (the first time is free).",
        Sim.TalentResetKind.ContentChanged => "Your talents changed with an update: every point is back, free.",
        _ => "Your talents are reset: every point is back."
    };

    /// <summary>
    /// Failure reasons not listed here get the generic refusal.
    /// </summary>
    public static string Refusal(Sim.TalentFailure reason) => reason switch
    {
        Sim.TalentFailure.Dead => "You can't do that while dead.",
        Sim.TalentFailure.InCombat => "You can't change talents in combat.",
        Sim.TalentFailure.NoSuchTalent => "That talent isn't in your tree.",
        Sim.TalentFailure.MaxRank => "You have every rank of that talent.",
        Sim.TalentFailure.NoPoints => "You have no talent points to spend.",
        Sim.TalentFailure.TierLocked => "Spend more points in that path first.",
        Sim.TalentFailure.NeedsTalent => "Learn the talent it needs first.",
        Sim.TalentFailure.NotThere => "There is no trainer here.",
        Sim.TalentFailure.TooFar => "You are too far away.",
        Sim.TalentFailure.WrongClass => "This trainer teaches another class.",
        Sim.TalentFailure.NotEnoughMoney => "You don't have enough money.",
        Sim.TalentFailure.NothingToReset => "You have no talent points spent.",
        _ => "You can't do that now."
    };

    /// <summary>
    /// Zero and positive values get a leading "+", so zero prints as "+0".
    /// </summary>
    private static string Signed(int v) => v < 0 ? v.ToString(CultureInfo.InvariantCulture) : "+" + v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Renders the interpolated values with the invariant culture, so the output does not change
    /// with the user's regional settings.
    /// </summary>
    private static string Invariant(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
}
