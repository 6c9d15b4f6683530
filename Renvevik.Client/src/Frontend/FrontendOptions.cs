using Renvevik.Sim;

namespace Renvevik.Client.Frontend;

/// <summary>
/// The choice screens character creation shows: what exists, phrased for someone who is looking at it.
///
/// Pure data projected from the content, no game state and no engine, so the renderer reads a stable
/// list each frame. The class in force goes first, and the rest follow in ordinal order of their ids.
/// </summary>
internal sealed record ClassChoice(string Id, string Name, string Blurb)
{
    public static IReadOnlyList<ClassChoice> From(SimContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // The class whose id matches the player's ClassId sorts on key 0 and all others on 1, so
        // it leads even when its id would sort later.
        return content.Classes
            .OrderBy(c => c.Id == content.Player.ClassId ? 0 : 1)
            .ThenBy(c => c.Id, StringComparer.Ordinal)
            .Select(c => new ClassChoice(c.Id, c.Name, BlurbOf(c.Id)))
            .ToArray();
    }

    /// <summary>
    /// What kind of thing each class is at its best, in the words a character-creation screen would use.
    /// A class this does not know gets an empty blurb.
    /// </summary>
    public static string BlurbOf(string classId) => classId switch
    {
        "vowblade" => "A sworn fighter who stands in front and holds a foe's attention. Uses Fervor.",
        "lampwright" => "A caster who shapes the light and heat of lamps; fights from range. Uses Oil.",
        "hearthward" => "A holy defender who keeps the door and warms the friends around them. Uses Warmth.",
        _ => string.Empty,
    };
}

internal sealed record FactionChoice(string Id, string Name, string StartArea, string Description)
{
    public static IReadOnlyList<FactionChoice> From(SimContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Factions keep the order the content lists them in; unlike classes they are not sorted.
        return content.Factions
            .Select(f => new FactionChoice(f.Id, f.Name, f.StartArea, f.Description))
            .ToArray();
    }
}
