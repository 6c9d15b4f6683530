namespace Renvevik.Sim;

/// <summary>
/// One player's input for one tick: who sends it, its sequence number, the quantized move
/// direction and facing (<see cref="InputQuantizer"/>), the held buttons and the chosen target.
/// </summary>
public readonly record struct SimInput(
    int EntityId,
    uint Sequence,
    byte MoveDir,
    ushort Facing,
    InputFlags Flags,
    int TargetId)
{
    /// <summary>A later sequence number beats an earlier one, across the wrap of the counter.</summary>
    public bool Beats(in SimInput other) => unchecked((int)(Sequence - other.Sequence)) > 0;
}
