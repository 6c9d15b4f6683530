using MessagePack;
using Renvevik.Sim;

namespace Renvevik.Protocol;

/// <summary>
/// A duelist's live duel phase, carried on their <see cref="SelfState"/>.
/// Wire keys: PHASE 0, OPPONENT_ID 1, YOU_CHALLENGED 2, FLAG_X 3, FLAG_Z 4, PHASE_TICKS 5, OOB_TICKS 6.
/// </summary>
[MessagePackObject]
public sealed class WireDuel
{
    /// <summary>The duelist's live duel phase (wire key 0).</summary>
    [Key(0)] public DuelPhase Phase { get; set; }
    /// <summary>The opponent's id (wire key 1).</summary>
    [Key(1)] public int OpponentId { get; set; }
    /// <summary>True when this duelist sent the challenge (wire key 2).</summary>
    [Key(2)] public bool YouChallenged { get; set; }
    /// <summary>The duel's flag X coordinate (wire key 3).</summary>
    [Key(3)] public float FlagX { get; set; }
    /// <summary>The duel's flag Z coordinate (wire key 4).</summary>
    [Key(4)] public float FlagZ { get; set; }
    /// <summary>Ticks left of the current phase (wire key 5).</summary>
    [Key(5)] public int PhaseTicksLeft { get; set; }
    /// <summary>Ticks left on the out-of-bounds clock (wire key 6).</summary>
    [Key(6)] public int OutOfBoundsTicksLeft { get; set; }
}
