namespace Renvevik.Content;

using System.Text.RegularExpressions;

/// <summary>
/// Shapes and derivation of ids. Ids are plain snake_case tokens (<c>warden</c>,
/// <c>hunters_oath</c>); placements nest under an owner with dots
/// (<c>ironvale.merchant.tsela_toolmonger</c>).
/// </summary>
public static partial class ContentIds
{
    /// <summary>True for plain content ids: lower snake_case.</summary>
    public static bool IsSnakeCase(string id) => id is not null && SnakeCase().IsMatch(id);

    /// <summary>True for owner-scoped placement ids: snake_case segments joined by dots.</summary>
    public static bool IsPlacementId(string id) => id is not null && PlacementId().IsMatch(id);

    /// <summary>
    /// The minimum same-prefix numbered id: for placement prefix
    /// <c>{zone}.{kind}.{name}_</c> over the taken ids, returns prefix + (max existing
    /// number + 1), minimum 01, zero-padded to two digits. No free number is ever reused:
    /// the maximum-plus-one rule assigns new numbers beyond every existing claim.
    /// </summary>
    public static string NextPlacementId(string zoneId, string kind, string name, IEnumerable<string> taken)
    {
        ArgumentNullException.ThrowIfNull(taken);
        var prefix = $"{zoneId}.{kind}.{name}_";
        var max = 0;
        foreach (var id in taken)
        {
            // Only digits may follow the prefix: NumberStyles.None rejects signs and spaces, so a
            // sibling like "guard_a" or "guard_-3" is skipped rather than counted.
            if (id.StartsWith(prefix, StringComparison.Ordinal)
                && int.TryParse(id.AsSpan(prefix.Length), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var number))
            {
                max = Math.Max(max, number);
            }
        }
        // Numbers keep growing past 99 without truncation, e.g. taken "_07" and "_12" give "_13",
        // and "_99" gives "_100"; nothing taken gives "_01".
        return prefix + (max + 1).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Lower-case letters and digits in runs joined by single underscores; a leading, trailing or
    /// doubled underscore fails.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(_[a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex SnakeCase();

    /// <summary>
    /// Each dot-separated segment must itself match the snake_case shape, so a single plain id also
    /// counts as a placement id.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(_[a-z0-9]+)*(\\.[a-z0-9]+(_[a-z0-9]+)*)*$", RegexOptions.CultureInvariant)]
    private static partial Regex PlacementId();
}
