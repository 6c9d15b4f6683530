using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvevik.Protocol.Platform;

/// <summary>
/// Platform (authorization) API JSON contract: camelCase properties, web defaults.
/// Both the API and the client use these options, so both sides share one schema.
/// </summary>
public static class PlatformJson
{
    /// <summary>Request-side options: fail closed on unknown members. Strict uses the
    /// generated context as the resolver and sets Disallow.</summary>
    public static JsonSerializerOptions Strict { get; } = new(JsonSerializerDefaults.Web)
    {
        TypeInfoResolver = PlatformJsonContext.Default,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 8,
    };

    /// <summary>Response-side options: lenient (additional response fields tolerated).</summary>
    public static JsonSerializerOptions Lenient { get; } = new(JsonSerializerDefaults.Web)
    {
        TypeInfoResolver = PlatformJsonContext.Default,
        // Responses: tolerate unknown fields (forward compatibility).
        MaxDepth = 16,
    };
}

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(RegisterRequest))]
[JsonSerializable(typeof(RegisterResponse))]
[JsonSerializable(typeof(LoginRequest))]
[JsonSerializable(typeof(RefreshRequest))]
[JsonSerializable(typeof(TokenResponse))]
[JsonSerializable(typeof(AccountResponse))]
[JsonSerializable(typeof(ProblemResponse))]
[JsonSerializable(typeof(RealmListResponse))]
[JsonSerializable(typeof(CharacterListResponse))]
[JsonSerializable(typeof(CharacterSummary))]
[JsonSerializable(typeof(CreateCharacterRequest))]
[JsonSerializable(typeof(DeleteCharacterRequest))]
[JsonSerializable(typeof(JoinRealmRequest))]
[JsonSerializable(typeof(JoinTicketResponse))]
[JsonSerializable(typeof(RealmHeartbeat))]
[JsonSerializable(typeof(ServerInfoResponse))]
[JsonSerializable(typeof(LoginQueueStatus))]
[JsonSerializable(typeof(LoginQueueRequest))]
[JsonSerializable(typeof(RealmQueueStatus))]
public sealed partial class PlatformJsonContext : JsonSerializerContext;

// ---------------------------------------------------------------- accounts + auth

/// <summary>Registration request. <paramref name="QueuePass"/> / <paramref name="InviteCode"/> are
/// optional opaque token strings.</summary>
public sealed record RegisterRequest(
    string Username,
    string Email,
    string Password,
    string? QueuePass = null,
    string? InviteCode = null)
{
    /// <summary>
    /// Replaces the compiler-generated member list, so ToString and logging of this record show
    /// only Username and Email; Password, QueuePass and InviteCode never appear.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Username = ").Append(Username).Append(", Email = ").Append(Email);
        return true;
    }
}

/// <summary>Login request. See <see cref="RegisterRequest"/> for the QueuePass field.</summary>
public sealed record LoginRequest(string Username, string Password, string? QueuePass = null)
{
    /// <summary>
    /// Only Username is printed, which keeps Password and QueuePass out of ToString output and
    /// logs.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Username = ").Append(Username);
        return true;
    }
}

/// <summary>
/// Request body for exchanging a refresh token; the token itself is treated as a secret.
/// </summary>
public sealed record RefreshRequest(string RefreshToken)
{
    /// <summary>
    /// Prints only the token length, so a log line can show that a token was sent without exposing
    /// it. A null token prints as 0 chars.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("RefreshToken = (hidden, ").Append(RefreshToken?.Length ?? 0).Append(" chars)");
        return true;
    }
}

/// <summary>
/// Returned by login and refresh; AccessTokenExpiresInSeconds is relative to when the response was
/// issued, not an absolute time.
/// </summary>
public sealed record TokenResponse(
    string AccessToken,
    int AccessTokenExpiresInSeconds,
    string RefreshToken,
    string Username,
    bool IsAdmin)
{
    /// <summary>
    /// Both tokens are left out of ToString; only Username and IsAdmin are printed.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Username = ").Append(Username).Append(", IsAdmin = ").Append(IsAdmin);
        return true;
    }
}

/// <summary>
/// Account view returned to the caller. It carries no password field, so nothing secret needs
/// hiding here and the default ToString is kept.
/// </summary>
public sealed record AccountResponse(
    Guid Id,
    string Username,
    string Email,
    DateTimeOffset CreatedAt,
    bool IsAdmin);

/// <summary>Problem+json error body; validation failures add the optional
/// <see cref="Errors"/> member.</summary>
public sealed record ProblemResponse(
    string? Type,
    string Title,
    int Status,
    string? Detail,
    IReadOnlyDictionary<string, string[]>? Errors = null);

// ---------------------------------------------------------------- characters

public sealed record CharacterSummary(
    Guid Id,
    string Name,
    Faction Faction,
    int? RealmId,
    int? ClassId,
    int Level,
    DateTimeOffset CreatedAt,
    DateTimeOffset LastPlayedAt);

/// <summary>Character creation request; <paramref name="RealmId"/>, <paramref name="ClassId"/> and
/// <paramref name="QueuePass"/> are optional.</summary>
public sealed record CreateCharacterRequest(
    string Name,
    Faction Faction,
    int? RealmId = null,
    int? ClassId = null,
    string? QueuePass = null);

/// <summary>Character deletion — the character's name is repeated as confirmation.</summary>
public sealed record DeleteCharacterRequest(string ConfirmName);

// ---------------------------------------------------------------- realms + admission

/// <summary>Join-realm request carrying an optional queue pass.</summary>
public sealed record JoinRealmRequest(string? QueuePass = null);

/// <summary>Opaque join ticket plus the world server endpoint to connect to.</summary>
public sealed record JoinTicketResponse(
    string? Ticket,
    string? Host,
    int? Port,
    byte? ServerKind,
    int? ServerId,
    string? ServerName);

/// <summary>
/// Periodic status sent by a realm server. ProtocolVersion and ContentHash are the values clients
/// compare against ServerInfoResponse; SentAtUnixMs is milliseconds since the Unix epoch, so
/// readers can judge how stale a heartbeat is.
/// </summary>
public sealed record RealmHeartbeat(
    int RealmId,
    string Name,
    string PublicHost,
    int? UdpPort,
    string InternalUrl,
    int Players,
    int MaxPlayers,
    ushort ProtocolVersion,
    string ContentHash,
    long SentAtUnixMs);

// ---------------------------------------------------------------- server info

/// <summary>
/// Version handshake: a client whose <see cref="ProtocolVersion"/> or <see cref="ContentHash"/>
/// differs from its own must update before connecting.
/// </summary>
public sealed record ServerInfoResponse(
    ushort ProtocolVersion,
    string ContentHash);

// ---------------------------------------------------------------- login queue

/// <summary>Login queue poll response: <c>admitted=true</c> ends polling.</summary>
public sealed record LoginQueueStatus(
    bool Admitted,
    int Number,
    string? AdmittedAs = null,
    string? QueuePass = null,
    int? PollAfterSeconds = null);

/// <summary>Realm-entry queue poll response. <paramref name="Position"/>/<paramref name="QueuePass"/>/
/// <paramref name="Admitted"/>/<paramref name="PollAfterSeconds"/> mirror <see cref="LoginQueueStatus"/>;
/// <paramref name="AdmittedAs"/> rides with <paramref name="Admitted"/>=true.</summary>
public sealed record RealmQueueStatus(
    bool Admitted,
    int Position,
    string? RealmName = null,
    int? Population = null,
    int? MaxPlayers = null,
    TimeSpan? QueueMinutes = null,
    string? AdmittedAs = null,
    string? QueuePass = null,
    int? PollAfterSeconds = null);
