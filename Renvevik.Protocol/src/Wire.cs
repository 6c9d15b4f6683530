using MessagePack;
using MessagePack.Formatters;
using Renvevik.Sim;
using System;
using System.Buffers;

namespace Renvevik.Protocol;

/// <summary>server → client: the player's own <see cref="PlayerInventory"/>. Full snapshot.</summary>
[MessagePackObject]
public sealed class WireInventory
{
    /// <summary>
    /// Changing a key number or reusing an old one breaks every peer that was built with the former
    /// layout.
    /// </summary>
    [Key(0)]
    public bool Full { get; set; }
    [Key(1)]
    public long Money { get; set; }
    [Key(2)]
    public WireItemSlot[] Slots { get; set; } = Array.Empty<WireItemSlot>();
}

/// <summary>server → client: entity id → name (PC/NPC/mob, owner name for pets).</summary>
[MessagePackObject]
public sealed class WireEntityName
{
    [Key(0)]
    public int Id { get; set; }
    [Key(1)]
    public string Name { get; set; } = "";
}

/// <summary>server → client: batch of <see cref="WireEntityName"/>.</summary>
[MessagePackObject]
public sealed class WireEntityNames
{
    [Key(0)]
    public WireEntityName[] Names { get; set; } = Array.Empty<WireEntityName>();
}

/// <summary>client → server: one or more actions applied in receive order.</summary>
[MessagePackObject]
public sealed class ActionBatch
{
    [Key(0)]
    public WireAction[] Actions { get; set; } = Array.Empty<WireAction>();
}

/// <summary>server → client: one loot-window slot.</summary>
[MessagePackObject]
public sealed class WireLootItem
{
    [Key(0)]
    public int Index { get; set; }
    [Key(1)]
    public int Item { get; set; }
    [Key(2)]
    public int Count { get; set; }
}

/// <summary>server → client: the open loot window's contents.</summary>
[MessagePackObject]
public sealed class WireLootWindow
{
    [Key(0)]
    public int Corpse { get; set; }
    /// <summary>
    /// Keys go by number, not by the order of declaration, so Items is still the third field on the
    /// wire, after Money.
    /// </summary>
    [Key(2)]
    public WireLootItem[] Items { get; set; } = Array.Empty<WireLootItem>();
    [Key(1)]
    public long Money { get; set; }
}

/// <summary>server → client: one buyback slot; <see cref="Price"/> is the cost to buy it back.</summary>
[MessagePackObject]
public sealed class WireBuybackEntry
{
    [Key(0)]
    public int Item { get; set; }
    [Key(1)]
    public int Count { get; set; }
    [Key(2)]
    public long Price { get; set; }
}

/// <summary>server → client: the open vendor window; only the per-player buyback list travels.</summary>
[MessagePackObject]
public sealed class WireVendorWindow
{
    [Key(0)]
    public int Npc { get; set; }
    [Key(1)]
    public WireBuybackEntry[] Buyback { get; set; } = Array.Empty<WireBuybackEntry>();
}

/// <summary>server → client: one held quest's per-objective running counts (in the quest's own
/// objective order). This is the wire echo of sim-local <see cref="PlayerQuest"/>.</summary>
[MessagePackObject]
public sealed class WireQuestEntry
{
    [Key(0)]
    public int Quest { get; set; }
    [Key(1)]
    public int[] Counts { get; set; } = Array.Empty<int>();
}

/// <summary>server → client: the player's own quest journal. Full snapshot.</summary>
[MessagePackObject]
public sealed class WireQuestLog
{
    [Key(0)]
    public bool Full { get; set; }
    /// <summary>Quests that left the log on this snapshot (abandon/turn-in).</summary>
    [Key(1)]
    public int[] Removed { get; set; } = Array.Empty<int>();
    [Key(2)]
    public WireQuestEntry[] Entries { get; set; } = Array.Empty<WireQuestEntry>();
    /// <summary>Quests ever completed.</summary>
    [Key(3)]
    public int[] Completed { get; set; } = Array.Empty<int>();
}

/// <summary>client → server: say/yell chat.</summary>
[MessagePackObject]
public sealed class WireSay
{
    [Key(0)]
    public string Text { get; set; } = "";
    [Key(1)]
    public bool Yell { get; set; }
}

/// <summary>client → server: one GM slash command as typed (e.g. "/ping"), leading slash included.</summary>
[MessagePackObject]
public sealed class WireGmCommand
{
    [Key(0)]
    public string Text { get; set; } = "";
}

/// <summary>server → client: one rendered chat line.</summary>
[MessagePackObject]
public sealed class WireChatLine
{
    [Key(0)]
    public int SpeakerId { get; set; }
    /// <summary>
    /// The enum travels as its underlying number, so renumbering ChatKind changes how existing
    /// peers read it.
    /// </summary>
    [Key(1)]
    public ChatKind Kind { get; set; }
    [Key(2)]
    public string Text { get; set; } = "";
}

/// <summary>MessagePack codec for the protocol, using <see cref="WireResolver"/> first.</summary>
public static class WireFormat
{
    /// <summary>Deserialization depth cap.</summary>
    public const int MaxDepth = 8;

    /// <summary>The options every server and client endpoint uses: <see cref="WireResolver"/> first,
    /// then MessagePack-CSharp's builtin resolver, untrusted-data security with
    /// <see cref="MaxDepth"/> nesting depth, no compression.</summary>
    public static readonly MessagePackSerializerOptions Options = MessagePackSerializerOptions.Standard
        .WithResolver(MessagePack.Resolvers.CompositeResolver.Create(WireResolver.Instance, MessagePack.Resolvers.BuiltinResolver.Instance))
        .WithSecurity(MessagePackSecurity.UntrustedData.WithMaximumObjectGraphDepth(MaxDepth))
        .WithCompression(MessagePackCompression.None);

    public static IFormatterResolver GeneratedResolver => WireResolver.Instance;

    /// <summary>One packet is the message type byte followed by the serialized message, with no
    /// stream-framing prefix.</summary>
    public static byte[] Write<T>(MessageType type, T message)
    {
        // 128 is only the starting capacity; the buffer grows as the message needs it.
        var writer = new ArrayBufferWriter<byte>(128);
        // The tag goes in by hand ahead of the serializer's output, which makes the packet layout
        // one tag byte and then exactly one MessagePack object.
        writer.GetSpan(1)[0] = (byte)type;
        writer.Advance(1);
        MessagePackSerializer.Serialize(writer, message, Options);
        return writer.WrittenSpan.ToArray();
    }

    public static bool TryPeekType(ReadOnlySpan<byte> packet, out MessageType type)
    {
        // With an empty packet the type falls back to 0, so the out value is always set; the
        // length test on the next line still makes the call fail.
        type = (MessageType)(packet.Length > 0 ? packet[0] : (byte)0);
        // A packet needs at least one body byte after the type tag, and the tag must be a named
        // MessageType, so unknown tags are refused before any deserializing.
        return packet.Length > 1 && Enum.IsDefined(type);
    }

    /// <summary>Validates the packet framing, its message type, body cap, and deserializer bounds.
    /// Any failure means the caller should treat the connection as misbehaving.</summary>
    public static bool TryRead<T>(ReadOnlyMemory<byte> packet,
        MessageType expected, int maxBytes, out T value, out string error)
        where T : class
    {
        value = null!;
        // The size check runs before the type peek, so an oversized packet is refused without
        // reading any of it.
        if (packet.Length > maxBytes) { error = $"packet too large ({packet.Length} > {maxBytes} bytes)"; return false; }
        if (!TryPeekType(packet.Span, out var type) || type != expected) { error = "unexpected message type"; return false; }
        // The body after the type byte is held to the same cap as the whole packet, so a body of
        // maxBytes can never come from a packet that passed the first check.
        return TryReadBody(packet[1..], maxBytes, out value, out error);
    }

    /// <summary>Reads a message body (without the type byte), bounded by <paramref name="maxBytes"/>
    /// and rejected if any bytes follow the message.</summary>
    public static bool TryReadBody<T>(ReadOnlyMemory<byte> body, int maxBytes, out T value, out string error)
        where T : class
    {
        value = null!;
        if (body.Length == 0 || body.Length > maxBytes)
        { error = $"body size {body.Length} outside 1..{maxBytes} bytes"; return false; }
        try
        {
            // The depth cap and untrusted-data security in Options bound the nesting, so a deeply
            // nested body throws here rather than using up the stack.
            var message = MessagePackSerializer.Deserialize<T>(body, Options, out int bytesRead);
            // MessagePack stops after one object, so without this check a valid message followed
            // by extra bytes would be accepted and the extra bytes would be silently dropped.
            if (bytesRead != body.Length) { error = "trailing bytes after the message"; return false; }
            // A lone nil byte deserializes to null for a class type; callers rely on a true return
            // meaning value is not null.
            if (message == null) { error = "empty (nil) message"; return false; }
            value = message;
            error = null!;
            return true;
        }
        catch (MessagePackSerializationException e)
        { error = "malformed: " + (e.InnerException?.Message ?? e.Message); return false; }
    }
}
