using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// Companions as an API member: the companion's id, stance, whether it is down, and the tick from which
/// it can be whistled back.
/// </summary>
public interface ICompanion
{
    int? CompanionId { get; }

    CompanionStance Stance { get; }

    bool IsDown { get; }

    /// <summary>
    /// Measured in ticks, so compare it with IWorldClock.Tick rather than wall time.
    /// </summary>
    long CanWhistleAtTick { get; }
}
