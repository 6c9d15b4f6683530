using MessagePack;
using Renvevik.Sim;

namespace Renvevik.Protocol;

/// <summary>
/// One packed input command.
/// </summary>
/// <remarks><see cref="Sequence"/> numbers commands so the predictor replays only the
/// unacknowledged tail.</remarks>
[MessagePackObject]
public sealed class WireInput
{
    /// <summary>Client dispatch number (largest = latest).</summary>
    [Key(0)] public uint Sequence { get; set; }
    /// <summary>The movement direction byte.</summary>
    [Key(1)] public byte MoveDir { get; set; }
    /// <summary>Client facing hint in the normalized u16 yaw-grid fraction.</summary>
    [Key(2)] public ushort Facing { get; set; }
    /// <summary>Control toggles.</summary>
    [Key(3)] public InputFlags Flags { get; set; }
    /// <summary>Target selection; -1 deselects.</summary>
    [Key(4)] public int TargetId { get; set; }
}
