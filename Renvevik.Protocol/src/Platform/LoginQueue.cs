namespace Renvevik.Protocol.Platform;

/// <summary>The platform's login queue (§12.12.2, §27.8): who is waiting, in what order,
/// and the words that tell them so. Promotion is machinery, not pacing, so there is no
/// admissions-per-minute cap; past the open ceiling a session waits.</summary>
public static class LoginQueue
{
    /// <summary>How long a promoted session has to redeem its pass before the set-aside slot
    /// is given to the next waiter (§12.12.3): a single sixty-second lifetime by default.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(60);

    /// <summary>How long a login pass lives (§27.4.1), sixty seconds by default (§12.12.3).</summary>
    public static readonly TimeSpan PassLifetime = TimeSpan.FromSeconds(60);

    /// <summary>When to ask again, by place in line. Far ahead polls slowly, because having
    /// checked recently tells the client the same thing again.</summary>
    public static int PollAfterSeconds(long position)
        => position > 2000 ? 5 : position > 200 ? 2 : 1;

    /// <summary>The estimate's words for the player: "less than a minute", "about a minute",
    /// "about N minutes", or, while the server has too few samples, "estimating..." (§12.12.2).</summary>
    public static string DescribeWait(int? seconds)
    {
        // Minutes are rounded to the nearest whole minute: 90 s gives (90+30)/60 = 2, 149 s gives
        // 2, and 150 s gives 3. Negative values fall into "less than a minute".
        return seconds switch
        {
            null => "estimating...",
            < 60 => "less than a minute",
            < 90 => "about a minute",
            var exact => $"about {(exact.Value + 30) / 60} minutes",
        };
    }
}
