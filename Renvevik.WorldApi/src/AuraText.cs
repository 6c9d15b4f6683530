using System.Globalization;
using System.Numerics;
using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// Words for an aura: its name (the ability behind it by its key, or a name for
/// its kind), what it does in plain figures, and the time left, counted from
/// remaining ticks at 20 ticks a second.
/// </summary>
public static class AuraText
{
    public static string Name(AuraView aura, SimContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return aura.Key switch
        {
            -1 => "Shaken",
            -2 => "Weary",
            _ when aura.Kind == AuraKind.Lockout && content.AbilityByNumber(AuraKeys.AbilityOfLockout(aura.Key)) is { } lockedAbility
                => lockedAbility.Name + " (recently)",
            _ => content.AbilityByNumber(aura.Key) is { } ability ? ability.Name
                 : aura.Kind switch
                 {
                     AuraKind.Stun => "Stunned",
                     AuraKind.Silence => "Silenced",
                     AuraKind.Incapacitate => "Dazzled",
                     AuraKind.Root => "Rooted",
                     _ => "Aura",
                 },
        };
    }

    /// <summary>
    /// As the two-argument form, but a redirect's name carries who it came
    /// from. A blank name changes nothing.
    /// </summary>
    public static string Name(AuraView aura, SimContent content, Func<int, string> nameOf)
    {
        ArgumentNullException.ThrowIfNull(nameOf);
        var name = Name(aura, content);
        return aura.Kind == AuraKind.Redirect
            && nameOf(aura.SourceId) is { Length: > 0 } giver
                ? name + " (from " + giver + ")"
                : name;
    }

    /// <summary>
    /// What the aura does, as a fragment: a shield says how much it still holds,
    /// a stream how much it does each tick, the stat effects their direction
    /// and strength, and the control effects what they stop.
    /// </summary>
    public static string Effect(AuraView aura) => aura.Kind switch
    {
        AuraKind.DamageOverTime => string.Create(CultureInfo.InvariantCulture, $"{aura.Value} damage per tick"),
        AuraKind.HealOverTime => string.Create(CultureInfo.InvariantCulture, $"heals {aura.Value} per tick"),
        AuraKind.Absorb => string.Create(CultureInfo.InvariantCulture, $"absorbs {aura.Value} more"),
        AuraKind.StatPercent => string.Create(CultureInfo.InvariantCulture, $"{StatName(aura.Stat)} {Signed(aura.Value)}%"),
        AuraKind.DamageTakenPercent => string.Create(CultureInfo.InvariantCulture, $"damage taken {Signed(aura.Value)}%"),
        AuraKind.DamageDealtPercent => string.Create(CultureInfo.InvariantCulture, $"damage dealt {Signed(aura.Value)}%"),
        AuraKind.Stun => "stunned",
        AuraKind.Slow => string.Create(CultureInfo.InvariantCulture, $"{aura.Value}% slower"),
        AuraKind.Silence => "can't use abilities",
        AuraKind.Incapacitate => "can't act; damage ends it",
        AuraKind.ResourceOverTime => string.Create(CultureInfo.InvariantCulture, $"+{aura.Value} per tick"),
        AuraKind.InstantCasts => string.Create(CultureInfo.InvariantCulture, $"{aura.Value} instant casts left"),
        AuraKind.Lockout => "can't get it again yet",
        AuraKind.FasterCast => string.Create(CultureInfo.InvariantCulture, $"next cast {aura.Value}% faster"),
        AuraKind.FreeHeals => "heals cost nothing",
        AuraKind.HealingTakenPercent => string.Create(CultureInfo.InvariantCulture, $"healing received {Signed(aura.Value)}%"),
        AuraKind.Root => "can't move",
        AuraKind.ControlImmune => "immune to stuns, slows and roots",
        AuraKind.Redirect => string.Create(CultureInfo.InvariantCulture, $"takes {aura.Value}% of your damage"),
        AuraKind.Reflect => string.Create(CultureInfo.InvariantCulture, $"reflects {aura.Value}% of melee damage"),
        AuraKind.SpellReflect => "mirrors the next spell",
        AuraKind.CheatDeath => "survives a killing blow",
        _ => string.Empty,
    };

    /// <summary>The seconds left, never below zero.</summary>
    public static double SecondsLeft(AuraView aura, double clock)
        => Math.Max(0.0, aura.EndsTick - 1 - clock) / 20.0;

    /// <summary>
    /// How long is left: a full minute or more in minutes (rounded up, so the
    /// figure only falls as the time does), ten seconds or more in whole
    /// seconds (rounded up), and below that in seconds with one decimal.
    /// </summary>
    public static string TimeLeft(AuraView aura, double clock)
    {
        var seconds = SecondsLeft(aura, clock);
        return seconds switch
        {
            >= 60 => string.Create(CultureInfo.InvariantCulture, $"{Math.Ceiling(seconds / 60.0):0} min"),
            >= 10 => string.Create(CultureInfo.InvariantCulture, $"{Math.Ceiling(seconds):0} s"),
            _ => string.Create(CultureInfo.InvariantCulture, $"{seconds:0.0} s"),
        };
    }

    /// <summary>"Name (effect) time left": what a screen reader reads and a sighted
    /// reader can still make out.</summary>
    public static string Line(AuraView aura, SimContent content, double clock)
        => $"{Name(aura, content)} ({Effect(aura)}) {TimeLeft(aura, clock)}";

    public static string Line(AuraView aura, SimContent content, double clock, Func<int, string> nameOf)
        => $"{Name(aura, content, nameOf)} ({Effect(aura)}) {TimeLeft(aura, clock)}";

    /// <summary>
    /// The same, but for an aura whose ability radiates to friends: on its own
    /// bearer it reads its reach, "Name (effect, friends within 6 m)"; lent by
    /// someone else it says whom it is from, "Name (from giver) (effect)", or
    /// just "Name (effect)" when the giver has no name. Anything else reads as
    /// <see cref="Line(AuraView,SimContent,double,Func{int,string})"/>.
    /// </summary>
    public static string Line(AuraView aura, SimContent content, double clock, Func<int, string> nameOf, int bearerId)
    {
        ArgumentNullException.ThrowIfNull(nameOf);
        // Auras with no radiance use the ordinary line, and that line adds the "from" note only
        // for redirects.
        if (GlowOf(aura, content) is not { } glow)
        {
            return Line(aura, content, clock, nameOf);
        }
        var name = Name(aura, content);
        // A radiance lent by someone else shows the giver and omits the reach, because the reach
        // is measured from the giver rather than from the bearer.
        if (aura.SourceId != bearerId)
        {
            return nameOf(aura.SourceId) is not { Length: > 0 } giver
                ? name + " (" + Effect(aura) + ")"
                : $"{name} (from {giver}) ({Effect(aura)})";
        }
        // The radius shows at most one decimal, so 6 reads "6" and 6.25 reads "6.3".
        return string.Create(CultureInfo.InvariantCulture, $"{name} ({Effect(aura)}, friends within {glow.Radius:0.#} m)");
    }

    /// <summary>
    /// The radiance of the ability behind this aura, when it has one; null for
    /// keys that are not abilities.
    /// </summary>
    public static RadianceEffect? GlowOf(AuraView aura, SimContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Keys of zero or below are never looked up, which keeps the reserved negative keys such
        // as -1 and -2 out of the ability table.
        return aura.Key > 0 ? content.AbilityByNumber(aura.Key)?.Radiance : null;
    }

    public static string StatName(AuraStat stat) => stat switch
    {
        AuraStat.Brawn => "Brawn",
        AuraStat.Grace => "Grace",
        AuraStat.Heart => "Heart",
        AuraStat.Wits => "Wits",
        AuraStat.All => "all stats",
        AuraStat.MaxHealth => "max health",
        _ => "stat",
    };

    /// <summary>
    /// Only positive values gain a plus sign, because negatives already carry a minus and zero
    /// stays "0".
    /// </summary>
    private static string Signed(int value) => value > 0
        ? string.Create(CultureInfo.InvariantCulture, $"+{value}")
        : value.ToString(CultureInfo.InvariantCulture);
}
