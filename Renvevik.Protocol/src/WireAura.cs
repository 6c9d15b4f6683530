using MessagePack;
using Renvevik.Sim;

namespace Renvevik.Protocol;

/// <summary>
/// One aura on the wire, nested per entity. Wire keys: KEY 0, KIND 1, REMAINING_TICKS 2,
/// SOURCE 3, VALUE 4, HARMFUL 5, STAT 6.
/// </summary>
[MessagePackObject]
public sealed class WireAura
{
    /// <summary>The aura's stacking key (wire key 0).</summary>
    [Key(0)] public int Key { get; set; }
    /// <summary>The aura's behavior kind (wire key 1).</summary>
    [Key(1)] public AuraKind Kind { get; set; }
    /// <summary>Ticks left on the aura's remaining duration (wire key 2).</summary>
    [Key(2)] public int TicksLeft { get; set; }
    /// <summary>The caster's id (wire key 3).</summary>
    [Key(3)] public int SourceId { get; set; }
    /// <summary>The kind-specific value (wire key 4).</summary>
    [Key(4)] public int Value { get; set; }
    /// <summary>True for a harmful aura (wire key 5).</summary>
    [Key(5)] public bool Harmful { get; set; }
    /// <summary>The <see cref="AuraStat"/> a stat aura acts on (wire key 6); irrelevant to other kinds.</summary>
    [Key(6)] public AuraStat Stat { get; set; }
}
