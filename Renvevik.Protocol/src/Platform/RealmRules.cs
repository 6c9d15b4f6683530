using System.Collections.Generic;
using System.Linq;

namespace Renvevik.Protocol.Platform;

/// <summary>
/// What a realm can be, and the rules a realm id has to follow wherever one is written down.
/// </summary>
/// <remarks>One file, not three. The realm server checks its own configuration against
/// <see cref="IsValidId"/>, the account service checks <c>GET /v1/realms</c> against it, and
/// play builds its picker from <see cref="Types"/>. These lists only cover what the code itself
/// has to switch on, which is the handful of shapes the server knows how to run.</remarks>
public static class RealmRules
{
    /// <summary>The longest realm id accepted.</summary>
    public const int IdMaxLength = 32;

    /// <summary>Players fight the world rather than each other.</summary>
    public const string Pve = "pve";

    /// <summary>Players battle other players outright.</summary>
    public const string Pvp = "pvp";

    /// <summary>Lowercase ASCII letter first, then lowercase, digits and hyphens. One pattern for
    /// every place a realm id is written, so the same id works in a query string, a directory name,
    /// a config file and a launch argument with no quoting.</summary>
    public static bool IsValidId(string id) =>
        !string.IsNullOrEmpty(id) &&
        id.Length <= IdMaxLength &&
        char.IsAsciiLetterLower(id[0]) &&
        id.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-');

    /// <summary>The ruleset codes the realm binary accepts, where the list is defined once.</summary>
    public static IReadOnlyList<string> Types { get; } = [Pve, Pvp];

    /// <summary>
    /// This must accept exactly the codes in Types. The match is case-sensitive, and null or "PvE"
    /// returns false.
    /// </summary>
    public static bool IsValidType(string type) => type is Pve or Pvp;

    /// <summary>"pve" and "pvp" are the codes the server understands; people read "PvE" and "PvP".</summary>
    public static string DisplayType(string type) => type switch
    {
        Pve => "PvE",
        Pvp => "PvP",
        _ => type ?? "?",
    };
}

/// <summary>
/// How full a realm is, for the place that should tell you without you asking.
/// </summary>
/// <remarks>
/// The thresholds and the words live here so every place that shows a realm's population agrees.
/// </remarks>
public static class RealmPopulation
{
    /// <summary>
    /// These four codes are compared against elsewhere and must stay lowercase. Display turns them
    /// into the shown words.
    /// </summary>
    public const string Low = "low";
    public const string Medium = "medium";
    public const string High = "high";
    public const string Full = "full";

    /// <summary>The thresholds used when a realm sets none of its own.</summary>
    public const int DefaultMediumFrom = 400;
    /// <summary>
    /// Of checks highFrom before mediumFrom, so it assumes highFrom &gt;= mediumFrom. If the order
    /// were reversed, Medium would be skipped.
    /// </summary>
    public const int DefaultHighFrom = 800;

    /// <remarks><paramref name="mediumFrom"/> and <paramref name="highFrom"/> have to be the realm's own,
    /// or two places will print two populations for one realm.</remarks>
    public static string Of(int players, int maxPlayers,
        int mediumFrom = DefaultMediumFrom, int highFrom = DefaultHighFrom) =>
        players >= maxPlayers ? Full :
        players >= highFrom ? High :
        players >= mediumFrom ? Medium :
        Low;

    /// <summary>The word the picker and <c>play realms</c> print; one place so every display agrees.</summary>
    public static string Display(string population) => population switch
    {
        Low => "Low",
        Medium => "Medium",
        High => "High",
        Full => "Full",
        _ => population ?? "?",
    };
}

/// <summary>
/// The two kinds of platform a realm can belong to, and what each one's launcher calls itself.
/// </summary>
public static class PlatformKinds
{
    public const string Official = "official";
    public const string Dev = "dev";

    /// <summary>
    /// Anything but Official gets the dev name, including null and unknown kinds. An unrecognized
    /// kind therefore never claims to be the official launcher.
    /// </summary>
    public static string DisplayName(string kind) => kind == Official
        ? "Renvevik Official"
        : "Official Dev";
}

/// <summary>
/// How a realm tells the account service it is willing to hand out tickets right now.
/// </summary>
public static class RealmStatus
{
    /// <summary>Taking logins.</summary>
    public const string Open = "open";

    /// <summary>Accepting logins but not healthy: database outage, restart in progress, etc.</summary>
    public const string Degraded = "degraded";

    /// <summary>Finishing logouts, refusing logins: the realm is winding down.</summary>
    public const string Closing = "closing";
}
