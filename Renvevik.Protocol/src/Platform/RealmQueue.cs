using System;

namespace Renvevik.Protocol.Platform;

/// <summary>
/// Keys, timings and wait estimates for the queue in front of a realm.
/// </summary>
public static class RealmQueue
{
    /// <summary>
    /// How long a character waits for its player to come back before the place and the progress go.
    /// A quit and a crash differ in one thing only (the socket closing), and you cannot tell them apart
    /// before this ends, so this trades a reconnect window against how long one lost connection holds a place.
    /// </summary>
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(2);

    /// <summary>How many queued people may be admitted per second by default.</summary>
    public const int DefaultAdmissionsPerSecond = 40;

    /// <summary>Prefix of every queue key that belongs to one realm.</summary>
    public static string KeyBase(string realmId) => "rq:" + realmId + ":";

    /// <summary>The window recent admissions are counted over for <see cref="EstimateSeconds"/>.</summary>
    public static readonly TimeSpan RateWindow = TimeSpan.FromMinutes(10);

    /// <summary>Rides the account's token; a minute is enough for a browser to open the WebSocket a
    /// reply just told it to, and short enough that an abandoned pass stops counting against the place.</summary>
    public static readonly TimeSpan AdmissionWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How long a realm that lost its connection with a ticket out keeps the place and the progress.
    /// It ends when the new realm takes the character or when the ticket expires, whichever is first.
    /// </summary>
    public static readonly TimeSpan HoldAfterLostConnection = TimeSpan.FromMinutes(3);

    /// <summary>
    /// What a deliberate leave holds the place for while the ticket still runs. The realm tells the
    /// account on <c>/v1/realm/release</c> that its player chose to go, so the hold can be this short
    /// instead of the crash allowance: a player who quits and comes back lands in a minute, not three.
    /// </summary>
    public static readonly TimeSpan HoldAfterLeaving = TimeSpan.FromSeconds(60);

    /// <summary>Places held back for staff by default.</summary>
    public const int DefaultStaffReserve = 10;

    /// <summary>Prefix of the per-account queue key; see <see cref="AccountKey"/>.</summary>
    public const string AccountKeyBase = "rq:account:";

    /// <summary>How many queued people the realm accepts per tick by default.</summary>
    public const int DefaultAcceptsPerTick = 2;

    /// <summary>The queue key of one account.</summary>
    public static string AccountKey(Guid account) => AccountKeyBase + account.ToString("D");

    /// <summary>How often the waiting page asks again; the same schedule as the login queue.</summary>
    public static int PollAfterSeconds(long position) => LoginQueue.PollAfterSeconds(position);

    /// <summary>
    /// How long someone with <paramref name="ahead"/> people in front of them waits, given how many
    /// were admitted <em>recently</em>, that is within <see cref="RateWindow"/>.
    /// </summary>
    /// <remarks>
    /// Measured from admissions over the recent window, never from the size of the queue:
    /// the rate limit bounds how fast anyone <em>leaves</em> it, so the queue's size says nothing about
    /// when this person gets in.
    /// </remarks>
    /// <returns>
    /// Seconds to wait, rounded up so it never reads as done early; <see langword="null"/> when too few
    /// were admitted recently to read a rate from.
    /// </returns>
    public static int? EstimateSeconds(long ahead, long recentAdmissions)
    {
        // Below the minimum, a rate read off one or two admissions would swing wildly. Null lets
        // DescribeWait show the plain note instead of a number.
        if (recentAdmissions < MinAdmissionsForEstimate) return null;
        // Nobody ahead means no wait, whatever the rate.
        if (ahead == 0) return 0;
        // The rate is admissions per second over RateWindow, and the wait is ahead divided by it,
        // rounded up. Example: 600 admissions in 600 s is 1 per second, so 50 ahead waits 50 s.
        // With 90 admissions the rate is 0.15 per second, so 50 ahead gives 333.3, which rounds up
        // to 334 s.
        int perMinute = (int)Math.Ceiling(ahead / (recentAdmissions / RateWindow.TotalSeconds));
        // The value is in seconds, which is what DescribeWait expects.
        return perMinute;
    }

    /// <summary>
    /// Below this many recent admissions, the page says so instead of printing a number: a "about a minute"
    /// read off one or two admissions is a guess the page is then stuck with.
    /// </summary>
    private const int MinAdmissionsForEstimate = 3;

    /// <summary>The wait as the login queue words it, or a plain note that no estimate is possible yet.</summary>
    public static string DescribeWait(int? seconds) =>
        seconds.HasValue ? LoginQueue.DescribeWait(seconds) : "waiting for a place to free up";
}
