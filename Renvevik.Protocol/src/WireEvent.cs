using MessagePack;
using Renvevik.Sim;

namespace Renvevik.Protocol;

/// <summary>
/// One timeline event, wire form: hits, aura applications and removals, cast outcomes and
/// item notices — the display fields only.
/// </summary>
[MessagePackObject]
public sealed class WireEvent
{
    /// <summary>The event's kind.</summary>
    [Key(0)] public SimEventKind Kind { get; set; }

    /// <summary>Resolved server-side; 0 = none.</summary>
    [Key(1)] public int SourceId { get; set; }

    /// <summary>The event's target.</summary>
    /// <remarks>Resolved server-side; 0 = none.</remarks>
    [Key(2)] public int TargetId { get; set; }

    /// <summary>Hit amount, signed: negative = healing.</summary>
    [Key(3)] public int Amount { get; set; }

    /// <summary>Hit/aura flags.</summary>
    [Key(4)] public SimEventFlags Flags { get; set; }

    /// <summary>Ability id, where the kind carries one.</summary>
    [Key(5)] public int Ability { get; set; }

    /// <summary>Catalog item number, where the kind carries one.</summary>
    [Key(6)] public int Item { get; set; }

    /// <summary>Item reason, item-carrying kinds only: what to print beside the name (wire key 7).</summary>
    [Key(7)] public ItemReason Reason { get; set; }

    /// <summary>Quest number, where the kind carries one (wire key 8).</summary>
    [Key(8)] public int Quest { get; set; }
}
