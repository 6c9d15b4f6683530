using System.Collections.Frozen;
using Renvevik.Sim;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Renvevik.Content.Typed;

/// <summary>
/// A playable class definition with its stats, resource, abilities and starting items.
/// </summary>
public sealed record ClassDto()
{
    /// <summary>Gets the stable class identifier.</summary>
    public required string Id { get; init; }

    /// <summary>Gets the class display name.</summary>
    public required string Name { get; init; }

    /// <summary>Gets authored level-one stats in stat tenth fixed-point units.</summary>
    public required StatsDto BaseStats { get; init; }

    /// <summary>Gets authored stat gain in stat tenth fixed-point units per level.</summary>
    public required StatsDto GainTenthsPerLevel { get; init; }

    /// <summary>Gets the optional gain rate that applies from a later level.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public LaterGainDto? LaterGain { get; init; }

    /// <summary>Gets authored class-resource tuning.</summary>
    public required ResourceDto Resource { get; init; }

    /// <summary>Gets the abilities granted by this class.</summary>
    public required IReadOnlyList<ClassAbilityDto> Abilities { get; init; }

    /// <summary>Gets the authored starting items.</summary>
    public required IReadOnlyList<StartingItemDto> StartingItems { get; init; }
}

/// <summary>
/// A class gain rate active from a given level.
/// </summary>
public sealed record LaterGainDto()
{
    /// <summary>Gets the first level whose gains use this rate.</summary>
    public required int FromLevel { get; init; }

    /// <summary>Gets stat gain in stat tenth fixed-point units per level.</summary>
    public required StatsDto GainTenthsPerLevel { get; init; }
}

/// <summary>
/// One quantity of an item supplied by a class loadout.
/// </summary>
public sealed record StartingItemDto()
{
    /// <summary>Gets the stable item identifier.</summary>
    public required string Item { get; init; }

    /// <summary>Gets the quantity supplied.</summary>
    public required int Count { get; init; }
}

/// <summary>
/// An item definition.
/// </summary>
public sealed record ItemDto()
{
    /// <summary>Gets the stable item identifier.</summary>
    public required string Id { get; init; }

    /// <summary>Gets the item display name.</summary>
    public required string Name { get; init; }

    /// <summary>Gets the quality category.</summary>
    public required string Quality { get; init; }

    /// <summary>Gets the item kind.</summary>
    public required string Kind { get; init; }

    /// <summary>Gets the equipment slot this item occupies when equipped; omitted for non-equipment items.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Slot { get; init; }

    /// <summary>Gets the minimum character level required to use this item.</summary>
    public required int RequiredLevel { get; init; }

    /// <summary>Gets class identifiers for class-restricted gear; omitted when this item is usable by every class.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public IReadOnlyList<string>? Classes { get; init; }

    /// <summary>Gets equipment bonuses in stat tenth fixed-point units; omitted when absent.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public StatsDto? Stats { get; init; }

    /// <summary>Gets equipment guard value; omitted when zero.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Guard { get; init; }

    /// <summary>Gets weapon combat data; omitted for non-weapon items.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public WeaponDto? Weapon { get; init; }

    /// <summary>Gets nested bag slot count; omitted when this item is not a bag.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int BagSize { get; init; }

    /// <summary>Gets the stack capacity where one inventory cell can hold multiple copies.</summary>
    public required int StackSize { get; init; }

    /// <summary>Gets the listed purchase price in coin.</summary>
    public required int BuyPrice { get; init; }
}

/// <summary>
/// Weapon combat data for an equippable weapon item.
/// </summary>
public sealed record WeaponDto()
{
    /// <summary>Gets the lower bound of the damage roll.</summary>
    public required int DamageMin { get; init; }

    /// <summary>Gets the upper bound of the damage roll.</summary>
    public required int DamageMax { get; init; }

    /// <summary>Gets the swing timer in fixed ticks.</summary>
    public required int SwingTimerTicks { get; init; }
}
