namespace Renvevik.Sim;

/// <summary>
/// Codes start at 1, so 0 is left free for no failure.
/// </summary>
public enum NpcFailure : byte
{
    NotThere = 1,
    TooFar,
    Dead,
    WrongClass,
    NotTaught,
    AlreadyKnown,
    NeedPreviousRank,
    LevelTooLow,
    NotEnoughMoney,
    BagsFull,
    NothingThere,
    CantSell,
    /// <summary>The sale could not be banked; nothing was taken.</summary>
    PurseFull,
}

/// <summary>Where an ability stands for a player at a trainer.</summary>
public enum TrainingState : byte
{
    Known = 1,
    Learnable,
    Later,
}
