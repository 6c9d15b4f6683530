using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvevik.Client.Frontend;

/// <summary>The player's options: small toggles that last between sessions. They live beside the
/// preferences (window geometry, volume) rather than in the content bundle, which holds the world's
/// rules; this holds how the game is played here. Auto target is on by default, auto loot is off.
/// The class writes <c>options.json</c>, and a file that lacks a member reads that member as its default.</summary>
internal sealed class GameOptions
{
    private readonly string _path;

    /// <summary>Reads the file if there is one, and saves every later set. A missing or unreadable file
    /// is the same as a fresh install: the client never refuses to start over a bad or absent options
    /// file, it just uses the defaults.</summary>
    public GameOptions(string path)
    {
        _path = path;
        Stored s = Load(path);
        // The null-conditional covers both an absent file and a file whose JSON is the literal
        // null; either way each option falls back to its default.
        AutoTargetNext = s?.AutoTargetNext ?? true;
        AutoLoot = s?.AutoLoot ?? false;
    }

    /// <summary>Whether targeting moves on to the next target by itself; on by default.</summary>
    public bool AutoTargetNext { get; private set; }

    /// <summary>Whether corpses are looted automatically; off by default.</summary>
    public bool AutoLoot { get; private set; }

    /// <summary>The options file beside a preferences file, in the same per-user folder.</summary>
    public static string NextTo(string preferencesPath)
        => Path.Combine(Path.GetDirectoryName(preferencesPath) ?? ".", "options.json");

    /// <summary>
    /// The equality check keeps a repeated set from touching the disk; a save happens only when the
    /// value really changes.
    /// </summary>
    public void SetAutoTargetNext(bool on) { if (AutoTargetNext != on) { AutoTargetNext = on; Save(); } }
    public void SetAutoLoot(bool on) { if (AutoLoot != on) { AutoLoot = on; Save(); } }

    // The one thing this class does to the disk. A folder that will not take the write now must not
    // end the session, so the usual IO failures are swallowed.
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The whole record is written on every save, so the file always holds both options,
            // even a member that was missing when it was read.
            File.WriteAllText(_path, JsonSerializer.Serialize(new Stored(AutoTargetNext, AutoLoot), GameOptionsJson.Default.Stored));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The options will be retried on the next set; the in-memory ones are in effect meanwhile.
        }
    }

    /// <summary>
    /// Null means there is nothing usable on disk, and the caller then applies the defaults.
    /// </summary>
    private static Stored? Load(string path)
    {
        // A JsonException covers truncated or hand-edited files; any of these three failures reads
        // as no file at all.
        try { return File.Exists(path) ? JsonSerializer.Deserialize(File.ReadAllText(path), GameOptionsJson.Default.Stored) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    // The schema, a member per option, each nullable so a file without it reads as the default.
    internal sealed record Stored(bool? AutoTargetNext, bool? AutoLoot = null);
}

/// <summary>The source-generated serializer for the options file, so it works when the build is trimmed.</summary>
[JsonSerializable(typeof(GameOptions.Stored))]
internal sealed partial class GameOptionsJson : JsonSerializerContext
{
}
