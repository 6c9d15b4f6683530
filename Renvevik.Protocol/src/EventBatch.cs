using MessagePack;

namespace Renvevik.Protocol;

/// <summary>
/// The event channel's message: one tick's events.
/// </summary>
[MessagePackObject]
public sealed class EventBatch
{
    /// <summary>The tick the events were produced on (wire key 0).</summary>
    [Key(0)] public long Tick { get; set; }

    /// <summary>The tick's events (wire key 1).</summary>
    [Key(1)] public WireEvent[] Events { get; set; } = [];
}
