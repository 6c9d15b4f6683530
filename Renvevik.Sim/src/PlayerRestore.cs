using System.Collections.Generic;

namespace Renvevik.Sim;

/// <summary>
/// All the data needed to recreate a player's avatar and resume play: where
/// they were, how much health, their XP progress, inventory, abilities,
/// quests, talents, faction and PvP state.
/// </summary>
public sealed record PlayerRestore(
    string ZoneId,
    GroundPoint Position,
    float Facing,
    int Health,
    bool Dead,
    string? ClassId = null,
    int Level = 1,
    int Xp = 0,
    int ShakenTicksLeft = 0,
    SavedInventory? Inventory = null,
    IReadOnlyList<SavedAbility>? Abilities = null,
    SavedQuests? Quests = null,
    SavedTalents? Talents = null,
    string? Faction = null,
    bool PvpToggle = false,
    int PvpFlagTicksLeft = 0,
    bool PvpDeath = false)
{
    /// <summary>Compares by value; the ability list is compared element by element.</summary>
    public bool Equals(PlayerRestore? other) =>
        other is not null
        && ZoneId == other.ZoneId
        && Position == other.Position
        && Facing.Equals(other.Facing)
        && Health == other.Health
        && Dead == other.Dead
        && ClassId == other.ClassId
        && Level == other.Level
        && Xp == other.Xp
        && ShakenTicksLeft == other.ShakenTicksLeft
        && Equals(Inventory, other.Inventory)
        && SameAbilities(Abilities, other.Abilities)
        && Equals(Quests, other.Quests)
        && Equals(Talents, other.Talents)
        && Faction == other.Faction
        && PvpToggle == other.PvpToggle
        && PvpFlagTicksLeft == other.PvpFlagTicksLeft
        && PvpDeath == other.PvpDeath;

    /// <summary>
    /// Uses only fields that Equals also compares, so equal snapshots always hash alike. Since
    /// &lt;&lt; binds tighter than ^, this is Level ^ (Xp &lt;&lt; 8) ^ Health.
    /// </summary>
    public override int GetHashCode() => Level ^ Xp << 8 ^ Health;

    private static bool SameAbilities(IReadOnlyList<SavedAbility>? first, IReadOnlyList<SavedAbility>? second)
    {
        // Two missing lists count as equal, but a missing list never equals a present one, even an
        // empty one.
        if (first is null || second is null)
            return first is null && second is null;
        // Order matters: the same abilities in a different order make the snapshots unequal.
        if (first.Count != second.Count)
            return false;
        for (int i = 0; i < first.Count; i++)
        {
            // Each pair is compared with the ability type's own equality, not by reference.
            if (first[i] != second[i])
                return false;
        }
        return true;
    }
}

/// <summary>
/// A character's persisted inventory: a handful of filled slots, a purse, and
/// whether the free starter kit has already been granted.
/// </summary>
public sealed record SavedInventory(
    IReadOnlyList<SavedItem> Items,
    long Money,
    bool StarterKitGiven)
{
    /// <summary>Compares by value; the item list is compared element by element.</summary>
    public bool Equals(SavedInventory? other)
    {
        // Items must not be null on either side, because Count is read without a check.
        if (other is null || Money != other.Money || StarterKitGiven != other.StarterKitGiven || Items.Count != other.Items.Count)
            return false;
        // Slots are compared in list order, so a reordered bag counts as a different inventory.
        for (int i = 0; i < Items.Count; i++)
        {
            if (Items[i] != other.Items[i])
                return false;
        }
        return true;
    }

    /// <summary>
    /// The cast keeps only the low 32 bits of Money, which is enough for a hash because Equals
    /// still compares the full value.
    /// </summary>
    public override int GetHashCode() => (int)Money ^ Items.Count;
}

/// <summary>One filled inventory slot as it persists.</summary>
public readonly record struct SavedItem(ItemSlot Slot, string ItemId, int Count);
