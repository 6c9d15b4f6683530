using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvevik.Client.Frontend;

/// <summary>
/// The per-character action bar layouts, kept in a file next to the
/// preferences file: one small JSON document holding a list of ability ids
/// per (realm, character).
///
/// Deliberately its own file rather than more preference fields: it is
/// per-character save data, and separating it keeps each file's promise
/// simple ("client display choices" next to "what you keyed").
/// Like <see cref="FramePreferences"/> it is a small local document: no
/// schema versioning or migration, for the same reason. Unreadable contents
/// simply mean "no saved layout".
/// </summary>
internal sealed class ActionBarLayouts
{
    private readonly string _path;
    private readonly SortedDictionary<string, string[]> _layouts;

    public ActionBarLayouts(string path)
    {
        _path = path;
        _layouts = Load(path);
    }

    /// <summary>The layouts file next to the preferences file.</summary>
    public static string NextTo(string preferencesPath) =>
        Path.Combine(Path.GetDirectoryName(preferencesPath) ?? ".", "action-bars.json");

    /// <summary>
    /// The characters have unique names server-side, so the pair is a unique
    /// key; the fallback keeps an offline session from sharing a bar with
    /// whatever character was played last.
    /// </summary>
    public static string KeyOf(string realmName, string characterName) =>
        string.IsNullOrEmpty(characterName) ? "offline" : realmName + "/" + characterName;

    /// <summary>The saved ability-id layout for a character; <c>null</c> if none.</summary>
    public IReadOnlyList<string>? Get(string key) =>
        _layouts.TryGetValue(key, out var layout) ? layout : null;

    /// <summary>
    /// Replaces a character's saved layout and rewrites the file. A write
    /// failure is silently ignored: losing a bar to a disk problem is an
    /// inconvenience, not an error worth a dialog.
    /// </summary>
    public void Set(string key, IReadOnlyList<string> layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Copies into a fresh array, so a caller that later changes its list cannot alter the
        // stored layout or what Get returns.
        _layouts[key] = [.. layout];
        try
        {
            // Creates the folder first, since the preferences directory may not exist yet on a
            // first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The whole map is rewritten on every Set, so each save carries every character's
            // layout, not just this one.
            File.WriteAllText(_path, JsonSerializer.Serialize(new Stored(_layouts), ActionBarLayoutsJson.Default.Stored));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static SortedDictionary<string, string[]> Load(string path)
    {
        try
        {
            // A missing file, a JSON "null" document, an unreadable file or malformed JSON all
            // fall through to an empty map, meaning no saved layouts.
            if (File.Exists(path) &&
                JsonSerializer.Deserialize(File.ReadAllText(path), ActionBarLayoutsJson.Default.Stored) is { } stored)
            {
                // Re-wraps the loaded dictionary with an ordinal comparer, because the
                // deserialized one uses the default comparer; key order and lookups then match
                // what Set and the empty fallback use.
                return new SortedDictionary<string, string[]>(stored.Layouts, StringComparer.Ordinal);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        // Ordinal keys keep the file's key order stable and independent of culture, so an
        // unchanged set of layouts serializes the same way each time.
        return new SortedDictionary<string, string[]>(StringComparer.Ordinal);
    }

    /// <summary>On-disk shape of all characters' layouts.</summary>
    internal sealed record Stored(SortedDictionary<string, string[]> Layouts);
}

/// <summary>
/// System.Text.Json source-generated metadata for <see cref="ActionBarLayouts.Stored"/>.
/// </summary>
[JsonSerializable(typeof(ActionBarLayouts.Stored))]
internal sealed partial class ActionBarLayoutsJson : JsonSerializerContext;
