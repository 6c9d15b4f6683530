namespace Renvevik.Sim;


/// <summary>Give copper to an entity (debug "give money"). Negative = no-op. Result int unused.</summary>
public sealed record GiveMoneyCommand(int EntityId, long Copper) : SimCommand
{
    /// <summary>
    /// Being a const, this value is copied into every assembly that reads it, so changing it takes
    /// a rebuild of those callers as well. It is one billion copper, far below the long range, and
    /// it is wider than the int Amount a GoldDelta event carries as its copper count.
    /// </summary>
    public const long MaxCopper = 1_000_000_000L;
}

/// <summary>Teach every ability in the registry to an entity (debug "teach all").</summary>
public sealed record TeachAllCommand(int EntityId) : SimCommand;

/// <summary>Set an entity's Faction (loaded from faction assets; adapter-chosen).</summary>
public sealed record SetFactionCommand(int EntityId, string FactionId) : SimCommand;

/// <summary>Set the active realm type. The CommandResult int is unused.</summary>
public sealed record SetRealmTypeCommand(RealmType RealmType) : SimCommand;

/// <summary>Spawn one companion creature for OwnerId. The CommandResult int is
/// the spawned companion's entity id; rejected when the spawn is not allowed
/// or fails.</summary>
public sealed record SpawnCompanionCommand(int OwnerId, string CompanionId) : SimCommand;

/// <summary>Dismiss every companion belonging to OwnerId.
/// The CommandResult int is unused.</summary>
public sealed record DismissCompanionsCommand(int OwnerId) : SimCommand;
