/*
 * Tests NetWorld over a transport the test drives by hand. The test queues wire messages or
 * transport events, and the next NetWorld.Update drains them through Poll, so anything delivered
 * before an Update is handled by that Update. The cases cover the connect hello, the welcome,
 * remote movement across a run of snapshots, a refusal carrying its reason, and the local player's
 * prediction being pulled back to the realm's position.
 */
using System.Numerics;
using Renvevik.Content;
using Renvevik.Protocol;
using Renvevik.Sim;
using Renvevik.World.Net;
using Renvevik.WorldApi;

namespace Renvevik.Tests.World;

/// <summary>NetWorld on an in-process transport that plays the realm's side of the wire.</summary>
public class NetWorldTests
{
    private static readonly SimContent Content = SimContentLoader.LoadFromFolder(TestContent.Root);

    /// <summary>
    /// Send and Disconnect do nothing, so outgoing packets are dropped. Poll hands over everything
    /// queued and then empties the queue, so each event is seen by exactly one Update.
    /// </summary>
    private sealed class LoopTransport : IClientTransport
    {
        public readonly List<TransportEvent> Incoming = [];
        /// <summary>
        /// Holds the bytes NetWorld passed to Connect; the first test reads them back as the hello.
        /// </summary>
        public byte[]? ConnectPayload;
        public int RoundTripMs => 0;
        public void Connect(byte[] payload) => ConnectPayload = payload;
        public void Send(byte[] packet, Delivery delivery) { }
        public void Poll(List<TransportEvent> into) { into.AddRange(Incoming); Incoming.Clear(); }
        public void Disconnect() { }
        public void Dispose() { }
        /// <summary>
        /// Encodes the message with WireFormat.Write, the same form it takes on the wire, and
        /// queues it as a Received event.
        /// </summary>
        public void Deliver<T>(MessageType type, T message) =>
            Incoming.Add(new TransportEvent(TransportEventKind.Received, WireFormat.Write(type, message)));
    }

    /// <summary>
    /// Self is always at (100, 100), and entity 9 is at otherX. Positions travel as whole
    /// hundredths, so otherX 90.5 becomes 9050 and Z 10000 stands for 100.
    /// </summary>
    private static Snapshot SnapshotAt(long tick, float otherX) => new()
    {
        Tick = tick,
        Self = new SelfState { Id = 1, X = 100, Z = 100, Health = 50, MaxHealth = 50, Level = 1, Flags = EntityFlags.Grounded },
        Others = [new EntityState { Id = 9, Kind = EntityKind.Player, X = (int)(otherX * 100), Z = 10000, Health = 50, MaxHealth = 50, Level = 1 }],
    };

    [Fact]
    public void TheWelcomeJoinsAndSnapshotsMoveARemoteEntity()
    {
        var transport = new LoopTransport();
        var world = new NetWorld(Content, "hash", "Ash", transport);
        // The constructor connects at once, so the hello can be checked before any Update.
        Assert.True(Handshake.TryReadHello(transport.ConnectPayload, out var hello, out _));
        Assert.Equal(("hash", "Ash"), (hello!.ContentHash, hello.DevName));

        transport.Deliver(MessageType.Welcome, new Welcome { EntityId = 1, RealmName = "Dev", Tick = 10, TickRate = 20 });
        world.Update(TimeSpan.FromMilliseconds(50));
        Assert.Equal(ConnectionState.Connected, world.State);
        Assert.Equal(1, world.LocalPlayerId);

        // Entity 9 moves 0.5 per tick, from 90 at tick 10 to 100 at tick 30. The range 96 to 100
        // lets the shown position trail the newest snapshot by up to 8 ticks.
        for (var tick = 10; tick <= 30; tick++)
        {
            transport.Deliver(MessageType.Snapshot, SnapshotAt(tick, 90 + (tick - 10) * 0.5f));
            world.Update(TimeSpan.FromMilliseconds(50));
        }
        var other = world.Entities.Single(e => e.Id == 9);
        Assert.InRange(other.Position.X, 96f, 100f);
    }

    [Fact]
    public void ARefusalEndsTheConnectionWithItsReason()
    {
        var transport = new LoopTransport();
        var world = new NetWorld(Content, "other-hash", "Ash", transport);
        // The Disconnected event carries both a Notice payload and a transport message. The test
        // expects the notice text, not the transport message, to become DisconnectReason.
        transport.Incoming.Add(new TransportEvent(TransportEventKind.Disconnected,
            new Notice(22, NoticeReason.ContentMismatch, "This realm runs other content.").ToBytes(),
            "The realm refused the connection.", ConnectionEnd.Refused));
        world.Update(TimeSpan.FromMilliseconds(50));
        Assert.Equal(ConnectionState.Disconnected, world.State);
        Assert.Equal(ConnectionEnd.Refused, world.End);
        Assert.Equal("This realm runs other content.", world.DisconnectReason);
    }

    [Fact]
    public void PredictionIsCorrectedToTheRealmsPosition()
    {
        var transport = new LoopTransport();
        var world = new NetWorld(Content, "hash", "Ash", transport);
        transport.Deliver(MessageType.Welcome, new Welcome { EntityId = 1, RealmName = "Dev", Tick = 10, TickRate = 20 });
        transport.Deliver(MessageType.Snapshot, SnapshotAt(10, 90));
        world.Update(TimeSpan.FromMilliseconds(50));
        // Ten 50 ms updates move the player along +Z. The intent is then zeroed and one more
        // update runs, so prediction has stopped before the position is read.
        world.SetMoveIntent(new Vector2(0, 1), 0f);
        for (var i = 0; i < 10; i++) world.Update(TimeSpan.FromMilliseconds(50));
        world.SetMoveIntent(Vector2.Zero, 0f);
        world.Update(TimeSpan.FromMilliseconds(50));
        var predicted = world.Entities.Single(e => e.Id == 1).Position;
        Assert.True(predicted.Z > 101f);

        // This snapshot acknowledges every input sent so far but places self 1 unit behind the
        // prediction. A gap of 1 is expected to count as one correction with no snap, and ten
        // updates should bring the position to within 0.01 of the realm's value.
        var realm = SnapshotAt(21, 90);
        realm.LastAppliedSequence = world.SentSequence;
        realm.Self.Z = predicted.Z - 1f;
        transport.Deliver(MessageType.Snapshot, realm);
        for (var i = 0; i < 10; i++) world.Update(TimeSpan.FromMilliseconds(50));
        Assert.Equal((1, 0), (world.Corrections, world.Snaps));
        Assert.InRange(world.Entities.Single(e => e.Id == 1).Position.Z, predicted.Z - 1.01f, predicted.Z - 0.99f);
    }
}
