using System;
using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// An ability learned while every action-bar slot was full: it's in the
/// spell book but not on the bar. <see cref="ChatLine"/> is how the client
/// tells you to move it in.
/// </summary>
public readonly record struct UnplacedAbility(int Number, string Name, int Serial)
{
    /// <summary>
    /// The name is inserted as given, so an empty Name still yields a sentence, just with a gap.
    /// </summary>
    public string ChatLine => $"You learned {Name}, but every action-bar slot is full: drag it from the spellbook (P) onto a slot.";
}

/// <summary>One entry of the spell book.</summary>
public readonly record struct SpellbookEntry(int Number, AbilityDef Ability, int Rank, int RankCount, int Slot);

/// <summary>A cooldown as { start, end } in sim ticks.</summary>
public readonly record struct Sweep(double Start, double End)
{
    /// <summary>Whether the cooldown is still running at <paramref name="now"/>.</summary>
    public bool IsRunning(double now) => End > now;

    /// <summary>Ticks left on the cooldown (clamped at 0, not negative).</summary>
    public double TicksLeft(double now) => Math.Max(0, End - now);

    /// <summary>
    /// The sweep fraction left. Returns 0 (not 1) for a zero range.
    /// </summary>
    public float Remaining(double now)
    {
        // A zero or reversed span would divide by zero or go negative, and once the end has passed
        // nothing is left to sweep.
        if (End <= Start || now >= End)
            return 0;
        // For example, start 100, end 200 and now 150 give 0.5. A "now" before the start would
        // exceed 1, so the result is clamped.
        return (float)Math.Clamp((End - now) / (End - Start), 0, 1);
    }
}

/// <summary>One slot of the action bar.</summary>
public readonly record struct ActionSlot(int Key, AbilityDef Ability, int Number, int Rank, bool Learned, Sweep Cooldown, bool Pressed);

/// <summary>A named resource bar: current value out of max.</summary>
public readonly record struct ResourceView(string Name, int Value, int Max);

/// <summary>
/// The server refused the ability ask numbered <see cref="Serial"/>.
/// </summary>
public readonly record struct AbilityRefusal(int Ability, AbilityFailure Reason, int Serial);

/// <summary>A chat line as received.</summary>
public readonly record struct ChatMessage(int SpeakerId, string SpeakerName, ChatKind Kind, string Text);
