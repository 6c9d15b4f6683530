using Renvevik.Protocol;

namespace Renvevik.Client.Frontend;

/// <summary>
/// What this client is asking to play on, general enough to hold either host.
/// </summary>
internal sealed record JoinTarget(string Description, string Address, bool IsDevRealm,
    string? RealmName = null)
{
    /// <summary>
    /// The command that starts a realm for <see cref="DevRealm"/> to speak to, and so the thing a player
    /// with nothing running is told rather than left to work out for themselves.
    /// </summary>
    public const string StartDevRealm = "dotnet run --project src/Renvevik.Realm -- --dev";

    /// <summary>
    /// A dev realm has no RealmName, so Name falls back to the description.
    /// </summary>
    public static JoinTarget DevRealm(string address) => new(
        Description: $"the dev realm at {address}", Address: address, IsDevRealm: true);

    /// <summary>
    /// The character name appears only in Description and is not kept as a field of its own.
    /// </summary>
    public static JoinTarget Realm(string realmName, string characterName, string address) => new(
        Description: $"{realmName} as {characterName} ({address})", Address: address, IsDevRealm: false,
        RealmName: realmName);

    /// <summary>What the title line calls the realm, given the real world name it came with.</summary>
    public string Name => RealmName ?? Description;
}
