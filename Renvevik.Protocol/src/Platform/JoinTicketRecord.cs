using System.Globalization;

namespace Renvevik.Protocol.Platform;

/// <summary>The facts a join ticket vouches for (§27.2): stored in Valkey under the
/// ticket's digest, serialized flat for the wire.</summary>
public sealed record JoinTicketRecord(
    ServerAddress Destination,
    Guid AccountId,
    long SessionGeneration,
    bool IsAdmin,
    string CharacterHomeRealm,
    long CharacterId,
    long IssuedAtUnixMs)
{
    public const int FormatVersion = 1;

    /// <summary>The destination field name; the authority reads it from the fields map before
    /// constructing a record (§27.17).</summary>
    public const string DestinationField = "dest";

    /// <summary>Fields, not JSON-in-a-string (§27.2): a record an observer can read field by
    /// field, versioned for the day someone reads yesterday's.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> ToFields() =>
    [
        new("v", FormatVersion.ToString(CultureInfo.InvariantCulture)),
        new(DestinationField, Destination.ToString()),
        new("account", AccountId.ToString("D")),
        new("session", SessionGeneration.ToString(CultureInfo.InvariantCulture)),
        new("admin", IsAdmin ? "1" : "0"),
        new("home", CharacterHomeRealm),
        new("char", CharacterId.ToString(CultureInfo.InvariantCulture)),
        new("issued", IssuedAtUnixMs.ToString(CultureInfo.InvariantCulture)),
    ];

    public static JoinTicketRecord? FromFields(IReadOnlyDictionary<string, string?> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // A missing field and a null value both become null and fail the checks below.
        string? Get(string name) => fields.TryGetValue(name, out var value) ? value : null;

        // The whole record is rejected if any field fails: wrong version, bad address, non-"D"
        // GUID, non-0/1 admin, invalid home realm, or a character id of 0 or less.
        if (Get("v") != FormatVersion.ToString(CultureInfo.InvariantCulture)
            || !ServerAddress.TryParse(Get(DestinationField), out var destination)
            || !Guid.TryParseExact(Get("account"), "D", out var accountId)
            || !long.TryParse(Get("session"), NumberStyles.None, CultureInfo.InvariantCulture, out var session)
            || Get("admin") is not ("0" or "1")
            || !RealmRules.IsValidId(Get("home"))
            || !long.TryParse(Get("char"), NumberStyles.None, CultureInfo.InvariantCulture, out var characterId)
            || !long.TryParse(Get("issued"), NumberStyles.None, CultureInfo.InvariantCulture, out var issued)
            || characterId <= 0)
        {
            return null;
        }

        // "admin" already passed as "0" or "1", and "home" passed IsValidId, so it is not null
        // here.
        return new(destination, accountId, session, Get("admin") == "1", Get("home")!, characterId, issued);
    }
}
