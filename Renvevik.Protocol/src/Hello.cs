using MessagePack;

namespace Renvevik.Protocol;

/// <summary>
/// The first message on a connection, client to server: the content hash, or a dev name with a
/// faction, plus the client build stamp and an optional join ticket.
/// </summary>
/// <remarks>
/// Keys: 0 content hash, 1 dev name, 2 client build, 3 join ticket, 4 dev faction — never
/// renumber.
/// </remarks>
[MessagePackObject]
public sealed class Hello
{
    /// <summary>The content hash the client's cache loads by handle.</summary>
    [Key(0)] public string ContentHash { get; set; } = string.Empty;

    /// <summary>
    /// Non-null asks for a dev connect: a fresh character of <see cref="DevFaction"/>.
    /// </summary>
    [Key(1)] public string? DevName { get; set; }

    /// <summary>The faction a dev connect creates.</summary>
    [Key(4)] public string? DevFaction { get; set; }

    /// <summary>The client build stamp.</summary>
    [Key(2)] public string ClientBuild { get; set; } = string.Empty;

    /// <summary>
    /// The join ticket a directory issued; empty when there is none.
    /// </summary>
    [Key(3)] public string? JoinTicket { get; set; }
}
