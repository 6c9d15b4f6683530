using System.Buffers.Binary;
using MessagePack;

namespace Renvevik.Protocol;

/// <summary>
/// The connection handshake: one datagram from client to server, "OATH" header + the
/// MessagePack-encoded <see cref="Hello"/>. The refusal notice carries no magic.
/// </summary>
/// <remarks>
/// <b>The connect payload:</b> <c>"OATH"</c> then the wire version as an LE u16, then the
/// MessagePack-encoded <see cref="Hello"/>.
/// </remarks>
public static class Handshake
{
    /// <summary>"OATH" — the connect payload's magic.</summary>
    public static ReadOnlySpan<byte> Magic => "OATH"u8;

    /// <summary>Bytes of the "OATH" + wire-version header at the start of a connect payload.</summary>
    public const int HeaderLength = 6;
    /// <summary>
    /// The largest connect payload accepted; anything longer is refused before the MessagePack
    /// body decodes.
    /// </summary>
    public const int MaxPayloadBytes = 256;

    /// <summary>Serializes "OATH" + <paramref name="version"/> + the MessagePack Hello — the connect datagram's body.</summary>
    public static byte[] WriteConnectPayload(Hello hello, ushort version = 22)
    {
        ArgumentNullException.ThrowIfNull(hello);
        // The writer does not enforce MaxPayloadBytes; a body over 250 bytes yields a payload
        // TryReadHeader refuses.
        var body = MessagePackSerializer.Serialize(hello, WireFormat.Options);
        var bytes = new byte[HeaderLength + body.Length];
        Magic.CopyTo(bytes);
        // The version sits at bytes 4–5, little-endian, right after the magic.
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(4), version);
        body.CopyTo(bytes, HeaderLength);
        return bytes;
    }

    /// <summary>
    /// Reads the connect payload's magic and wire version; true iff <paramref name="payload"/>
    /// starts "OATH" and its length is within the header and <see cref="MaxPayloadBytes"/>.
    /// </summary>
    public static bool TryReadHeader(ReadOnlySpan<byte> payload, out ushort version)
    {
        version = 0;
        // Length is checked before slicing, so the magic comparison and version read never run
        // past the span. The 256 limit includes the 6-byte header, leaving at most 250 body bytes.
        if (payload.Length < HeaderLength || payload.Length > MaxPayloadBytes ||
            !payload[..Magic.Length].SequenceEqual(Magic)) return false;
        version = BinaryPrimitives.ReadUInt16LittleEndian(payload[Magic.Length..]);
        return true;
    }

    /// <summary>
    /// Decodes the Hello after the 6-byte header, reusing <see cref="WireFormat.TryReadBody"/>
    /// with the payload limit.
    /// </summary>
    public static bool TryReadHello(ReadOnlyMemory<byte> payload, out Hello? hello, out string? error)
    {
        // A payload of exactly 6 bytes has a valid header but an empty body, so it is refused here
        // rather than decoded.
        if (payload.Length <= HeaderLength) { hello = null; error = "no Hello after the header"; return false; }
        // The body slice starts after the header and is never longer than 250 bytes when
        // TryReadHeader passed first.
        return WireFormat.TryReadBody(payload[HeaderLength..], MaxPayloadBytes, out hello, out error);
    }
}
