namespace Renvevik.Sim;

/// <summary>A spell, attack, or stance. Plain data; behaviors are effects.</summary>
public sealed record AbilityDef(
    string Id,
    string Name,
    AbilityTarget Target,
    float Range,
    int Cost,
    int CooldownTicks,
    bool TriggersGlobalCooldown,
    int CastTicks,
    IReadOnlyList<AbilityEffect> Effects)
{
    /// <summary>The single spell range — everything ranged shares it.</summary>
    public const float SpellRange = 10f;

    /// <summary>
    /// Zero here and on the other authored int fields below means the field was not set.
    /// </summary>
    public int TargetHealthBelowPercent { get; init; }

    public int ExtraCost { get; init; }

    public bool OutOfCombatOnly { get; init; }

    public int CastDamageTakenPercent { get; init; }

    /// <summary>
    /// Distance below which the ability cannot be used; zero keeps only the Range limit.
    /// </summary>
    public float MinRange { get; init; }

    /// <summary>The spell's move effect, if it has one.</summary>
    public MoveEffect? Move => Effects.OfType<MoveEffect>().FirstOrDefault();

    /// <summary>Target lockout, in ticks.</summary>
    public int TargetLockoutTicks { get; init; }

    /// <summary>Authored damage percent.</summary>
    public int DamagePercent { get; init; }

    /// <summary>Authored healing percent (direct heal, or a HoT's per-tick heal).</summary>
    public int HealPercent { get; init; }

    /// <summary>Authored absorb (ward) percent.</summary>
    public int AbsorbPercent { get; init; }

    /// <summary>Whether the ability heals: a direct heal or a heal-over-time aura.</summary>
    public bool IsHeal => Effects.Any(e => e is HealEffect or ApplyAuraEffect { Kind: AuraKind.HealOverTime });

    /// <summary>The spell's radiance effect, if it has one.</summary>
    public RadianceEffect? Radiance => Effects.OfType<RadianceEffect>().FirstOrDefault();

    /// <summary>The area effect, if the spell's first effect is one.</summary>
    public AreaEffect? Area => Effects.Count > 0 ? Effects[0] as AreaEffect : null;

    /// <summary>Whether any effect is a weapon strike.</summary>
    public bool IsWeaponStrike => Effects.Any(e => e is WeaponDamageEffect);

    /// <summary>An attack: a weapon-strike shape at melee reach.</summary>
    public bool IsMelee => IsWeaponStrike && Range < SpellRange;

    /// <summary>A spell: an enemy-targeted, non-weapon, non-area ability at spell range with
    /// no move, taunt or companion-command effect.</summary>
    public bool IsSpell =>
        Target == AbilityTarget.Enemy
        && Range >= SpellRange
        && Area is null
        && !IsWeaponStrike
        && !Effects.Any(e => e is MoveEffect or TauntEffect or CompanionCommandEffect);

    /// <summary>
    /// The ladder's levels: each rank is a real <see cref="AbilityDef"/> (patched
    /// from the rank below by its <see cref="AbilityRankChanges"/>), trained at its
    /// own <see cref="AbilityRankDef.Level"/>. Empty for a single-level spell.
    /// </summary>
    public IReadOnlyList<AbilityRankDef> Ranks { get; init; } = Array.Empty<AbilityRankDef>();

    /// <summary>How many ranks the spell has, minimum one.</summary>
    public int RankCount => Math.Max(1, Ranks.Count);

    /// <summary>
    /// This spell as a caster knows it at <paramref name="rank"/>: that rank's own patched ability,
    /// clamped to the highest rank. Rank ≤ 1 or a single-rank spell is the spell itself.
    /// </summary>
    public AbilityDef AtRank(int rank) =>
        rank <= 1 || Ranks.Count == 0 ? this : Ranks[Math.Min(rank, Ranks.Count) - 1].Ability ?? this;

    /// <summary>The class level a rank is trained at; outside the ladder, <paramref name="classLevel"/>.</summary>
    public int RankLevel(int rank, int classLevel) =>
        rank < 1 || rank > Ranks.Count ? classLevel : Ranks[rank - 1].Level;

    /// <summary>What a rank costs to train; 0 outside the ladder.</summary>
    public long RankPrice(int rank) =>
        rank < 1 || rank > Ranks.Count ? 0 : Ranks[rank - 1].Price;

    /// <summary>
    /// The ladder, authored as changes-from-previous: the first rank is the base itself, and each
    /// later entry is patched over the ability built for the rank below. Every materialized rank
    /// carries that ability so <see cref="AtRank"/> hands out finished copies.
    /// </summary>
    public AbilityDef WithRanks(IReadOnlyList<AbilityRankDef> ranks)
    {
        ArgumentNullException.ThrowIfNull(ranks);
        // Ranks are rebuilt, so any Ability already set on an input entry is replaced.
        var built = new AbilityRankDef[ranks.Count];
        // The seed copy drops any existing ladder so finished rank abilities never nest ranks of
        // their own; AtRank on a rank copy therefore returns that copy itself.
        AbilityDef previous = this with { Ranks = Array.Empty<AbilityRankDef>() };
        for (var i = 0; i < ranks.Count; i++)
        {
            // Rank one is the base unchanged and its Changes are ignored; each later rank patches
            // the one below, so with three entries rank three carries rank two's and rank three's
            // changes over the base.
            var ability = i == 0 ? previous : ranks[i].Changes.ApplyTo(previous);
            built[i] = ranks[i] with { Ability = ability };
            previous = ability;
        }

        // The returned ability keeps its own base fields, so AtRank(1) and Ranks[0].Ability agree;
        // an empty list yields a single-rank spell.
        return this with { Ranks = built };
    }
}
