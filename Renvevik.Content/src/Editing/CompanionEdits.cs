using System.Globalization;
using Renvevik.Content.Typed;
using Renvevik.Sim;

namespace Renvevik.Content.Editing;

/// <summary>
/// The pure logic of the companion screen: its starting values, its form, the order of its abilities, and the
/// numbers measured against the owner's own class at level. No file IO: the caller saves.
/// </summary>
public static class CompanionEdits
{
    /// <summary>One companion's file (<c>companions/&lt;id&gt;.json</c>); the id is the stub mob that wears it.</summary>
    public static string CompanionPath(string id) => "companions/" + id + ".json";

    /// <summary>The screen's starting point for a brand-new companion: two fifths of its owner's health and swing,
    /// a touch quicker than its owner, one per owner at a time.</summary>
    public static CompanionDto NewCompanion(string id, string name) => new()
    {
        Id = id,
        Name = name,
        HealthPercent = 40,
        DamagePercent = 40,
        SwingTimerTicks = 30,
        AttackRange = 2.5f,
        MoveSpeedPercent = 110,
        FollowDistance = 4f,
        LeashDistance = 30f,
        GuardPercent = 50,
        PvpDamagePercent = 60,
        ThreatPercent = 100,
        Limit = 1,
        LostWaitTicks = 1200
    };

    /// <summary>Every editable field of the companion form, in display order.</summary>
    public static IReadOnlyList<FormField<CompanionDto>> Fields { get; } =
    [
        ContentForms.LongTextField<CompanionDto>("name", "Name", 40, "Display name (the stub mob that names it on the wire takes it too).", c => c.Name, (c, v) => c with { Name = v }),
        ContentForms.IntField<CompanionDto>("healthPercent", "Health % of owner's", 1, 500, "Its maximum health, a percent of its owner's (plus the owner's companion-health talents).", c => c.HealthPercent, (c, v) => c with { HealthPercent = v }),
        ContentForms.IntField<CompanionDto>("damagePercent", "Damage % of owner's swing", 1, 500, "Its swing damage, a percent of its owner's weapon swing (plus companion-damage talents).", c => c.DamagePercent, (c, v) => c with { DamagePercent = v }),
        ContentForms.IntField<CompanionDto>("swingTimerTicks", "Swing timer (ticks)", 1, 400, "Ticks between its swings (20 ticks = 1 s).", c => c.SwingTimerTicks, (c, v) => c with { SwingTimerTicks = v }),
        ContentForms.FloatField<CompanionDto>("attackRange", "Attack range (m)", 0.5f, 10f, "Its reach.", c => c.AttackRange, (c, v) => c with { AttackRange = MathF.Round(v, 1) }),
        ContentForms.IntField<CompanionDto>("moveSpeedPercent", "Speed % of owner's", 50, 300, "Its speed, a percent of its owner's.", c => c.MoveSpeedPercent, (c, v) => c with { MoveSpeedPercent = v }),
        ContentForms.FloatField<CompanionDto>("followDistance", "Follow distance (m)", 1f, 30f, "It idles within this far of its owner and runs to it beyond.", c => c.FollowDistance, (c, v) => c with { FollowDistance = MathF.Round(v, 1) }),
        ContentForms.FloatField<CompanionDto>("leashDistance", "Leash distance (m)", 2f, 100f, "Beyond this from its owner it is put beside it; it never fights farther than this. Above the follow distance.", c => c.LeashDistance, (c, v) => c with { LeashDistance = MathF.Round(v, 1) }),
        ContentForms.IntField<CompanionDto>("guardPercent", "Guard % of owner's", 0, 500, "Its Guard, a percent of its owner's.", c => c.GuardPercent, (c, v) => c with { GuardPercent = v }),
        ContentForms.IntField<CompanionDto>("pvpDamagePercent", "Damage on players %", 0, 100, "The percent of its damage that lands on players (60 to start; the lab measures it).", c => c.PvpDamagePercent, (c, v) => c with { PvpDamagePercent = v }),
        ContentForms.IntField<CompanionDto>("threatPercent", "Threat %", 1, 1000, "The threat it causes, a percent of the usual (100: as a player's).", c => c.ThreatPercent, (c, v) => c with { ThreatPercent = v }),
        ContentForms.IntField<CompanionDto>("limit", "Limit per owner", 1, 20, "How many of this owner's followers may stand at once; a new one beyond that sends the oldest away.", c => c.Limit, (c, v) => c with { Limit = v }),
        ContentForms.IntField<CompanionDto>("lifetimeTicks", "Lifetime (ticks)", 0, 72000, "It goes after this long. 0 = until dismissed (left out of the file).", c => c.LifetimeTicks, (c, v) => c with { LifetimeTicks = v }),
        ContentForms.IntField<CompanionDto>("lostWaitTicks", "Wait after a fall (ticks)", 0, 72000, "After one falls, its owner may not call another for this long (20 ticks = 1 s).", c => c.LostWaitTicks, (c, v) => c with { LostWaitTicks = v })
    ];

    /// <summary>Add an owner's ability to the end of the set. The caller saves.</summary>
    public static CompanionDto AddAbility(CompanionDto companion, string abilityId)
    {
        ArgumentNullException.ThrowIfNull(companion);
        // A null set is read as empty; the id is appended as given, with no check for duplicates
        // or for a null id.
        return companion with { Abilities = [.. companion.Abilities ?? Array.Empty<string>(), abilityId] };
    }

    /// <summary>Remove the entry at the index (out of range: nothing). The order carries which attack the default
    /// is. The caller saves.</summary>
    public static CompanionDto RemoveAbility(CompanionDto companion, int index)
    {
        ArgumentNullException.ThrowIfNull(companion);
        var abilities = companion.Abilities;
        // A missing set or an index out of range gives back the same record, so a stale click does
        // nothing.
        if (abilities is null || index < 0 || index >= abilities.Count)
        {
            return companion;
        }
        // Only the position is dropped, so if the same ability appears twice the other copy stays.
        var kept = abilities.Where((_, i) => i != index).ToArray();
        // An empty set is stored as null rather than an empty array, matching the null that the
        // other edits read as no abilities.
        return companion with { Abilities = kept.Length == 0 ? null : kept };
    }

    /// <summary>Move the entry one step towards the front (by -1) or the back (by +1): which attack the companion
    /// uses when it has a choice; the front is its default. The caller saves.</summary>
    public static CompanionDto MoveAbility(CompanionDto companion, int index, int by)
    {
        ArgumentNullException.ThrowIfNull(companion);
        // Only the sign of the step counts: any negative step moves one place towards the front
        // and any positive one moves one place back; zero swaps the entry with itself.
        var j = index + Math.Sign(by);
        var abilities = companion.Abilities;
        // A move off either end, or from a bad index, returns the companion unchanged rather than
        // throwing.
        if (abilities is null || index < 0 || index >= abilities.Count || j < 0 || j >= abilities.Count)
        {
            return companion;
        }

        // The swap is done on a fresh array so the list the old record holds is left as it was.
        var reordered = abilities.ToArray();
        (reordered[index], reordered[j]) = (reordered[j], reordered[index]);
        return companion with { Abilities = reordered };
    }

    /// <summary>What this companion is worth against its owner at the given level, with no gear and no talents: the owner's
    /// health and swing, the companion's, and the rates; the number the size of a companion is measured by.</summary>
    public static string Preview(CompanionDto companion, ClassDto owner, PlayerDefaultsDto player, ProgressionDto progression, int level)
    {
        // Null inputs throw straight away rather than producing a partial text.
        ArgumentNullException.ThrowIfNull(companion);
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(progression);
        var maps = SimContentLoader.MapProgression(progression);
        // The level is pulled into 1 to the progression's maximum, and the clamped value is what
        // the text reports, not the level asked for.
        var clamped = Math.Clamp(level, 1, maps.MaxLevel);
        var mine = SimContentLoader.MapClass(owner).StatsAt(clamped);
        // The owner's brawn bonus is worked out against the player's swing timer and added to both
        // ends of the base damage, so the companion's percent scales the bonus too.
        var brawn = maps.Stats.BrawnBonus(mine, player.SwingTimerTicks);
        // Floored at 1 so the preview always shows a living owner even if the stats give zero or
        // less.
        var ownerHealth = Math.Max(1, maps.Stats.MaxHealth(mine));
        var ownerMin = player.DamageMin + brawn;
        var ownerMax = player.DamageMax + brawn;
        // The long cast keeps the product from overflowing int before the divide; e.g. 900 health
        // at 40 percent is 36000 / 100 = 360. Division truncates, and the floor of 1 keeps a tiny
        // owner from giving a zero-health companion.
        var health = Math.Max(1, (int)(ownerHealth * (long)companion.HealthPercent / 100));
        var min = Math.Max(1, (int)(ownerMin * (long)companion.DamagePercent / 100));
        // The top of the range is held at or above the bottom, so the floor of 1 on the minimum
        // can never leave max below min.
        var max = Math.Max(min, (int)(ownerMax * (long)companion.DamagePercent / 100));
        // Invariant culture keeps the numbers free of locale group separators whatever the
        // server's culture.
        return string.Create(CultureInfo.InvariantCulture,
            $"At level {clamped} for a {owner.Name} (no gear, no talents): the owner has {ownerHealth} health and swings " +
            $"{ownerMin}-{ownerMax}; {companion.Name} has {health} health and swings {min}-{max} every " +
            $"{companion.SwingTimerTicks} ticks.");
    }
}
