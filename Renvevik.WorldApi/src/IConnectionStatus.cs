using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// Whether the sessions are up — the link-health indicator, the character sheet's Realm attribution, and the
/// disconnect reason. A read-only view: what the indicator paints is <see cref="State"/>'s flip to Disconnected
/// with <see cref="DisconnectReason"/>.
/// </summary>
public interface IConnectionStatus
{
    /// <summary>
    /// Indicator clients watch for the flip to Disconnected, then read DisconnectReason and End for
    /// the cause.
    /// </summary>
    ConnectionState State { get; }

    /// <summary>The WHY when <see cref="State"/> is <see cref="ConnectionState.Disconnected"/>.</summary>
    string? DisconnectReason { get; }

    /// <summary>
    /// The structured end record for the same window — <see cref="ConnectionEnd"/>'s vocabulary;
    /// <see cref="ConnectionEnd.None"/> while connected or mid-<see cref="ConnectionState.Connecting"/>.
    /// </summary>
    ConnectionEnd End { get; }

    /// <summary>The realm this connection dialled.</summary>
    string RealmName { get; }

    /// <summary>The connected character's name; null with no character.</summary>
    string? CharacterName { get; }

    /// <summary>The world link's round-trip time in milliseconds.</summary>
    int RoundTripMs { get; }
}
