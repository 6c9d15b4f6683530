namespace Renvevik.WorldApi;

using Renvevik.Sim;

/// <summary>
/// The words a client draws the loot window with: what a failed claim is said
/// as.
/// </summary>
public static class LootText
{
    /// <summary>What a refused claim says: the tooltip of its cursor, or the line chat gets for a remote take.</summary>
    public static string Refusal(LootFailure reason) => reason switch
    {
        LootFailure.NothingThere => "There is no loot there for you.",
        LootFailure.OutOfRange => "You are too far away.",
        LootFailure.Dead => "You can't loot while you are dead.",
        LootFailure.NotEmpty => "Your bags are full.",
        LootFailure.Empty => "That's already been taken.",
        LootFailure.MoneyFull => "Your purse can't hold any more money.",
        _ => string.Empty,
    };
}
