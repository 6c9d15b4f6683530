namespace Renvevik.WorldApi;

using System.Globalization;
using Renvevik.Sim;

/// <summary>
/// Chat lines for the faction and PvP vocabulary (layout v23) and the words the
/// client draws the flag with. English, and English only - the lines go to
/// <see cref="MessageChannel.System"/>, which every client renders verbatim.
/// </summary>
public static class FactionText
{
    /// <summary>
    /// This must match the server's tick rate, or the tooltip clock drifts from the real drop time.
    /// </summary>
    private const int TicksPerSecond = 20;

    /// <summary>The line a PvP realm says: you can always be attacked.</summary>
    public const string PvpRealm =
        "This is a PvP realm: you can always be attacked by the other faction.";

    /// <summary>The toggle took: the flag is up.</summary>
    public const string FlagOn = "You are now flagged for PvP.";

    /// <summary>
    /// The toggle took: the flag goes down in this long.
    /// </summary>
    public static string FlagOff(int flagSeconds) =>
        string.Create(CultureInfo.InvariantCulture, $"Your PvP flag will drop in {Duration(flagSeconds)}.");

    /// <summary>
    /// The "/pvp" tooltip line: a toggle reads <c>PvP on (/pvp)</c>, a timer reads
    /// <c>PvP: m:ss left</c>, rounded up so it reaches 0:00 at exactly the
    /// drop.
    /// </summary>
    public static string Tooltip(bool toggle, int ticksLeft) =>
        toggle ? "PvP on (/pvp)" : string.Create(CultureInfo.InvariantCulture, $"PvP: {Clock(ticksLeft)} left");

    /// <summary>
    /// A whole duration, at the coarsest unit that holds it: <c>2 seconds</c>,
    /// <c>5 minutes</c>, singular for a count of one.
    /// </summary>
    public static string Duration(int seconds)
    {
        // Only whole minutes of at least 60 seconds switch unit, so 90 reads "90 seconds" and 0
        // reads "0 seconds".
        if (seconds % 60 == 0 && seconds >= 60)
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $"{seconds / 60} minute{(seconds == 60 ? string.Empty : "s")}");
        }

        return string.Create(
            CultureInfo.InvariantCulture,
            $"{seconds} second{(seconds == 1 ? string.Empty : "s")}");
    }

    /// The minutes-and-seconds clock of the tooltip, rounded up to the second.
    public static string Clock(int ticks)
    {
        // Negative ticks clamp to zero, and a partial second rounds up: 21 ticks gives (21 + 19) /
        // 20 = 2 seconds, and 20 ticks gives exactly 1.
        int seconds = (Math.Max(0, ticks) + TicksPerSecond - 1) / TicksPerSecond;
        // Seconds are zero-padded and minutes are not, so 125 seconds prints "2:05" and 3600
        // seconds prints "60:00".
        return string.Create(CultureInfo.InvariantCulture, $"{seconds / 60}:{seconds % 60:00}");
    }
}
