using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>The spirit screen's state and the release/raise answers.</summary>
public interface IDeath
{
    /// <summary>The spirit screen's current state, or null with no local player.</summary>
    DeathView? Death { get; }

    /// <summary>Release to the nearest Graveyard.</summary>
    void ReleaseSpirit();

    /// <summary>Accept/decline a pending raise offer.</summary>
    void AnswerRaise(bool accept);
}

/// <summary>
/// Dev commands: the one-way client → sim command queue, with the pending count and the per-command outcomes.
/// </summary>
public interface IDevCommands
{
    /// <summary>Puts a command on the queue; its result appears on <see cref="CommandResults"/>.</summary>
    void Send(SimCommand command);

    /// <summary>Commands in flight (sent, result not yet seen).</summary>
    int PendingCommands { get; }

    /// <summary>Per-command outcomes, newest last.</summary>
    IReadOnlyList<SimCommandResult> CommandResults { get; }
}
