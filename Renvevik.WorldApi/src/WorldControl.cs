using System.Numerics;

namespace Renvevik.WorldApi;

/// <summary>The local player's movement and jump input.</summary>
public interface IPlayerControl
{
    /// <summary>
    /// The direction is in world space, not relative to the camera; facing is given separately.
    /// </summary>
    void SetMoveIntent(Vector2 worldDirection, float facing);

    void SetJumpHeld(bool held);
}

/// <summary>Pausing, scaling and single-stepping the simulation's clock.</summary>
public interface ITimeControl
{
    bool Paused { get; set; }

    /// <summary>
    /// Kept within TimeScales.Min and TimeScales.Max, 0.1 to 4 times real speed.
    /// </summary>
    float TimeScale { get; set; }

    /// <summary>
    /// Advances one tick regardless of TimeScale.
    /// </summary>
    void StepOneTick();
}

/// <summary>The bounds of <see cref="ITimeControl.TimeScale"/>.</summary>
public static class TimeScales
{
    public const float Min = 0.1f;
    public const float Max = 4f;
}

/// <summary>The world's tick and advancing it by elapsed time.</summary>
public interface IWorldClock
{
    long Tick { get; }

    /// <summary>
    /// Takes elapsed time, not a tick count; Tick advances by whatever that time comes to.
    /// </summary>
    void Update(TimeSpan elapsed);
}
