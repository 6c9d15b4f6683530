namespace Renvevik.Sim;

/// <summary>
/// Static definition of a per-class primary resource.
/// </summary>
/// <param name="Name">Display name (e.g. "Wrath").</param>
/// <param name="Max">Max value of the resource.</param>
/// <param name="Start">Value at combat round start.</param>
/// <param name="PerAutoAttackHit">Gained per landed auto-attack hit.</param>
/// <param name="PerHitTaken">Gained per hit the caster takes.</param>
/// <param name="OutOfCombatDecayPerSecond">Decay per second outside combat (0 = none).</param>
public sealed record ResourceDef(
    string Name,
    int Max,
    int Start,
    int PerAutoAttackHit,
    int PerHitTaken,
    int OutOfCombatDecayPerSecond)
{
    /// <summary>Max added per WITS stat point (mana scaling).</summary>
    public int MaxPerWits { get; init; }

    /// <summary>Percent of max regenerated per second while below max (mana).</summary>
    public int RegenPercentPerSecond { get; init; }

    /// <summary>If true, the resource starts at its (possibly boosted) max instead of <see cref="Start"/>.</summary>
    public bool StartsFull { get; init; }

    /// <summary>Flat value gained per second (0 = none).</summary>
    public int RegenPerSecond { get; init; }

    /// <summary>Combat ticks before regen switches to <see cref="FastRegenPercent"/> (mana).</summary>
    public int FastRegenAfterTicks { get; init; }

    /// <summary>Percent of max regenerated per second after the grace period (mana).</summary>
    public int FastRegenPercent { get; init; } = 100;

    /// <summary>Per-mille of max regenerated per second; the larger of this and <see cref="RegenPerSecond"/> applies (0 = none).</summary>
    public int RegenPermillePerSecond { get; init; }

    /// <summary>
    /// Flat regen per second for a resource of the given max — the bigger of the flat rate and
    /// the per-mille share of max.
    /// </summary>
    public int FlatRegenFor(int max) {
        // Widening to long keeps max times per-mille from overflowing int before the divide. A
        // negative max counts as zero. For example, max 2000 at 5 per-mille gives 10, and against
        // a flat rate of 3 the result is 10. Integer division truncates, so 150 at 5 per-mille
        // gives 0.
        return Math.Max(RegenPerSecond, (int)((long)Math.Max(0, max) * RegenPermillePerSecond / 1000L));
    }

    /// <summary>Max accounting for a stat-driven increase (wits × <see cref="MaxPerWits"/>).</summary>
    public int MaxFor(int wits) {
        // Negative wits add nothing, so the result is never below Max when MaxPerWits is positive.
        // For example, Max 100, MaxPerWits 10 and wits 7 give 170.
        return Max + (MaxPerWits * Math.Max(0, wits));
    }
}
