namespace Renvevik.Client.Editor;

/// <summary>
/// What a left click on the editor's terrain does.
/// </summary>
enum ClickAction
{
    None,
    SpawnMob,
    Teleport,

    /// <summary>Clicking a terrain cell places the zone's monster spawn point there.</summary>
    PlaceSpawn,

    /// <summary>Clicking a terrain cell places a new static prop there.</summary>
    PlaceProp,

    /// <summary>Clicking a terrain cell places a new spirit guide point there.</summary>
    PlaceSpirit,

    /// <summary>Clicking a terrain cell places a new named NPC there.</summary>
    PlaceNpc,
}
