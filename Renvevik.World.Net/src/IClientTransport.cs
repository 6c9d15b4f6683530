namespace Renvevik.World.Net;

/// <summary>
/// How a connection carries a packet — what LiteNetLib spells as send methods.
/// </summary>
public enum Delivery : byte
{
    /// Movement: only the newest counts.
    Sequenced = 1,

    /// Handshake: reliable, in order.
    ReliableOrdered = 2,

    /// Chat, on its own lane.
    Chat = 3,
}

/// <summary>
/// A connection to the world server: connect with a payload, send packets, poll what arrived.
/// </summary>
public interface IClientTransport : IDisposable
{
    int RoundTripMs { get; }

    void Connect(byte[] payload);

    void Send(byte[] packet, Delivery delivery);

    /// <summary>
    /// Appends what arrived into the caller's list, which can be reused from one poll to the next.
    /// </summary>
    void Poll(List<TransportEvent> into);

    void Disconnect();
}

/// What <see cref="IClientTransport.Poll"/> reports.
public enum TransportEventKind : byte
{
    /// The handshake finished.
    Connected = 1,

    /// A packet arrived.
    Received = 2,

    /// The connection is gone: a rejection, a drop, or a kick.
    Disconnected = 3,
}
