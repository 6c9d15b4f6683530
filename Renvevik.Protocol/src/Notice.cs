using System.Buffers.Binary;
using System.Text;

namespace Renvevik.Protocol;

/// <summary>
/// A one-liner from the realm to one player — most often an action refused. Advisory only.
/// </summary>
/// <remarks>
/// A fixed 3-byte header — <c>u16 realmVersion</c> + <c>u8</c> reason — plus a UTF-8 message
/// the writer truncates to <see cref="MaxMessageBytes"/> and the reader cuts the same way; the
/// remainder is the message.
/// </remarks>
public readonly record struct Notice(ushort RealmVersion, NoticeReason Reason, string Message)
{
    /// <summary>
    /// The serializer's own cut on a notice's message, measured in UTF-8 bytes.
    /// The writer owns the limit so every ship site is fitted to it by construction.
    /// </summary>
    public const int MaxMessageBytes = 400;

    /// <summary>Serializes this notice to its wire bytes.</summary>
    public byte[] ToBytes()
    {
        // A null message is sent as an empty one, giving a bare 3-byte record.
        byte[] text = Encoding.UTF8.GetBytes(Message ?? string.Empty);
        // The cut counts bytes, not characters: a 500-byte message ships as a 403-byte record, and
        // a cut inside a multi-byte character decodes as U+FFFD.
        int len = Math.Min(text.Length, MaxMessageBytes);   // the serializer's own cut
        var span = new byte[3 + len];
        BinaryPrimitives.WriteUInt16LittleEndian(span, RealmVersion);
        span[2] = (byte)Reason;
        text.AsSpan(0, len).CopyTo(span.AsSpan(3));
        return span;
    }

    /// <summary>Parses a notice, or null if it's too short to be one.</summary>
    public static Notice? TryRead(ReadOnlySpan<byte> bytes)
    {
        // Exactly 3 bytes is a valid notice with an empty message.
        if (bytes.Length < 3) return null;
        // Cut before decoding — truncation happens on the sender, but a decoder refuses an
        // oversized field rather than taking it on the sender's word.
        var msg = Encoding.UTF8.GetString(bytes[3..Math.Min(bytes.Length, MaxMessageBytes + 3)]);
        // Bytes past 403 are ignored, matching the writer's cut.
        return new Notice(BinaryPrimitives.ReadUInt16LittleEndian(bytes), (NoticeReason)bytes[2], msg);
    }
}
