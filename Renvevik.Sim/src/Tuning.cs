/*
 * Holds the tuning numbers and formulas for combat stats, experience and level-difference rewards
 * as immutable records, each with a Standard preset. StatFormulas turns a StatBlock into health,
 * damage bonus and crit values, and scales damage down by guard against a curve that grows with
 * attacker level. XpCurve derives experience per kill and per level from a kills-to-level figure
 * with an optional late plateau. LevelDifferenceRules maps a level difference to an XP percentage
 * and a difficulty band.
 */
namespace Renvevik.Sim;

/// <summary>Stat formulas.</summary>
public sealed record StatFormulas(
    int HealthBase,
    int HealthPerHeart,
    int BrawnPerDamageSecond,
    int CritBaseTenths,
    int CritTenthsPerGrace)
{
    /// <summary>
    /// Computes damage times curve over guard plus curve, rounded half up in long arithmetic. For
    /// example, damage 100, guard 50 and level 1 under Standard give a curve of 65 and
    /// (13000+115)/230 = 57. Non-positive guard or damage is returned as is.
    /// </summary>
    public int AfterGuard(int damage, int guard, int attackerLevel)
    {
        if (guard <= 0 || damage <= 0)
        {
            return damage;
        }
        var curve = GuardBase + (long)GuardPerAttackerLevel * Math.Max(1, attackerLevel);
        var denominator = guard + curve;
        return (int)((2L * damage * curve + denominator) / (2L * denominator));
    }

    /// <summary>
    /// Returns the share of damage removed, in thousandths and truncated. Guard 50 at level 1 gives
    /// 50000/115 = 434, which matches the 57 of 100 that AfterGuard keeps.
    /// </summary>
    public int GuardTenths(int guard, int attackerLevel)
    {
        if (guard <= 0)
        {
            return 0;
        }
        var curve = GuardBase + (long)GuardPerAttackerLevel * Math.Max(1, attackerLevel);
        return (int)(guard * 1000L / (guard + curve));
    }

    public int MaxHealth(StatBlock stats) => HealthBase + HealthPerHeart * stats.Heart;
    /// <summary>
    /// For example, Brawn 14 and 40 swing ticks under Standard give 560/140 = 4, since integer
    /// division truncates.
    /// </summary>
    public int BrawnBonus(StatBlock stats, int swingTicks) =>
        stats.Brawn * swingTicks / (20 * BrawnPerDamageSecond);
    public int CritTenths(StatBlock stats) => CritBaseTenths + CritTenthsPerGrace * stats.Grace;

    public int GuardBase { get; init; } = 50;
    public int GuardPerAttackerLevel { get; init; } = 15;

    public static StatFormulas Standard { get; } = new(20, 8, 7, 30, 1);
}

/// <summary>Kill experience and level experience.</summary>
public sealed record XpCurve(
    int KillXpBase,
    int KillXpStep,
    double KillsWorthFactor,
    double KillsWorthPower,
    int KillsWorthPlateau,
    int RoundTo,
    double PaceKillsPerHour,
    double PaceGrowthPerLevel)
{
    public int KillXp(int level) => KillXpBase + KillXpStep * level;

    /// <summary>
    /// Optional late-game regime change. Values of 1 or less leave the curve
    /// unchanged; from this level on the "kills to level" figure is capped by
    /// <see cref="LaterPlateau"/> and kept from dropping below the experience
    /// asked for at the level before.
    /// </summary>
    public int LaterPlateauFromLevel { get; init; }
    public int LaterPlateau { get; init; }

    public double KillsWorth(int level)
    {
        // Standard leaves the later plateau off, so level 10 returns 4·10^1.6 ≈ 159.2 kills.
        var oldWorth = Math.Min(KillsWorthPlateau, KillsWorthFactor * Math.Pow(level, KillsWorthPower));
        if (LaterPlateauFromLevel <= 1 || level < LaterPlateauFromLevel)
        {
            return oldWorth;
        }
        var previous = LaterPlateauFromLevel - 1;
        // The floor keeps KillXp times worth from dropping below its value at the level just
        // before the plateau starts.
        var floor = KillXp(previous) * Math.Min(KillsWorthPlateau, KillsWorthFactor * Math.Pow(previous, KillsWorthPower)) / KillXp(level);
        return Math.Max(Math.Min(oldWorth, LaterPlateau), floor);
    }

    /// <summary>
    /// At level 10, 140 × 159.24 ≈ 22293.6, which rounds to the nearest 10 as 22290.
    /// </summary>
    public int XpToNext(int level) =>
        (int)Math.Round(KillXp(level) * KillsWorth(level) / RoundTo, MidpointRounding.AwayFromZero)
        * RoundTo;

    /// <summary>
    /// At level 1 under Standard, 4 kills at 160 per hour take 1.5 minutes.
    /// </summary>
    public double MinutesFor(int level) =>
        KillsWorth(level) / (PaceKillsPerHour * (1.0 + PaceGrowthPerLevel * (level - 1))) * 60.0;

    public static XpCurve Standard { get; } = new(40, 10, 4.0, 1.6, 250, 10, 160.0, 0.02);
}

/// <summary>Level-difference XP and difficulty rules.</summary>
public sealed record LevelDifferenceRules(
    int AbovePercentPerLevel,
    int AboveMaxPercent,
    int BelowPercentPerLevel,
    int GrayLevelsBelow,
    int OrangeLevelsAbove,
    int RedLevelsAbove)
{
    /// <summary>
    /// Under Standard, +3 gives 130, +8 is capped at 150, −5 gives 50, and −6 or lower gives 0.
    /// </summary>
    public int XpPercent(int difference) => difference switch
    {
        > 0 => 100 + Math.Min(AboveMaxPercent, AbovePercentPerLevel * difference),
        0 => 100,
        _ when -difference >= GrayLevelsBelow => 0,
        _ => Math.Max(0, 100 - BelowPercentPerLevel * -difference),
    };

    /// <summary>
    /// Gray is tested first, so under Standard −6 and below is Gray, +2 is Orange, +3 and up is
    /// Red, and anything in between is Normal.
    /// </summary>
    public LevelDifficulty Difficulty(int difference) =>
        difference > -GrayLevelsBelow
            ? difference < RedLevelsAbove
                ? difference < OrangeLevelsAbove ? LevelDifficulty.Normal : LevelDifficulty.Orange
                : LevelDifficulty.Red
            : LevelDifficulty.Gray;

    public static LevelDifferenceRules Standard { get; } = new(10, 50, 10, 6, 2, 3);
}
