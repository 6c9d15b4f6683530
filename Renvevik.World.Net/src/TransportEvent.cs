using Renvevik.WorldApi;

namespace Renvevik.World.Net;

/// <summary>
/// A transport happening, handed from the transport code to the client
/// flow.
/// </summary>
/// <remarks>
/// Events are queued in the order they were seen on the wire: "now connected",
/// received game messages, "now closed, because of the cause". The flow takes
/// these lists and nothing else from the transport.
/// </remarks>
/// <param name="Kind">Connected, received a game message, or was closed.</param>
/// <param name="Data">The game message's bytes, or the realm's notice on a disconnect.</param>
/// <param name="LocalReason">
/// A readable explanation of a disconnect, for the flow's state machine and
/// the player.
/// </param>
/// <param name="End">
/// How the connection ended, classified from the transport's reason and
/// whether the realm sent a notice.
/// </param>
public readonly record struct TransportEvent(
    TransportEventKind Kind,
    byte[]? Data = null,
    string? LocalReason = null,
    ConnectionEnd End = ConnectionEnd.None);
