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
