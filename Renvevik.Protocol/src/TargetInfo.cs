using MessagePack;

namespace Renvevik.Protocol;

/// <summary>
/// The selected target's detail, nested inside <see cref="Snapshot"/>.
/// Wire keys: TARGETOFTARGET 0, AURAS 1.
/// </summary>
[MessagePackObject]
public sealed class TargetInfo
{
    /// <summary>The selected target's own target (wire key 0); -1 = none.</summary>
    [Key(0)] public int TargetOfTarget { get; set; }

    /// <summary>The target's aura list (wire key 1).</summary>
    [Key(1)] public WireAura[] Auras { get; set; } = [];
}
