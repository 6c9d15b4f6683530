using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// The talent surface's conversation with the player's client, the analogue of
/// <see cref="QuestTracker"/>: refusals and resets are the moment-only events an envelope
/// has to carry, because the derived view reproduces neither ("request refused" left no
/// trace, and a reset's points may change points-left the same way).
/// </summary>
public sealed class TalentTracker {
    /// <summary>The most recent refusal, or <see langword="null"/> before the first.</summary>
    public TalentRefusal? LastRefusal { get; private set; }

    /// <summary>The most recent reset, or <see langword="null"/> before the first.</summary>
    public TalentReset? LastReset { get; private set; }

    /// <summary>Records a refusal or reset addressed to the player; ignores everything else.</summary>
    public void OnEvent(in SimEvent e, int selfId) {
        // A zero self id never matches, so events are dropped until the player is known; events
        // for anyone else are ignored.
        if (e.TargetId != selfId || selfId == 0) {
            return;
        }
        if (e.Kind == SimEventKind.TalentFailed) {
            // Refusals and resets keep separate serials, each starting at 1 and growing by one, so
            // equal records in a row can still be told apart.
            LastRefusal = new TalentRefusal((TalentFailure) e.Amount, (LastRefusal?.Serial ?? 0) + 1);
        }
        else if (e.Kind == SimEventKind.TalentsReset) {
            LastReset = new TalentReset((TalentResetKind) e.Amount, (LastReset?.Serial ?? 0) + 1);
        }
    }
}
