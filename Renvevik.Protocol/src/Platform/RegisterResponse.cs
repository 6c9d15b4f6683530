namespace Renvevik.Protocol.Platform;

/// <summary>
/// The reply to a successful registration.
/// </summary>
/// <param name="Username">The username the account was created under.</param>
public sealed record RegisterResponse(string Username);
