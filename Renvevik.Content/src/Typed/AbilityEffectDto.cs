/*
 * Holds one ability effect in the shape System.Text.Json reads and writes. Kind is the only
 * required property; every other one is optional and is dropped from the output whenever it equals
 * its type's default. OnArrival nests further effects of this same record.
 */
using System.Text.Json.Serialization;

namespace Renvevik.Content.Typed;

/// <summary>
/// One effect of an ability, as the content file writes it: <see cref="Kind"/> names the effect
/// (weaponDamage, flatDamage, heal, applyAura, area, move, …) and only the fields that kind reads
/// are set. A number is unset at 0, a string or list at null, a flag at false; unset fields are
/// left out when saving.
/// </summary>
public sealed record AbilityEffectDto
{
    /// <summary>
    /// This is marked required, so the serializer rejects an object that lacks it, and C# code that
    /// builds one must set it in the initializer.
    /// </summary>
    public required string Kind { get; init; }

    /// <summary>
    /// For a string the skipped value is null only; any non-null text, however short, is written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Aura { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Stat { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Shape { get; init; }

    /// <summary>
    /// Reading a file that omits a number leaves it at 0, the same value that made the writer omit
    /// it, so a save and load round trip keeps every field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Angle { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public float Radius { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int MaxTargets { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int DurationTicks { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int PeriodTicks { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public float Multiplier { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Bonus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int PerExtra { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Min { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Max { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Amount { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Percent { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Ticks { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public float Wits { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Ability { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Companion { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Command { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Stance { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Motion { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public float Speed { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public float MaxDistance { get; init; }

    /// <summary>
    /// A false flag is left out, so only true flags show in a saved file.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool StopAtReach { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public float StopDistance { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool NeedsClearPath { get; init; }

    /// <summary>
    /// Null is dropped, but an empty list is not the default and is written as []. Record equality
    /// compares this list by reference, so two effects with equal nested lists still differ.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public IReadOnlyList<AbilityEffectDto>? OnArrival { get; init; }
}
