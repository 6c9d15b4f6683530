using System;
using System.Globalization;
using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// One frame of a viewer's duel: the phase, who the duel is with, which way the
/// challenge points, and the seconds left to answer, fight on or get back
/// (<c>docs/features.md</c> "Dueling").
/// </summary>
public readonly record struct DuelView(
    DuelPhase Phase,
    int OpponentId,
    bool YouChallenged,
    GroundPoint Flag,
    int PhaseTicksLeft,
    int OutOfBoundsTicksLeft)
{
    /// <summary>Someone is challenging you, and you have not answered.</summary>
    public bool ChallengeWaiting => Phase == DuelPhase.Offered && !YouChallenged;

    /// <summary>You challenged someone, and they have not answered.</summary>
    public bool WaitingForAnswer => Phase == DuelPhase.Offered && YouChallenged;

    /// <summary>You are beyond the duel area, with a countdown to get back.</summary>
    public bool OutOfBounds => OutOfBoundsTicksLeft > 0;

    /// <summary>The countdown is over and the fight is on.</summary>
    public bool Fighting => Phase == DuelPhase.Fighting;

    /// <summary>
    /// The flag is copied into a GroundPoint with only X and Z. Both countdowns are measured
    /// against the given tick.
    /// </summary>
    public static DuelView Of(in DuelState duel, int selfId, long tick)
        => new(duel.Phase, duel.OpponentOf(selfId), duel.ChallengerId == selfId,
            new GroundPoint(duel.Flag.X, duel.Flag.Z),
            duel.PhaseTicksLeft(tick), duel.OutOfBoundsTicksLeftOf(selfId));
}

/// <summary>
/// The copy a duel is shown under, in one place: the panel, the log and both
/// combatants read the same lines.
/// </summary>
public static class DuelText
{
    public const string Challenge = "Challenge to a duel";
    public const string Fight = "Fight!";

    /// <summary>The line that greets a challenged player.</summary>
    public static string Offer(string name, DuelView duel)
        => Who(name) + " challenges you to a duel. (" + Seconds(duel.PhaseTicksLeft) + ")";

    /// <summary>The line under the challenge button while the answer is outstanding.</summary>
    public static string Waiting(string name, DuelView duel)
        => "Waiting for " + Who(name) + "... (" + Seconds(duel.PhaseTicksLeft) + ")";

    /// <summary>The whole seconds left in the current phase.</summary>
    public static string Countdown(DuelView duel)
        => Seconds(duel.PhaseTicksLeft).ToString(CultureInfo.InvariantCulture);

    /// <summary>The line shown while a player is outside the duel area.</summary>
    public static string OutOfBounds(DuelView duel)
        => "Return to the duel area: " + Seconds(duel.OutOfBoundsTicksLeft);

    /// <summary>
    /// Why a challenge was not thrown, in the player's words (<see cref="DuelFailure"/>).
    /// </summary>
    public static string Refusal(DuelFailure why, string name)
        => why switch
        {
            DuelFailure.InvalidTarget => "You can only challenge another player.",
            DuelFailure.TooFar => Who(name) + " is too far away.",
            DuelFailure.InCombat => "You can't duel while in combat.",
            DuelFailure.TargetInCombat => Who(name) + " is in combat.",
            DuelFailure.Dead => "You can't duel while dead.",
            DuelFailure.TargetDead => Who(name) + " is dead.",
            DuelFailure.InDuel => "You are already in a duel.",
            DuelFailure.TargetInDuel => Who(name) + " is already in a duel.",
            DuelFailure.NoChallenge => "Nobody has challenged you.",
            DuelFailure.NotInDuel => "You are not in a duel.",
            _ => "You can't do that now.",
        };

    /// <summary>
    /// Returns null for any event kind that is not a duel line, and for a DuelStarted the viewer is
    /// not part of. The events Amount field carries a mode flag or an enum, depending on the kind.
    /// </summary>
    public static string Line(in SimEvent e, int selfId, Func<int, string> nameOf)
    {
        ArgumentNullException.ThrowIfNull(nameOf);
        var me = nameOf(e.SourceId);
        return e.Kind switch
        {
            SimEventKind.DuelChallenged => e.Amount == 1
                ? "You challenged " + Who(me) + " to a duel."
                : Who(me) + " challenges you to a duel.",
            SimEventKind.DuelRefused => Refusal((DuelFailure)e.Amount, nameOf(e.SourceId)),
            SimEventKind.DuelDeclined => (DuelDeclineReason)e.Amount switch
            {
                DuelDeclineReason.Declined => "The duel with " + Who(me) + " was declined.",
                DuelDeclineReason.TimedOut => "The duel challenge with " + Who(me) + " ran out.",
                DuelDeclineReason.Withdrawn => "The duel challenge with " + Who(me) + " was withdrawn.",
                _ => "The duel challenge with " + Who(me) + " was cancelled.",
            },
            SimEventKind.DuelStarted when e.SourceId == selfId || e.TargetId == selfId =>
                "The duel with " + Who(nameOf(e.SourceId == selfId ? e.TargetId : e.SourceId))
                + " begins in 3 seconds.",
            SimEventKind.DuelEnded => Capitalized(EndLine(
                e.SourceId == selfId,
                e.SourceId == selfId ? "you" : Who(nameOf(e.SourceId)),
                e.TargetId == selfId ? "you" : Who(nameOf(e.TargetId)),
                (DuelEndReason)e.Amount)),
            _ => null,
        };
    }

    /// <summary>
    /// iWon switches the verb agreement between "win" and "wins", and between "have" and "has".
    /// </summary>
    private static string EndLine(bool iWon, string winner, string loser, DuelEndReason why)
    {
        var win = iWon ? "win" : "wins";
        return why switch
        {
            DuelEndReason.Yielded => loser + " yielded to " + winner + ".",
            DuelEndReason.Fled => loser + " fled from " + winner + " in a duel.",
            DuelEndReason.Left => loser + " left, and " + winner + " " + win + " the duel.",
            DuelEndReason.Died => loser + " died, and " + winner + " " + win + " the duel.",
            _ => winner + " " + (iWon ? "have" : "has") + " defeated " + loser + " in a duel.",
        };
    }

    private static string Who(string name) =>
        string.IsNullOrEmpty(name) ? "Someone" : name;

    /// <summary>
    /// Only the first character is raised. This covers lines that start with "you".
    /// </summary>
    private static string Capitalized(string text) =>
        text.Length > 0 && char.IsLower(text[0])
            ? char.ToUpperInvariant(text[0]) + text[1..]
            : text;

    /// <summary>Seconds, rounded up; never less than one while any time remains.</summary>
    private static int Seconds(int ticks)
    {
        // Same ceiling as the death countdown: 20 ticks a second. Any remaining tick shows as at
        // least 1.
        var seconds = (Math.Max(0, ticks) + 20 - 1)
                      / 20;
        return seconds;
    }
}
