namespace Renvevik.Sim;

/// <summary>
/// The challenged player's answer to a pending duel. `Accept` false = refused.
/// </summary>
public sealed record AnswerDuelAction(int EntityId, uint Number, bool Accept)
    : SimAction(EntityId, Number);

/// <summary>
/// Yield/surrender: the named player concedes their own duel to its opponent.
/// </summary>
public sealed record YieldDuelAction(int EntityId, uint Number) : SimAction(EntityId, Number);

/// <summary>
/// Attempt to toggle the named player's PvP flag (true = flagged). The HOST
/// is authoritative and may refuse the request.
/// </summary>
public sealed record SetPvpAction(int EntityId, uint Number, bool On)
    : SimAction(EntityId, Number);
