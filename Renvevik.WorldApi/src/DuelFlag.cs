namespace Renvevik.WorldApi;

using Renvevik.Sim;

/// <summary>
/// The target of the arena flag (layout v23), world to viewer on
/// <c>S_DUEL_FLAG</c>: who challenged whom and where the flag rose. A duel-flag
/// ward is unselectable and untargetable, so this message is how a client
/// renders the zone at all.
/// </summary>
public readonly record struct DuelFlag(
    int ChallengerId,
    int TargetId,
    GroundPoint Position)
{
    /// <summary>True when this client belongs to the duel this is for.</summary>
    public bool Involves(int id) => id != 0 && (id == ChallengerId || id == TargetId);
}
