using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// World &amp; Sim API, ability surface: the filled action bar, the authored layout (<see cref="BarLayout"/>),
/// activation (<see cref="UseAbility"/>/<see cref="MoveAbility"/>/<see cref="SetBarLayout"/>), the
/// <see cref="GlobalCooldown"/>, the refusal record, the spellbook and the unplaced abilities.
/// </summary>
public interface IAbilities
{
    /// <summary>The bar's slots in display order.</summary>
    IReadOnlyList<ActionSlot> ActionBar { get; }

    /// <summary>The authored layout itself — the format <see cref="SetBarLayout"/> writes.</summary>
    IReadOnlyList<string> BarLayout { get; }

    /// <summary>The local player's bar resource, for the Resource Bar; <c>null</c> with no local player.</summary>
    ResourceView? Resource { get; }

    /// <summary>The <i>global</i> cooldown.</summary>
    Sweep GlobalCooldown { get; }

    /// <summary>The character's sim-clock reading (seconds) as of the last snapshot.</summary>
    double AbilityClock { get; }

    /// <summary>The latest ability refusal, for the HUD's refusal text; null until one occurs.</summary>
    AbilityRefusal? LastRefusal { get; }

    /// <summary>
    /// No return value; a refusal shows up on LastRefusal instead.
    /// </summary>
    void UseAbility(int key);

    /// <summary>
    /// Unlike UseAbility, the outcome comes back directly as a bool.
    /// </summary>
    bool MoveAbility(int from, int to);

    /// <summary>
    /// The layout must be in the same format BarLayout reads, so a value read there can be written
    /// back.
    /// </summary>
    void SetBarLayout(IReadOnlyList<string> layout);

    /// <summary>The character's learned abilities, for the Spellbook panel.</summary>
    IReadOnlyList<SpellbookEntry> Spellbook { get; }

    /// <summary>Places an ability on a bar slot; returns whether it was placed.</summary>
    bool PlaceAbility(int abilityNumber, int slot);

    /// <summary>Learned abilities with no key on the bar.</summary>
    IReadOnlyList<UnplacedAbility> Unplaced { get; }
}
