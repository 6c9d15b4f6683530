namespace Renvevik.Protocol.Platform;

/// <summary>
/// What a central-mode realm sends the account service every few seconds: its public endpoint, who's on it,
/// and what world it's carrying, so the realm list stays current and joins can go to the right place.
/// </summary>
/// <param name="ContentHash">The realm's content hash, published beside its protocol version so a client
/// can compare both before it joins.</param>
public sealed record RealmHeartbeat(
    string Id,
    string Name,
    string Type,
    string PublicHost,
    int UdpPort,
    string InternalUrl,
    int Players,
    int MaxPlayers,
    int ProtocolVersion,
    string ContentHash,
    string Status,
    long SentAtUnixMs);
