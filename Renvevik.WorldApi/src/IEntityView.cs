using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// World &amp; Sim API, entities half: the player's zone (its scene manifest), the local player's id
/// and the live entity list.
/// </summary>
public interface IEntityView
{
    /// <summary>
    /// The manifest covers only fixed scenery; moving things come through Entities.
    /// </summary>
    ZoneView Zone { get; }

    /// <summary>
    /// Null when there is no local player.
    /// </summary>
    int? LocalPlayerId { get; }

    /// <summary>
    /// The live list, as opposed to the manifest's one-time scenery.
    /// </summary>
    IReadOnlyList<EntityView> Entities { get; }
}

/// <summary>The simulation's event stream.</summary>
public interface IWorldEvents
{
    IReadOnlyList<SimEvent> Events { get; }
}

/// <summary>Inspection of the world's entities, spawn points, the player spawn and the mob definitions.</summary>
public interface IWorldInspector
{
    /// <summary>
    /// Try pattern: returns false when the id is not found, and details are then not meaningful.
    /// </summary>
    bool TryInspect(int id, out EntityDetails details);

    IReadOnlyList<SpawnPointView> SpawnPoints { get; }

    GroundPoint PlayerSpawn { get; }

    IReadOnlyList<MobDef> Mobs { get; }
}
