namespace Renvevik.WorldApi;

/// <summary>
/// The link-health indicator's three states: <c>Connecting</c>/<c>Connected</c>, and <c>Disconnected</c> —
/// with the WHY on <c>IConnectionStatus.DisconnectReason</c>.
/// </summary>
public enum ConnectionState : byte
{
    /// <summary>
    /// Starting at 1 leaves the default 0 outside the enum, so an uninitialized value is not a
    /// valid state.
    /// </summary>
    Connecting = 1,
    Connected,
    Disconnected,
}

/// <summary>
/// The structured end record for a finished connection window (<see cref="ConnectionState"/>'s sibling on
/// <c>IConnectionStatus</c>).
/// </summary>
public enum ConnectionEnd : byte
{
    /// <summary>No end recorded: the connection is open or mid-handshake (<see cref="ConnectionState.Connecting"/>/<see cref="ConnectionState.Connected"/>).</summary>
    None,

    /// <summary>The server stopped answering.</summary>
    NoAnswer,

    /// <summary>The connection was refused.</summary>
    Refused,

    /// <summary>The connection was lost.</summary>
    Lost,

    /// <summary>The realm closed this session on purpose.</summary>
    ClosedByRealm,

    /// <summary>The player left.</summary>
    Left,

    /// <summary>The server's address was not found.</summary>
    AddressNotFound,

    /// <summary>A local fault ended the connection.</summary>
    LocalProblem,
}
