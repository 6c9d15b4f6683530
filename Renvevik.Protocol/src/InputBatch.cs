using MessagePack;

namespace Renvevik.Protocol;

/// <summary>Every locally produced command since the last acknowledged sequence.</summary>
[MessagePackObject]
public sealed class InputBatch
{
    /// <summary>The last snapshot tick this batch was authored against.</summary>
    [Key(0)] public long LastSnapshotTick { get; set; }
    /// <summary>The client's copy of the reset counter.</summary>
    [Key(1)] public int ResetCounter { get; set; }
    /// <summary>
    /// Commands since the last acknowledged sequence; defaults to empty, so a batch may carry no
    /// inputs.
    /// </summary>
    [Key(2)] public WireInput[] Inputs { get; set; } = [];
}
