using MessagePack;
using Renvevik.Sim;

namespace Renvevik.Protocol;

/// <summary>
/// One occupied inventory slot.
/// </summary>
[MessagePackObject]
public sealed class WireItemSlot
{
    /// <summary>The slot's area (wire key 0).</summary>
    [Key(0)] public InventoryArea Area { get; set; }

    /// <summary>The slot's index (wire key 1).</summary>
    [Key(1)] public int Index { get; set; }

    /// <summary>Catalog number (wire key 2).</summary>
    [Key(2)] public int Item { get; set; }

    /// <summary>Stack count (wire key 3).</summary>
    [Key(3)] public int Count { get; set; }
}
