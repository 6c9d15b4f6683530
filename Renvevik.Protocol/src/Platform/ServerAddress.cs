namespace Renvevik.Protocol.Platform;

/// <summary>Who a session is homed on (§27.2). A realm today; the shape is the same for
/// battlegrounds and instances later (§22).</summary>
public readonly record struct ServerAddress(ServerKind Kind, string Id)
{
    public static ServerAddress Realm(string realmId) => new(ServerKind.Realm, realmId);

    /// <summary>
    /// Produces the "{kind}:{id}" form that TryParse reads back.
    /// </summary>
    public override string ToString() => KindText(Kind) + ":" + Id;

    /// <summary>The kind's wire text.</summary>
    public static string KindText(ServerKind kind) => kind switch
    {
        ServerKind.Realm => "realm",
        ServerKind.Instance => "instance",
        ServerKind.Battleground => "battleground",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown server kind."),
    };

    public static bool TryParseKind(string? text, out ServerKind kind)
    {
        // An unknown text maps to the enum's default value, so that value can never count as a
        // parsed kind.
        kind = text switch
        {
            "realm" => ServerKind.Realm,
            "instance" => ServerKind.Instance,
            "battleground" => ServerKind.Battleground,
            _ => default,
        };

        // Reports failure whenever the result equals default.
        return kind != default;
    }

    /// <summary>"{kind}:{id}", the form tickets and logs carry; the id reuses the realm rule (§12.5.1).</summary>
    public static bool TryParse(string? text, out ServerAddress address)
    {
        address = default;
        // A null text gives -1, and a leading colon gives 0; both fail the colon <= 0 test before
        // text is dereferenced.
        var colon = text?.IndexOf(':', StringComparison.Ordinal) ?? -1;
        // Splits at the first colon, so the id part must pass RealmRules.IsValidId whatever it
        // contains.
        if (colon <= 0 || !TryParseKind(text![..colon], out var kind) || !RealmRules.IsValidId(text[(colon + 1)..]))
            return false;

        address = new(kind, text[(colon + 1)..]);
        return true;
    }
}
