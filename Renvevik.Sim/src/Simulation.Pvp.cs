namespace Renvevik.Sim;
public sealed partial class Simulation
{
    /// <summary>True if a player's PvP switch is on, after any rules interference (faq #70/#71).</summary>
    private bool IsPvpFlagged(Entity e) =>
        e.Kind is EntityKind.Player
        && FactionRules.IsFlagged(Rules.RealmType, e.PvpToggle, e.PvpFlagUntilTick, Now);

    /// <summary>An offensive act: flag the player — turn its PvP on and refresh its timer (faq #70/#71).</summary>
    private void FlagForPvp(Entity player)
    {
        if (Rules.RealmType is not RealmType.PvE) return;
        // The addition is unchecked, so a very large flag duration wraps instead of throwing.
        player.PvpFlagUntilTick = unchecked(Now + Content.Player.PvpFlagTicks);
    }

    /// <summary>
    /// Called before damage lands: if it counts — a player is hurting another, friend to foe, no
    /// duel between them — flag <paramref name="attacker"/> for PvP (faq #219).
    /// </summary>
    private void PvpHarm(Entity attacker, Entity victim)
    {
        // A companion's harm counts as its owner's; a companion with no owner flags no one.
        if (attacker.IsCompanion)
        {
            var owner = OwnerOf(attacker);
            if (owner is null) return;
            attacker = owner;
        }
        // Duel opponents are never flagged for hitting each other, and harming an NPC never flags
        // the attacker.
        if (attacker.Kind is not EntityKind.Player || victim.Kind is EntityKind.Npc || attacker == victim
            || !FactionRules.Opposing(attacker.Faction, victim.Faction) || AreDuelOpponents(attacker, victim))
            return;
        FlagForPvp(attacker);
    }

    /// <summary>A helpful act (a heal, a bless, a goodwill cast): flag whoever is PvP-flagged (faq #70/#71).</summary>
    private void PvpHelp(Entity? helper, Entity helped)
    {
        // Helping yourself, helping a non-player, or helping an unflagged player never flags the
        // helper.
        if (helper is null || helper == helped || helper.Kind is not EntityKind.Player
            || helped.Kind is not EntityKind.Player || !IsPvpFlagged(helped)) return;
        FlagForPvp(helper);
    }

    /// <summary>Toggles a player's PvP switch. A no-op except on PvE realms — elsewhere it's just on (faq #70).</summary>
    private void SetPvp(Entity player, SetPvpAction set)
    {
        if (Rules.RealmType is not RealmType.PvE || player.PvpToggle == set.On) return;
        player.PvpToggle = set.On;
        if (!set.On) FlagForPvp(player);              // toggling off flags you for the five minutes (faq #70)
    }

    /// <summary>True if <paramref name="victim"/> was a player slain by one — no material prize deserves that (faq #79).</summary>
    private bool IsPvpKill(Entity victim, int killerId) =>
        victim.Kind is EntityKind.Player
        && killerId is not 0 && _entities.TryGetValue(killerId, out var killerEntity)
        && ActorOf(killerEntity) is { Kind: EntityKind.Player } killer
        && FactionRules.Opposing(killer.Faction, victim.Faction);

    /// <summary>Sets a player's faction (content-named) — the raid table's faction set.</summary>
    private (int, string?) SetFaction(SetFactionCommand command)
    {
        if (!TryGetPlayerOrReject(command.EntityId, out var entity, out var reject)) return (command.EntityId, reject);
        var number = Content.FactionNumber(command.FactionId);
        // A null faction id clears the faction; a named faction that is not found is refused, so
        // the player's faction is left as it was.
        if (command.FactionId is not null && number is 0)
            return (command.EntityId, $"No faction '{command.FactionId}'.");
        entity.Faction = number;
        return (command.EntityId, null);
    }

    /// <summary>Sets the realm's PvP posture — PvE / PvP-open (raid table).</summary>
    private (int, string?) SetRealmType(SetRealmTypeCommand command)
    {
        if (command.RealmType is not RealmType.PvE and not RealmType.PvP)
            return (0, $"Unknown realm type {(int)command.RealmType}.");
        Rules = Rules with { RealmType = command.RealmType };
        return (0, null);
    }
}
