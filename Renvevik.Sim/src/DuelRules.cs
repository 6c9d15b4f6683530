using System.Numerics;

namespace Renvevik.Sim;

/// <summary>
/// A Duel as sim state. Both combatants are in it from the tick it opened.
///
/// PhaseEndsTick is the absolute tick the current phase expires; zero means the phase has
/// no deadline.
/// </summary>
public readonly record struct DuelState(
    int Id,
    DuelPhase Phase,
    int ChallengerId,
    int TargetId,
    Vector3 Flag,
    long PhaseEndsTick,
    int ChallengerOutTicksLeft,
    int TargetOutTicksLeft)
{
    /// <summary>The other combatant, from playerId's side.</summary>
    public int OpponentOf(int playerId) =>
        playerId == ChallengerId ? TargetId : ChallengerId;

    /// <summary>How long the player can stay over the line before they're out.</summary>
    public int OutTicksLeftOf(int playerId) =>
        playerId == ChallengerId ? ChallengerOutTicksLeft : TargetOutTicksLeft;

    /// <summary>
    /// Ticks until the current phase expires, counted from the tick after tick. Zero at a
    /// phase with no deadline.
    /// </summary>
    public int PhaseTicksLeft(long tick) =>
        PhaseEndsTick <= 0 ? 0 : (int)Math.Max(0, PhaseEndsTick - (tick + 1));

    /// <summary>The out-of-bounds timer the player is drawing down, for the hud — zero when the timer is full.</summary>
    public int OutOfBoundsTicksLeftOf(int playerId)
    {
        int left = OutTicksLeftOf(playerId);
        // A timer at 200 or above counts as full and shows zero, so the hud shows a countdown only
        // once the player has started drawing it down. In any phase other than Fighting
        // it also shows zero, whatever the timer holds.
        return Phase is DuelPhase.Fighting &&
               left < 200
            ? left
            : 0;
    }
}

/// <summary>
/// The tournament rules that involve no graph — the pure half of the module, read by both
/// the sim and the edge.
/// </summary>
public static class DuelRules
{
    /// <summary>How many tournament crowd-control categories there are.</summary>
    public const int ControlCategories = 6;

    /// <summary>The flag's ground position, read from a DuelStarted event — Amount and Item are centimeters per axis.</summary>
    public static GroundPoint FlagOf(in SimEvent e) =>
        new(e.Amount / 100f, e.Item / 100f);

    /// <summary>Meters to integer centimeters, for packing ground positions into the event log.</summary>
    internal static int Centimeters(float meters) =>
        (int)MathF.Round(meters * 100f, MidpointRounding.AwayFromZero);

    /// <summary>Which tournament CC category an aura kind counts toward.</summary>
    public static ControlCategory CategoryOf(AuraKind kind) => kind switch
    {
        AuraKind.Stun => ControlCategory.Stun,
        AuraKind.Incapacitate => ControlCategory.Incapacitate,
        AuraKind.Silence => ControlCategory.Silence,
        AuraKind.Root => ControlCategory.Root,
        _ => ControlCategory.None,
    };

    /// <summary>Which category an immunity aura makes its holder immune to. Slow isn't a loss-category entry, but it is an immunity target.</summary>
    public static ControlCategory ImmunityCategoryOf(AuraKind kind) => kind switch
    {
        AuraKind.Stun => ControlCategory.Stun,
        AuraKind.Root => ControlCategory.Root,
        AuraKind.Slow => ControlCategory.Slow,
        _ => ControlCategory.None,
    };
}

/// <summary>
/// The diminishing damage rates for long fights — pure data.
/// </summary>
public sealed record WearinessDef(
    int StartAfterTicks,
    int StepTicks,
    int StepPercent,
    int FloorPercent,
    bool Duels,
    bool Arenas,
    WearinessLaterDef? Later = null)
{
    /// <summary>
    /// The damage modifier after a tracked fight of fightTicks has run: 0 before
    /// StartAfterTicks, then one StepPercent reduction at StartAfterTicks and another per
    /// completed StepTicks after it, down to the floor. Pure function of the tick.
    /// </summary>
    public int PercentAfter(long fightTicks) => StepsDownTo(fightTicks, FloorPercent);

    /// <summary>
    /// The same rates with the floor for the fight's highest level (FloorFor).
    /// </summary>
    public int PercentAfter(long fightTicks, int highestLevel) =>
        StepsDownTo(fightTicks, FloorFor(highestLevel));

    /// <summary>Which floor a fight ends at: the base FloorPercent, or Later.FloorPercent once highestLevel is past Later.FromLevel.</summary>
    public int FloorFor(int highestLevel) =>
        Later is { } later && highestLevel > later.FromLevel ? later.FloorPercent : FloorPercent;

    /// <summary>The reduction after fightTicks of tracked fighting, stepping down to floorPercent.</summary>
    private int StepsDownTo(long fightTicks, int floorPercent)
    {
        // A StepTicks of zero or less turns weariness off instead of dividing by zero. A fight
        // shorter than StartAfterTicks gets no reduction, and the result is 0 rather than a
        // positive number.
        if (fightTicks < StartAfterTicks || StepTicks <= 0)
            return 0;

        // The leading 1 makes the first reduction land on StartAfterTicks itself rather than one
        // full step later. Integer division counts only completed steps, so ticks 600 to 899 in
        // the example above all give one step.
        long steps = 1 + (fightTicks - StartAfterTicks) / StepTicks;
        // The cap is 100 minus the floor, so the result never drops below -(100 - floorPercent)
        // and the floor is the share of damage left. With StartAfterTicks 600, StepTicks 300,
        // StepPercent 10 and a floor of 40: tick 599 gives 0, tick 600 gives -10, tick 900 gives
        // -20, and from tick 2100 on it stays at -60. The product is taken in long before the cap,
        // and the cast happens only after Min.
        return -(int)Math.Min(100 - floorPercent, steps * StepPercent);
    }

    /// <summary>True when fightTicks lands exactly on a scaling step.</summary>
    public bool IsStep(long fightTicks) =>
        fightTicks >= StartAfterTicks && StepTicks > 0 &&
        (fightTicks - StartAfterTicks) % StepTicks == 0;
}

/// <summary>
/// The other floor a WearinessDef applies to fights where someone is past FromLevel
/// (PercentAfter(ticks, highestLevel)).
/// </summary>
public sealed record WearinessLaterDef(
    int FromLevel,
    int FloorPercent);
