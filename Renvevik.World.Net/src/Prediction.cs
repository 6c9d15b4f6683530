using System.Numerics;
using Renvevik.Sim;

namespace Renvevik.World.Net;

/// <summary>Predicts the local player's movement between snapshots and accepts the server's corrections.</summary>
/// <remarks>
/// <para>
/// A world server that has to wait ~100 ms for an answer to every keypress is a world server nobody
/// can play. But predicting without reconciling is worse: the server runs the same
/// <see cref="PlayerMotion"/> from the same inputs, and the moment they disagree -- a route check, a
/// late packet, a mob with the wrong collision -- the player's character is in a place the server has
/// already said no to.
/// </para>
/// <para>
/// The answer is the one every fast game uses. Keep every input the server has not confirmed yet,
/// replay them over each authoritative snapshot, and treat the result as an estimate that is allowed
/// to be wrong for as long as the server has not spoken.
/// </para>
/// </remarks>
internal sealed class Prediction
{
    /// <summary>
    /// Below this a correction is floating-point noise.
    /// </summary>
    public const float CorrectionThreshold = 0.001f;

    /// <summary>
    /// A correction at least this far is a snap rather than a smoothed step.
    /// </summary>
    public const float SnapDistance = 2f;

    /// <summary>
    /// The cap on retained unconfirmed inputs.
    /// </summary>
    public const int MaxUnconfirmed = 64;

    /// <summary>How quickly a correction offset decays toward zero.</summary>
    public static readonly TimeSpan SmoothingTime = TimeSpan.FromMilliseconds(50);

    private readonly PlayerMotion _motion;
    private readonly Func<int, Vector3?> _targetPosition;

    // Two states a tick apart, blended between so motion stays smooth with the simulation.
    private PlayerMotionState _previous;
    private PlayerMotionState _current;
    private float _previousFacing;
    private float _currentFacing;

    // What is added to the blended position so a correction does not jump on screen.
    private Vector3 _offset;

    // An estimate that is allowed to be wrong for as long as the server has not corrected it.
    private readonly List<SimInput> _unconfirmed = new();

    /// <summary>
    /// The vault -- or a forced dash, which is the same mechanism -- that each entry of
    /// <see cref="_unconfirmed"/> carried when it was sent, parallel to that list.
    /// </summary>
    /// <remarks>
    /// Each input's own recorded start is replayed with it, verbatim, rather than re-created from
    /// the state at replay time.
    /// </remarks>
    private readonly List<ForcedMotionState> _starts = new();

    public Prediction(PlayerMotion motion, Func<int, Vector3?>? targetPosition = null)
    {
        _motion = motion;
        _targetPosition = targetPosition ?? (static _ => null);
    }

    /// <summary>Inputs sent that the server has not confirmed yet.</summary>
    public int Unconfirmed => _unconfirmed.Count;

    /// <summary>
    /// Forced-motion starts SIMULATED locally -- charge vaults and dashes -- so they can be compared
    /// against the starts the server reports.
    /// </summary>
    public int PredictedDashes { get; private set; }

    /// <summary>Whether there is a prediction, as opposed to only a raw authoritative state.</summary>
    public bool Active { get; private set; }

    /// <summary>The number of times the server's view replaced ours.</summary>
    public int Corrections { get; private set; }

    /// <summary>The number of times our view was replaced wholesale because they were far apart.</summary>
    public int Snaps { get; private set; }

    /// <summary>The size of the most recent correction, in yalms.</summary>
    public float LastCorrection { get; private set; }

    /// <summary>The largest correction this session has needed.</summary>
    public float LargestCorrection { get; private set; }

    /// <summary>Jump impulses applied locally, for the diagnostic log.</summary>
    public int PredictedJumps { get; private set; }

    /// <summary>The newest predicted state.</summary>
    public PlayerMotionState Current => _current;

    /// <summary>The correction offset still being smoothed away.</summary>
    public Vector3 Offset => _offset;

    /// <summary>Records an input the moment it is sent, predicting it forward immediately.</summary>
    /// <remarks>
    /// <para>
    /// Without this the character stands still for the whole round trip after every keypress. The
    /// inputs are retained, because every snapshot still has to be able to replay them over a
    /// position the server has since corrected.
    /// </para>
    /// <para>
    /// <paramref name="dash"/> is the dash's recorded start when one began on this input. It is
    /// replayed with the input, verbatim -- see <see cref="_starts"/>.
    /// </para>
    /// </remarks>
    public void OnInputSent(SimInput input, ForcedMotionState dash = default)
    {
        // The input and its recorded start are added and removed together, so index i of
        // _unconfirmed always pairs with index i of _starts.
        _unconfirmed.Add(input);
        _starts.Add(dash);

        // At 65 retained inputs the oldest pair is dropped, so a server that stops confirming
        // cannot grow the lists without bound.
        if (_unconfirmed.Count > MaxUnconfirmed)
        {
            _unconfirmed.RemoveAt(0);
            _starts.RemoveAt(0);
        }

        // Before the first live snapshot there is no base to step from; the input is still kept so
        // the next snapshot replays it.
        if (!Active) return;

        _previous = _current;
        _previousFacing = _currentFacing;

        if ((Step(ref _current, input, dash) & MotionOutcome.Jumped) != 0) PredictedJumps++;
        // Counted only when the sent start is still active after the step, so a start the motion
        // rejected at once is not counted.
        if (dash.IsActive && _current.Forced.IsActive) PredictedDashes++;
        _currentFacing = InputQuantizer.DequantizeFacing(input.Facing);
    }

    /// <summary>
    /// Whether the predicted estimate carries a forced motion -- a vault's rise or a dash.
    /// </summary>
    public bool Dashing => _current.Forced.IsActive;

    private MotionOutcome Step(ref PlayerMotionState state, in SimInput input, ForcedMotionState dashState)
    {
        var outcome = _motion.ApplyInput(ref state, input);
        // A recorded start is applied only when the motion has none of its own and the character
        // is alive, so replay cannot override a running dash or revive motion on a corpse.
        if (dashState.IsActive && !state.Forced.IsActive && !state.IsDead) state.Forced = dashState;

        var target = state.Forced.IsActive ? _targetPosition(state.Forced.TargetId) : null;
        ForcedMotionEnd end = default;
        // A fresh end value each step keeps one replayed input's end from leaking into the next.
        return outcome | _motion.Move(ref state, target, out end);
    }

    /// <summary>
    /// Reconciles against a snapshot. <paramref name="alpha"/> is where the caller is about to
    /// draw this frame (0 = older tick, 1 = newest): it is used to make the reconciliation
    /// continuous with what was on screen.
    /// </summary>
    public void OnSnapshot(PlayerMotionState realm, float realmFacing, uint lastApplied, float alpha)
    {
        // Forget inputs the server has confirmed. What is left is still in flight, and
        // replaying it is what keeps the player's own character from moving backwards.
        while (_unconfirmed.Count > 0 && _unconfirmed[0].Sequence <= lastApplied)
        {
            // Sequences at or below lastApplied are already folded into realm; replaying them
            // again would apply them twice.
            _unconfirmed.RemoveAt(0);
            _starts.RemoveAt(0);
        }

        // Read before HasState is set below, so the very first snapshot is told apart from later
        // ones.
        var hadState = HasState;
        // Where the character is drawn NOW, captured before the estimate is replaced.
        var wasAt = hadState ? Position(alpha) : Vector3.Zero;
        // Whether there WAS an estimate before this snapshot, read before Active is set below.
        var wasActive = Active;
        HasState = true;

        if (realm.IsDead)
        {
            // No estimate while dead: the server is authoritative there.
            Active = false;
            // With no earlier state both ends of the blend are realm, so Base returns realm's
            // position rather than a zero default.
            _previous = hadState ? _current : realm;
            _current = realm;
            _previousFacing = hadState ? _currentFacing : realmFacing;
            _currentFacing = realmFacing;
            // Keeps the drawn position continuous into death; Base returns the raw position while
            // inactive.
            _offset = hadState ? wasAt - Base(alpha) : Vector3.Zero;
            return;
        }

        var predicted = realm;
        var predictedBefore = realm;
        var predictedFacingBefore = realmFacing;
        var predictedFacing = realmFacing;

        // Replays every unconfirmed input over realm; predictedBefore ends one step behind, so the
        // blend spans the last replayed tick as OnInputSent would.
        for (var i = 0; i < _unconfirmed.Count; i++)
        {
            var input = _unconfirmed[i];
            predictedBefore = predicted;
            predictedFacingBefore = predictedFacing;
            Step(ref predicted, input, _starts[i]);
            predictedFacing = InputQuantizer.DequantizeFacing(input.Facing);
        }

        // Without an active estimate there is nothing to correct.
        if (wasActive)
        {
            var error = Vector3.Distance(predicted.Position, _current.Position);

            // Close enough already, and agreeing on footing and forced motion.
            if (error <= CorrectionThreshold
                && predicted.Grounded == _current.Grounded
                && predicted.Forced.IsActive == _current.Forced.IsActive)
            {
                // Returning early keeps the current estimate and its previous tick, so a matching
                // snapshot causes no visible step.
                return;
            }
            Corrections++;
            LastCorrection = error;
            LargestCorrection = Math.Max(LargestCorrection, error);
        }

        Active = true;
        _previous = predictedBefore;
        _current = predicted;
        _previousFacing = predictedFacingBefore;
        _currentFacing = predictedFacing;

        // Keep the drawn position where it was and let Update decay the difference, unless the
        // difference is too large to hide.
        var offset = hadState ? wasAt - Base(alpha) : Vector3.Zero;
        // No offset on the first state, on leaving an inactive state, or at 2 yalms or more: e.g.
        // an offset of 2.5 is snapped, 1.5 is smoothed.
        if (!hadState || !wasActive || offset.Length() >= SnapDistance)
        {
            Snaps += hadState ? 1 : 0;
            _offset = Vector3.Zero;
            return;
        }
        _offset = offset;
    }

    /// <summary>
    /// Moves the correction offset toward zero, so a correction decays over <see cref="SmoothingTime"/>
    /// instead of happening in one frame.
    /// </summary>
    public void Update(TimeSpan elapsed)
    {
        if (_offset != Vector3.Zero)
        {
            // Exponential decay: after 50 ms the offset is about 37% of its size, after 150 ms
            // about 5%, regardless of frame length.
            _offset *= (float)Math.Exp(-elapsed / SmoothingTime);
            // Below 1e-4 yalms in length the offset is zeroed, so the comparison above stops doing
            // work.
            if (_offset.LengthSquared() < 1e-8f) _offset = Vector3.Zero;
        }
    }

    /// <summary>Whether there is anything to draw -- a character, as opposed to an empty world.</summary>
    public bool HasState { get; private set; }

    /// <summary>
    /// The character's position at <paramref name="alpha"/> between the two newest ticks, plus the
    /// correction offset still being smoothed away.
    /// </summary>
    public Vector3 Position(float alpha) => Base(alpha) + _offset;

    /// <summary>
    /// The character's facing at <paramref name="alpha"/> between the two newest ticks.
    /// </summary>
    public float Facing(float alpha)
        => Active ? SnapshotTimeline.LerpAngle(_previousFacing, _currentFacing, alpha) : _currentFacing;

    /// <summary>
    /// Whether the PREDICTED character has footing, rather than what the server last judged.
    /// </summary>
    public bool Grounded => _current.Grounded;

    /// <summary>
    /// While inactive there is no second tick to blend, so alpha is ignored.
    /// </summary>
    private Vector3 Base(float alpha)
        => Active ? Vector3.Lerp(_previous.Position, _current.Position, alpha) : _current.Position;
}
