/*
 * Round-trips the wire protocol's two message forms: the connect payload built by Handshake, with
 * its header and Hello, and a typed message written by WireFormat. Each is then corrupted or
 * oversized to check that the read refuses it and gives a reason. The input test also checks that
 * WireMapping carries a SimInput's fields to the wire and back, with the entity id supplied again
 * on the way in.
 */
using Renvevik.Protocol;
using Renvevik.Sim;

namespace Renvevik.Tests.Protocol;

public class WireTests
{
    [Fact]
    public void ConnectPayloadRoundTripsAndRefusesWhatIsNotOne()
    {
        var payload = Handshake.WriteConnectPayload(new Hello { ContentHash = "abc", DevName = "Ash", DevFaction = "oathbound" });
        Assert.True(Handshake.TryReadHeader(payload, out var version));
        // The header carries protocol version 22.
        Assert.Equal(22, version);
        Assert.True(Handshake.TryReadHello(payload, out var hello, out _));
        Assert.Equal(("abc", "Ash", "oathbound"), (hello!.ContentHash, hello.DevName, hello.DevFaction));

        var wrongMagic = (byte[])payload.Clone();
        // Changing the first byte breaks the header's magic, so the header read fails.
        wrongMagic[0] = (byte)'X';
        Assert.False(Handshake.TryReadHeader(wrongMagic, out _));
        Assert.False(Handshake.TryReadHeader(new byte[Handshake.MaxPayloadBytes + 1], out _));
        // A payload cut to just the header still has a valid header but no Hello, and the error
        // says so.
        Assert.False(Handshake.TryReadHello(payload.AsMemory(0, Handshake.HeaderLength), out _, out var error));
        Assert.Contains("no Hello", error);
    }

    [Fact]
    public void AWrittenMessageReadsBackAndAnOversizedOneIsRefused()
    {
        var batch = new InputBatch
        {
            LastSnapshotTick = 77,
            Inputs = [WireMapping.ToWire(new SimInput(0, 5, 64, 1000, InputFlags.Moving | InputFlags.AutoAttack, 9))],
        };
        var packet = WireFormat.Write(MessageType.InputBatch, batch);
        Assert.True(WireFormat.TryRead<InputBatch>(packet, MessageType.InputBatch, WireLimits.MaxClientPacketBytes, out var back, out _));
        // ToSim takes the entity id 3 from its caller; every other field comes back as written,
        // and the id 0 given to ToWire is not what returns.
        var input = WireMapping.ToSim(back.Inputs[0], 3);
        Assert.Equal(new SimInput(3, 5, 64, 1000, InputFlags.Moving | InputFlags.AutoAttack, 9), input);
        Assert.Equal(77, back.LastSnapshotTick);

        // Reading with the wrong expected type fails even though the bytes are intact.
        Assert.False(WireFormat.TryRead<InputBatch>(packet, MessageType.Snapshot, WireLimits.MaxClientPacketBytes, out _, out _));
        // 200 inputs with large sequence numbers make a packet larger than MaxClientPacketBytes,
        // so the read refuses it as too large.
        var big = new InputBatch { Inputs = Enumerable.Range(0, 200).Select(i => new WireInput { Sequence = (uint)i + 100000 }).ToArray() };
        Assert.False(WireFormat.TryRead<InputBatch>(WireFormat.Write(MessageType.InputBatch, big), MessageType.InputBatch,
            WireLimits.MaxClientPacketBytes, out _, out var error));
        Assert.Contains("too large", error);
    }
}
