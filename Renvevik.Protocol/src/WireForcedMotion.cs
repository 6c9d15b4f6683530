using MessagePack;
using Renvevik.Sim;

namespace Renvevik.Protocol;

/// <summary>
/// An authored momentum lane, sent only while a lane is alive. Wire
/// keys: KIND 0, TARGET_ID 1, SPEED 2, STOP 3, RANGE 4, TICKS 5, CLEAR_PATH 6.
/// </summary>
[MessagePackObject]
public sealed class WireForcedMotion
{
    /// <summary>
    /// Keys are positional on the wire and must match the summary's numbering; renumbering breaks
    /// decoding against peers still sending the old layout.
    /// </summary>
    [Key(0)] public ForcedMotionKind Kind { get; set; }
    [Key(1)] public int TargetId { get; set; }
    [Key(2)] public float Speed { get; set; }
    [Key(3)] public float StopDistance { get; set; }
    [Key(4)] public float MaxRange { get; set; }
    [Key(5)] public int TicksLeft { get; set; }
    [Key(6)] public bool NeedsClearPath { get; set; }
}
