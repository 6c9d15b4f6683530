using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvevik.Client.Frontend;

/// <summary>The player's per-character list of tracked quests: which of their active quests they
/// have asked the client to keep on the quest panel. This file holds only the explicit tracked set.</summary>
/// <remarks>Keyed by an opaque per-character string handed in by the caller. A missing, wrong-schema,
/// or unreadable file is the empty map.</remarks>
internal sealed class TrackedQuests
{
    private readonly string _path;
    /// <summary>
    /// Sorted keys keep the written file in a stable order from one save to the next.
    /// </summary>
    private readonly SortedDictionary<string, string[]> _tracked;

    /// <summary>Reads the file, if there is one; keeps every later change.</summary>
    public TrackedQuests(string path)
    {
        _path = path;
        _tracked = Load(path);
    }

    /// <summary>The same place the other per-user client files live, beside a preferences file.</summary>
    public static string NextTo(string preferencesPath) => Path.Combine(Path.GetDirectoryName(preferencesPath) ?? ".", "tracked-quests.json");

    /// <summary>Whatever has been saved for <paramref name="key"/>, or <see langword="null"/> if nothing
    /// has, which is a different thing to have been saved as being empty.</summary>
    public IReadOnlyList<string>? Get(string key) => _tracked.TryGetValue(key, out string[]? ids) ? ids : null;

    /// <summary>Replaces the saved set for <paramref name="key"/> and writes the file out, so a player
    /// who untracks every quest they have keeps that, rather than starting the next session with all
    /// of them tracked again.</summary>
    public void Set(string key, IReadOnlyList<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // The spread copies the ids, so later changes to the caller's list do not reach what is
        // stored or saved.
        _tracked[key] = [.. ids];

        // A busy folder that will not take the write now must not end the session.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The whole map is written on every set, so one character's change rewrites every
            // other character's list too.
            File.WriteAllText(_path, JsonSerializer.Serialize(new Stored(_tracked), TrackedQuestsJson.Default.Stored));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The list will be retried on the next toggle; the in-memory one is in effect meanwhile.
        }
    }

    private static SortedDictionary<string, string[]> Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                Stored? stored = JsonSerializer.Deserialize(File.ReadAllText(path), TrackedQuestsJson.Default.Stored);
                // A file whose JSON is null, or whose Tracked member is absent or null, falls
                // through to the empty map.
                if (stored?.Tracked is not null)
                {
                    // The loaded map is rebuilt with the ordinal comparer, so key lookup is case-
                    // and culture-sensitive and matches the map built for a fresh or failed load.
                    return new SortedDictionary<string, string[]>(stored.Tracked, StringComparer.Ordinal);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }

        // An empty map here is what the file would hold if no key had ever been set, so Get
        // returns null for every key.
        return new SortedDictionary<string, string[]>(StringComparer.Ordinal);
    }

    // The schema. Make a later field nullable rather than required.
    internal sealed record Stored(SortedDictionary<string, string[]> Tracked);
}

/// <summary>The source-generated serializer for the tracked-quests file, so it works when the build is trimmed.</summary>
[JsonSerializable(typeof(TrackedQuests.Stored))]
internal sealed partial class TrackedQuestsJson : JsonSerializerContext
{
}
