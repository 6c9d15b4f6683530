using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using Renvevik.WorldApi;

namespace Renvevik.World.Net;

/// <summary>
/// The client transport over LiteNetLib: a game channel and a chat channel,
/// with a disconnect packet sent when we close.
/// </summary>
public sealed class LiteNetClientTransport : IClientTransport, IDisposable
{
    /// <param name="host">The realm's address, as typed; a name or an IP.</param>
    /// <param name="port">The game port.</param>
    /// <param name="connectAttempts">
    /// Connection requests sent before connecting is given up.
    /// </param>
    /// <param name="manual">
    /// Drive the network update from <see cref="Poll"/>: each poll then advances
    /// the transport by the time elapsed since the previous one.
    /// </param>
    public LiteNetClientTransport(string host, int port, int connectAttempts = DefaultConnectAttempts, bool manual = false)
    {
        _host = host;
        _port = port;
        _manual = manual;
        _net = new NetManager(_listener, null)
        {
            ChannelsCount = 2,
            DisconnectTimeout = 10000,

            // Only IPv4 realms are used, so no IPv6 socket is opened.
            IPv6Enabled = false,
            AutoRecycle = true,

            // No unconnected traffic is used by the client.
            UnconnectedMessagesEnabled = false,
            MaxConnectAttempts = connectAttempts
        };
        // The flag stays set after a disconnect, so a later disconnect on the same instance is
        // still classified as happening after a connection.
        _listener.PeerConnectedEvent += _ => { _connected = true; _pending.Add(new TransportEvent(TransportEventKind.Connected)); };
        _listener.NetworkReceiveEvent += (_, reader, _, _) =>
        {
            // Anything longer than a frame is not one of ours; drop it rather than
            // hand it to the flow.
            if (reader.AvailableBytes <= 4096)
            {
                // With AutoRecycle on, the reader is returned to the pool once this handler
                // returns, so the bytes are copied out here rather than kept by reference.
                _pending.Add(new TransportEvent(TransportEventKind.Received, reader.GetRemainingBytes()));
            }
        };

        // A disconnect carries the realm's notice, if any, along with our own classification.
        _listener.PeerDisconnectedEvent += (_, info) =>
        {
            // Only a non-empty extra payload counts as a realm notice, so an empty one is
            // classified by the transport reason alone rather than as a refusal or closure.
            byte[]? notice = info.AdditionalData is { AvailableBytes: > 0 } additional ? additional.GetRemainingBytes() : null;
            // _connected tells a failure before the handshake from a loss after it: a timeout
            // before connecting reads as unreachable, one after it as a lost connection.
            var (end, message) = Describe(info.Reason, _connected, notice is not null);
            _pending.Add(new TransportEvent(TransportEventKind.Disconnected, notice, message, end));
        };
    }

    private const byte GameChannel = 0;
    private const byte ChatChannel = 1;
    private readonly NetManager _net;
    private readonly EventBasedNetListener _listener = new();
    private readonly string _host;
    private readonly int _port;

    /// <summary>
    /// Connection requests sent before a connection attempt is abandoned.
    /// </summary>
    public const int DefaultConnectAttempts = 10;
    private readonly bool _manual;
    private readonly List<TransportEvent> _pending = [];
    private long _lastManualUpdate;
    private NetPeer? _peer;
    private bool _connected;

    /// <inheritdoc/>
    public int RoundTripMs => _peer?.RoundTripTime ?? 0;

    /// <inheritdoc/>
    public void Connect(byte[] payload)
    {
        var ip = Resolve(_host);
        if (ip is null)
        {
            // No socket is opened here, so this event is only delivered by a later Poll, which
            // still calls PollEvents on the stopped manager.
            _pending.Add(new TransportEvent(
                TransportEventKind.Disconnected,
                LocalReason: $"Can't find the address '{_host}'. Check the realm's host name.",
                End: ConnectionEnd.AddressNotFound));
            return;
        }

        // To a loopback realm, listen on loopback; to a network realm, listen on
        // any IPv4 address.
        _lastManualUpdate = Stopwatch.GetTimestamp();
        // The IPv6 address is passed only to fill the parameter; with IPv6Enabled off, no socket
        // is bound to it. Port 0 lets the system pick a free local port.
        var opened = _manual
            ? _net.StartInManualMode(IPAddress.IsLoopback(ip) ? IPAddress.Loopback : IPAddress.Any, IPAddress.IPv6Loopback, 0)
            : _net.Start(IPAddress.IsLoopback(ip) ? IPAddress.Loopback : IPAddress.Any, IPAddress.IPv6Loopback, 0);
        if (!opened)
        {
            _pending.Add(new TransportEvent(TransportEventKind.Disconnected,
                LocalReason: "Could not open a UDP socket on this PC.",
                End: ConnectionEnd.LocalProblem));
            return;
        }

        // Send does nothing until this is set; messages sent before Connect, or after a failed
        // lookup, are dropped.
        _peer = _net.Connect(new IPEndPoint(ip, _port), payload);
    }

    /// <inheritdoc/>
    public void Send(byte[] packet, Delivery delivery) =>
        _peer?.Send(packet, delivery == Delivery.Chat ? ChatChannel : GameChannel,
            delivery == Delivery.Sequenced ? DeliveryMethod.Sequenced : DeliveryMethod.ReliableOrdered);

    /// <inheritdoc/>
    public void Poll(List<TransportEvent> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        if (_manual && _net.IsRunning)
        {
            // Advance the transport by the time elapsed since the last poll.
            long now = Stopwatch.GetTimestamp();
            TimeSpan delta = Stopwatch.GetElapsedTime(_lastManualUpdate, now);
            // The elapsed time is in milliseconds, which is what ManualUpdate expects; for
            // example, two polls 16.7 ms apart advance the transport by 16.7.
            _net.ManualUpdate((float)delta.TotalMilliseconds);
            _lastManualUpdate = now;
        }

        // PollEvents runs the listener handlers, which fill _pending, so it has to come before the
        // copy and clear below.
        _net.PollEvents();
        // The caller's list is appended to, not replaced, so events it already holds are kept
        // ahead of the new ones.
        into.AddRange(_pending);
        _pending.Clear();
    }

    /// <inheritdoc/>
    public void Disconnect()
    {
        // Tell the realm we are leaving instead of letting the connection time out.
        if (_peer is not null)
        {
            // The resulting disconnect event is classified as DisconnectPeerCalled, that is, a
            // local disconnect.
            _net.DisconnectPeer(_peer);
        }
    }

    /// <summary>
    /// Stop the transport and close its socket.
    /// </summary>
    public void Dispose()
    {
        if (_net.IsRunning)
        {
            _net.Stop();
        }
    }

    private static IPAddress? Resolve(string host)
    {
        if (IPAddress.TryParse(host, out var literal))
        {
            // An IPv6 literal is treated like an unknown host, since only an IPv4 socket is
            // opened.
            return literal.AddressFamily == AddressFamily.InterNetwork ? literal : null;
        }

        try
        {
            // Host names are looked up synchronously, so Connect blocks the caller until the
            // lookup finishes or fails.
            return Dns.GetHostAddresses(host)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        }
        catch (Exception e) when (e is SocketException or ArgumentException)
        {
            // A failed lookup and a name with no IPv4 address both end as null, and Connect
            // reports both as an unknown host.
            return null;
        }
    }

    /// <summary>
    /// Classifies a disconnect and gives the player a message for it.
    /// </summary>
    internal static (ConnectionEnd End, string Message) Describe(DisconnectReason reason, bool wasConnected, bool realmSentNotice)
    {
        if (realmSentNotice)
        {
            // The realm's notice carries its own words; these labels only tell
            // a refusal before connecting from a closure afterwards.
            return wasConnected
                ? (ConnectionEnd.ClosedByRealm, "The realm closed the connection.")
                : (ConnectionEnd.Refused, "The realm refused the connection.");
        }

        // Unlisted reasons fall back on the connected flag and show the raw reason name to the
        // player.
        return reason switch
        {
            DisconnectReason.ConnectionFailed => (ConnectionEnd.NoAnswer, "The realm didn't answer. Is it running, and is the address and port right?"),
            DisconnectReason.Timeout => wasConnected
                ? (ConnectionEnd.Lost, "Lost the connection to the realm: it stopped answering (it may have stopped, or the network dropped).")
                : (ConnectionEnd.NoAnswer, "The realm didn't answer. Is it running, and is the address and port right?"),
            DisconnectReason.HostUnreachable or DisconnectReason.NetworkUnreachable => (ConnectionEnd.LocalProblem, "The realm can't be reached from this network."),
            DisconnectReason.RemoteConnectionClose => (ConnectionEnd.ClosedByRealm, "The realm closed the connection."),
            DisconnectReason.DisconnectPeerCalled => (ConnectionEnd.Left, "Disconnected."),
            DisconnectReason.ConnectionRejected => (ConnectionEnd.Refused, "The realm refused the connection."),
            _ => (wasConnected ? ConnectionEnd.Lost : ConnectionEnd.NoAnswer, $"Disconnected ({reason}).")
        };
    }
}
