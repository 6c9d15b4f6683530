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
        LootFailure.NoLoot => "There is no loot there for you.",
        LootFailure.TooFar => "You are too far away.",
        LootFailure.Dead => "You can't loot while you are dead.",
        LootFailure.BagsFull => "Your bags are full.",
        LootFailure.AlreadyTaken => "That's already been taken.",
        LootFailure.PurseFull => "Your purse can't hold any more money.",
        _ => string.Empty,
    };
}
