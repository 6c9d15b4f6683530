using System.Linq;

namespace Renvevik.Protocol.Platform;

/// <summary>Validation rules for character creation, shared by client and server (§27.6).</summary>
public static class CharacterRules
{
    public const int NameMin = 3;
    public const int NameMax = 16;
    /// <summary>
    /// The rules here do not read this value; the limit is enforced by the caller.
    /// </summary>
    public const int MaxPerAccountPerRealm = 10;

    /// <summary>Festival month names: a name matching one is reserved (§27.6).</summary>
    public static IReadOnlyList<string> FestivalNames { get; } = ["Lanternwake", "Frostkindle", "Firstbloom", "Oathday"];

    /// <summary>Reserved exactly (case-insensitive).</summary>
    private static readonly string[] ReservedExact =
    [
        "gm", "mod", "gamemaster", "moderator", "staff", "support", "help",
        "helpdesk", "system", "server", "realm", "root", "official", "security",
        "null", "undefined", "guest", "unknown", "player", "character",
        "nobody", "everyone",
    ];

    /// <summary>Reserved when the name contains one (§27.6).</summary>
    private static readonly string[] ReservedParts = ["admin", "renvevik", "gamemaster", "moderator"];

    /// <summary>Letters only (no spaces, digits, accents or punctuation), 3 to 16, total,
    /// case-insensitive. The client also shows the rule next to the field; the
    /// server re-checks.</summary>
    public static string NameHint => $"{NameMin} to {NameMax} letters (A to Z), no spaces, digits or accents.";

    /// <summary>First letter up, the rest down, because "ADLI" and "adli" must be one.</summary>
    public static string Normalize(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var trimmed = name.Trim();
        if (trimmed.Length == 0)
            return trimmed;

        // Example: "  aDLI " becomes "Adli". Only Trim changes the length; the empty case returns
        // early, so trimmed[0] is never read out of range.
        return char.ToUpperInvariant(trimmed[0]) + trimmed[1..].ToLowerInvariant();
    }

    /// <summary>The collation key: case and surrounding spaces never matter.</summary>
    public static string Key(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Matches the letter-only names CheckName accepts. Compare with Normalize for display.
        return name.Trim().ToLowerInvariant();
    }

    /// <param name="contentNames">Creature names the world already uses (§27.6), passed in so this
    /// stays a pure function of its arguments.</param>
    public static List<string> CheckName(string? name, IEnumerable<string> contentNames)
    {
        ArgumentNullException.ThrowIfNull(contentNames);
        List<string> problems = [];
        // Surrounding spaces are trimmed first, so " Adli " is checked as "Adli".
        var value = name?.Trim() ?? string.Empty;
        if (value.Length < NameMin || value.Length > NameMax)
        {
            problems.Add($"Names are {NameMin} to {NameMax} letters.");
            return problems;
        }

        // Stops at the first rule broken, so the player sees one message at a time.
        if (!value.All(char.IsAsciiLetter))
        {
            problems.Add("Use only the letters A to Z (no spaces, digits or accents).");
            return problems;
        }

        // What else collides: reservations, festivals, creatures.
        var key = Key(value);
        // Reserved names take priority over festival and creature clashes: only the first matching
        // reason is reported.
        if (ReservedExact.Contains(key) || ReservedParts.Any(p => key.Contains(p, StringComparison.Ordinal)))
        {
            problems.Add("That name is reserved.");
        }
        else if (FestivalNames.Any(f => LettersKey(f) == key))
        {
            problems.Add("That name belongs to a festival.");
        }
        else if (contentNames.Any(c => LettersKey(c) == key))
        {
            problems.Add("That name belongs to a creature of the world.");
        }

        return problems;
    }

    /// <summary>Typed confirmation for deletion: the character's name, any case.</summary>
    public static bool ConfirmsDelete(string? confirmation, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The confirmation is trimmed but the name is not; any case is accepted.
        return confirmation is not null && string.Equals(confirmation.Trim(), name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps any Unicode letter and lowers it invariantly. Spaces, digits and punctuation are
    /// dropped.
    /// </summary>
    private static string LettersKey(string text)
        => new string([.. text.Where(char.IsLetter)]).ToLowerInvariant();
}
