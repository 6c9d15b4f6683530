namespace Renvevik.Sim;

/// <summary>Result of applying one command, retrievable via
/// Simulation.CommandResultsThisTick. Rejection is null when the command was applied;
/// otherwise a short machine-stable reason ("bad_entity", "invalid", "dead", ...).</summary>
public readonly record struct SimCommandResult(
    long Tick,
    int Index,
    SimCommand Command,
    int EntityId,
    string? Rejection)
{
    /// <summary>True when the command was applied this tick.</summary>
    public bool Applied => Rejection is null;
}
