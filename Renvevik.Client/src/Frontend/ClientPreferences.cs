using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvevik.Client.Frontend;

/// <summary>
/// Remembers the last username that signed in, so a returning player does not retype it.
///
/// Only the username is kept, and it is not a secret; offering to remember a password would put one on
/// disk. Kept in LocalApplicationData, not beside the binary, which does not run from somewhere it can
/// be written. If the file cannot be read or written the client simply does not remember, which is no
/// worse than the username never having been remembered.
/// </summary>
internal sealed class ClientPreferences
{
    private readonly string _path;

    public ClientPreferences(string path)
    {
        _path = path;
        // Load never throws for an unreadable or malformed file, so constructing this cannot fail
        // on a bad preferences file.
        RememberedUsername = Load(path)?.Username;
    }

    /// <summary>The username to offer next time, or null if none has been remembered.</summary>
    public string? RememberedUsername { get; private set; }

    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Renvevik", "client.json");

    /// <summary>
    /// Remembers <paramref name="username"/> for next time, or forgets it when given null.
    ///
    /// Forgetting deletes the file rather than writing an empty record, so a player who unticks the box
    /// leaves nothing behind.
    /// </summary>
    public void SetRememberedUsername(string? username)
    {
        // Setting the same value again returns here, so it causes no disk write and no delete of
        // an already absent file.
        if (RememberedUsername == username) return;
        // The property changes before the disk is touched, so a failed write still leaves this
        // session remembering the new name.
        RememberedUsername = username;

        try
        {
            if (username is null)
            {
                // File.Delete does not throw when the file is already gone; a missing directory
                // still raises an IOException, which is caught below.
                File.Delete(_path);
                return;
            }

            // WriteAllText does not create folders, so a first run would fail without this.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path,
                JsonSerializer.Serialize(new Stored(username), PreferencesJson.Default.Stored));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // It will simply not be remembered next time. Losing the username is nothing worth stopping for.
        }
    }

    private static Stored? Load(string path)
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, which leaves
            // RememberedUsername null just like a missing file.
            return File.Exists(path)
                ? JsonSerializer.Deserialize(File.ReadAllText(path), PreferencesJson.Default.Stored)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A file that cannot be read is the same as one not there.
            return null;
        }
    }

    internal sealed record Stored(string Username);
}

/// <summary>
/// The source-generated serializer for <see cref="ClientPreferences.Stored"/>.
/// </summary>
[JsonSerializable(typeof(ClientPreferences.Stored))]
internal sealed partial class PreferencesJson : JsonSerializerContext;
