using System;
using System.Globalization;
using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// The copy a dead character is shown, and the seconds counted with it: the waits
/// and the offer (<c>docs/features.md</c> "Death and mortality").
/// </summary>
public static class DeathText
{
    public const string Release = "Return to the spirit point";

    /// <summary>
    /// The release button, with the seconds until it goes live while the wait
    /// holds. Rounded up, so the count never reads zero while the button is still
    /// disabled.
    /// </summary>
    public static string ReleaseButton(DeathView death)
        => death.CanRelease
            ? Release
            : $"{Release} ({Seconds(death.ReleaseTicksLeft)})";

    /// <summary>"You will return on your own in M:SS."</summary>
    public static string AutoReturn(DeathView death)
    {
        // At 20 ticks a second, 1210 ticks round up to 61 s and show as "1:01".
        var total = Seconds(death.AutoReturnTicksLeft);
        return "You will return on your own in "
            + string.Create(CultureInfo.InvariantCulture, $"{total / 60}:{total % 60:00}")
            + ".";
    }

    /// <summary>The line that offers a raise.</summary>
    public static string Offer(string raiserName)
        => (string.IsNullOrEmpty(raiserName) ? "Someone" : raiserName)
           + " wants to raise you. You'll come back here, weakened.";

    /// <summary>Seconds, rounded up; never less than one while any time remains.</summary>
    private static int Seconds(int ticks)
    {
        // Ceiling division at 20 ticks a second: 1 tick gives 1, 20 gives 1, 21 gives 2. Negative
        // ticks clamp to 0.
        var seconds = (Math.Max(0, ticks) + 20 - 1)
                      / 20;
        return seconds;
    }
}
