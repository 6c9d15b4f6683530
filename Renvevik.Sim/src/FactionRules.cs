namespace Renvevik.Sim;

/// <summary>
/// Who may fight whom. Deliberately free of assets, zones and config, so the same answers can be
/// drawn on a client as the server gives them. Faction 0 is Neutral.
/// </summary>
public static class FactionRules
{
    /// <summary>True when two faction ids are enemies. Neutral is nobody's enemy.</summary>
    public static bool Opposing(int a, int b)
    {
        // Neutral on either side ends it here, so two Neutrals are not enemies even though their
        // ids match.
        if (a == 0 || b == 0)
        {
            return false;
        }

        return a != b;
    }

    /// <summary>
    /// May one player attack another directly. PvP realms fight freely; everywhere else a player is
    /// only fair game once they have flagged.
    /// </summary>
    public static bool PlayerMayAttackPlayer(RealmType realm, int attacker, int target, bool targetFlagged)
    {
        // Same faction never passes Opposing, so flagging never opens a player to their own side.
        return Opposing(attacker, target) && (realm == RealmType.PvP || targetFlagged);
    }

    /// <summary>May a player attack this mob. Faction 0 is a mob nobody owns yet, and fair game.</summary>
    public static bool PlayerMayAttackMob(int player, int mob)
    {
        // An unowned mob is open to everyone, including Neutral players.
        return mob == 0 || Opposing(player, mob);
    }

    /// <summary>May a mob attack this player. Faction 0 is only what is not yet assigned.</summary>
    public static bool MobMayAttackPlayer(RealmType realm, int mob, int player, bool playerFlagged)
    {
        // An unassigned mob attacks anyone, Neutral players and players of every faction alike.
        if (mob == 0)
        {
            return true;
        }

        // An owned mob follows the player rules, so on a PvE realm it leaves an unflagged enemy
        // alone.
        return PlayerMayAttackPlayer(realm, mob, player, playerFlagged);
    }

    /// <summary>Only your own faction answers your call to help, so there is nobody to recruit against you.</summary>
    public static bool MayHelp(int helper, int helped)
    {
        // Neutral helps Neutral here, since 0 equals 0 and Opposing is not consulted.
        return helper == helped;
    }

    /// <summary>Whether one player wears the PvP badge. Only PvE realms flag, by toggle or for a while.</summary>
    public static bool IsFlagged(RealmType realm, bool toggle, long flagUntilTick, long tick)
    {
        // A PvP realm never reports a flag; there the realm rule alone decides attacks. The timed
        // flag ends on the tick equal to flagUntilTick.
        return realm == RealmType.PvE && (toggle || tick < flagUntilTick);
    }

    /// <summary>How you stand toward something else, as the client draws it and the server decides it.</summary>
    public static FactionRelation RelationOf(
        RealmType realm,
        int self,
        EntityKind kind,
        int other,
        bool otherFlagged,
        bool otherIsCompanion = false)
    {
        // Npcs are Neutral to everyone, whatever faction they carry.
        if (self == 0 || other == 0 || kind == EntityKind.Npc)
        {
            return FactionRelation.Neutral;
        }

        if (self == other)
        {
            return FactionRelation.Friendly;
        }

        if (kind == EntityKind.Mob)
        {
            // A companion mob of another faction is drawn as protected rather than hostile,
            // regardless of realm or flag.
            return otherIsCompanion ? FactionRelation.OpposingProtected : FactionRelation.Hostile;
        }

        // Another faction's player is hostile only when the attack rule allows it, so an unflagged
        // one on PvE is protected.
        return PlayerMayAttackPlayer(realm, self, other, otherFlagged)
            ? FactionRelation.Hostile
            : FactionRelation.OpposingProtected;
    }
}
