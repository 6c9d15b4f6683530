namespace Renvevik.Sim;

/// <summary>
/// A mutation requested by the outside world — debug/QA verb, or an async result arriving on
/// the command channel. NEVER mutates state directly: pending commands are drained at the
/// START of the next frame pass, so commands apply in a defined order relative to that
/// frame's inputs.
/// </summary>
public abstract record SimCommand
{
    /// <summary>
    /// The private protected constructor lets only records in this assembly derive from SimCommand,
    /// so the set of commands stays closed to the kinds declared here. Code that drains the queue
    /// can then switch over these types knowing no outside assembly can add another. A new command
    /// has to be declared in this assembly and handled wherever commands are applied.
    /// </summary>
    private protected SimCommand()
    {
    }
}

/// <summary>Spawn a mob definition at a position.</summary>
public sealed record SpawnMobCommand(string MobId, GroundPoint Position) : SimCommand;

/// <summary>Kill an entity.</summary>
public sealed record KillCommand(int EntityId) : SimCommand;

/// <summary>Full heal of an entity.</summary>
public sealed record HealCommand(int EntityId) : SimCommand;

/// <summary>Move an entity to a position.</summary>
public sealed record TeleportCommand(int EntityId, GroundPoint Position) : SimCommand;

/// <summary>Set a character's level directly.</summary>
public sealed record SetLevelCommand(int EntityId, int Level) : SimCommand;

/// <summary>
/// Award an amount of XP directly, bypassing kill rules. Debug-local: <see
/// cref="Amount"/> is expected to be 1..<see cref="MaxAmount"/>.
/// </summary>
public sealed record GiveXpCommand(int EntityId, int Amount) : SimCommand
{
    /// <summary>Largest accepted <see cref="Amount"/> — a bound on a single grant.</summary>
    public const int MaxAmount = 10_000_000;
}

/// <summary>
/// Grant an amount of a registry item (e.g. <c>hearthstone</c>) into a character's inventory.
/// Debug-local: <see cref="Count"/> is expected to be 1..<see cref="MaxCount"/> and <see
/// cref="ItemId"/> to be in the item registry. Mirrors <see cref="GiveXpCommand"/>.
/// </summary>
public sealed record GiveItemCommand(int EntityId, string ItemId, int Count) : SimCommand
{
    /// <summary>Largest accepted <see cref="Count"/> — a bound on a single grant.</summary>
    public const int MaxCount = 1000;
}
