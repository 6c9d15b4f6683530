using System;

namespace Renvevik.Protocol.Platform;

/// <summary>
/// The signed-in account's details.
/// </summary>
public sealed record AccountResponse(
    string Username,
    string Email,
    DateTimeOffset CreatedAt,
    bool IsAdmin);
