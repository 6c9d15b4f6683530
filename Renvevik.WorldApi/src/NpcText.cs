namespace Renvevik.WorldApi;

using Renvevik.Sim;

/// <summary>The words of the NPC windows: a refused request, and whether a new level brought new training.</summary>
public static class NpcText
{
    /// <summary>What a refused vendor or trainer request says to the player.</summary>
    public static string Refusal(NpcFailure reason) => reason switch
    {
        NpcFailure.NotThere => "There is nobody there to talk to.",
        NpcFailure.TooFar => "You are too far away.",
        NpcFailure.Dead => "You can't do that while you are dead.",
        NpcFailure.WrongClass => "I can't teach you.",
        NpcFailure.NotTaught => "That isn't taught here.",
        NpcFailure.AlreadyKnown => "You already know that.",
        NpcFailure.NeedPreviousRank => "Learn the rank before it first.",
        NpcFailure.LevelTooLow => "Your level is too low for that.",
        NpcFailure.NotEnoughMoney => "You don't have enough money.",
        NpcFailure.BagsFull => "Your bags are full.",
        NpcFailure.NothingThere => "That isn't on offer.",
        NpcFailure.CantSell => "You can't sell that.",
        NpcFailure.PurseFull => "Your purse can't hold any more money.",
        _ => string.Empty,
    };

    /// <summary>True when the training rows hold a rank that opens at <paramref name="level"/> and can be learned.</summary>
    public static bool NewAt(IReadOnlyList<TrainingRow> training, int level)
        => training.Any(row => row.Level == level && row.State == TrainingState.Learnable);
}
