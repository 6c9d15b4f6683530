namespace Renvevik.Sim;

/// <summary>
/// The rules of one instance of the world. An operator picks this per realm in config, because who
/// may fight and where people start are choices about a server, not about some of its players.
/// </summary>
public sealed record WorldRules(RealmType RealmType, bool FactionStarts = true)
{
    /// <summary>
    /// The calm realm, with faction starts on; players there fight only once flagged.
    /// </summary>
    public static WorldRules PvE { get; } = new(RealmType.PvE);

    public static WorldRules PvP { get; } = new(RealmType.PvP);
}
