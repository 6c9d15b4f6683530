using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renvevik.Content.Typed;

// Record DTOs that mirror the JSON shape the content catalog ships.

/// <summary>One regenerating resource track.</summary>
public sealed record ResourceDto
{
    /// <summary>The itemized resource name ("energy", "runic", "mana", ...).</summary>
    public required string Name { get; init; }

    /// <summary>Bar cap at the defining level.</summary>
    public required int Max { get; init; }

    /// <summary>Value at fight start.</summary>
    public required int Start { get; init; }

    /// <summary>Points gained per landed auto-attack hit.</summary>
    public required int PerAutoAttackHit { get; init; }

    /// <summary>Points gained per hit taken.</summary>
    public required int PerHitTaken { get; init; }

    /// <summary>Flat decay per second while out of combat.</summary>
    public required int OutOfCombatDecayPerSecond { get; init; }

    /// <summary>Wits scaling: max bonus per Wits point; absent = 0.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int MaxPerWits { get; init; }

    /// <summary>Percent of max regenerated per second; absent = 0.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int RegenPercentPerSecond { get; init; }

    /// <summary>Whether combat starts with the bar full; default false.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool StartsFull { get; init; }

    /// <summary>Current points regenerated per second; absent = 0.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int RegenPerSecond { get; init; }

    /// <summary>Ticks before the fast regen rate takes over; absent = 0.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int FastRegenAfterTicks { get; init; }

    /// <summary>Fast regen rate in percent; absent = 0.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int FastRegenPercent { get; init; }

    /// <summary>Per-mille regenerated per second; absent = 0.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int RegenPermillePerSecond { get; init; }
}

/// <summary>One ability granted by a class.</summary>
public sealed record ClassAbilityDto
{
    /// <summary>An Ability id from the catalog's abilities.</summary>
    public required string Ability { get; init; }

    /// <summary>Character level to grant it at.</summary>
    public required int Level { get; init; }

    /// <summary>Action bar slot (1-based).</summary>
    public required int Slot { get; init; }
}

/// <summary>An itemized ability definition, addressable by id.</summary>
public sealed record AbilityDto
{
    /// <summary>The catalog-unique id ClassAbilityDto entries and templates reference.</summary>
    public required string Id { get; init; }

    /// <summary>Display name.</summary>
    public required string Name { get; init; }

    /// <summary>What the ability targets.</summary>
    public required string Target { get; init; }

    /// <summary>Minimum range in meters; absent = 0.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public float MinRange { get; init; }

    /// <summary>Maximum range in meters.</summary>
    public required float Range { get; init; }

    /// <summary>Resource points per cast.</summary>
    public required int Cost { get; init; }

    /// <summary>Extra resource points when the target's health is at or below TargetHealthBelowPercent; absent = 0.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int ExtraCost { get; init; }

    /// <summary>The health gate for ExtraCost. Absent = 0 = no gate.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int TargetHealthBelowPercent { get; init; }

    /// <summary>Ticks before this ability may fire again.</summary>
    public required int CooldownTicks { get; init; }

    /// <summary>Whether the ability triggers the global cooldown.</summary>
    public required bool TriggersGlobalCooldown { get; init; }

    /// <summary>Ticks the cast takes; 0 is an instant-cast ability.</summary>
    public required int CastTicks { get; init; }

    /// <summary>Usable only out of combat; absent = false.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool OutOfCombatOnly { get; init; }

    /// <summary>Lockout ticks applied to the target by this cast; absent = 0.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int TargetLockoutTicks { get; init; }

    /// <summary>Percent more damage taken while casting; absent = 0.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int CastDamageTakenPercent { get; init; }

    /// <summary>The step list, run in order when the ability fires.</summary>
    public required IReadOnlyList<AbilityEffectDto> Effects { get; init; }

    /// <summary>Per-rank overrides; absent = none.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public IReadOnlyList<AbilityRankDto>? Ranks { get; init; }
}
