using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>Duels: the current duel, challenging, answering and yielding.</summary>
public interface IDuels
{
    DuelView? Duel { get; }

    void ChallengeToDuel(int playerId);

    void AnswerDuel(bool accept);

    void YieldDuel();
}

/// <summary>Factions and PvP: the realm type, the player's faction, relations to entities and the PvP flag.</summary>
public interface IFactions
{
    RealmType RealmType { get; }

    int Faction { get; }

    /// <summary>
    /// Keyed by entity id, so it can be asked for any entity, not only the target.
    /// </summary>
    FactionRelation RelationOf(int entityId);

    bool PvpToggle { get; }

    bool IsPvpFlagged { get; }

    /// <summary>
    /// The PvP flag's remaining time is given both in ticks and in seconds.
    /// </summary>
    int PvpFlagTicksLeft { get; }

    int PvpFlagSeconds { get; }

    void SetPvp(bool on);
}
