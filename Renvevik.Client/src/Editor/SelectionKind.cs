namespace Renvevik.Client.Editor;

/// <summary>What's selected in the map editor — only one kind can be at a time.</summary>
enum SelectionKind
{
    None,
    Entity,
    SpawnPoint,
    PlayerSpawn,
    Prop,
    Zone,

    /// <summary>A spirit guide point.</summary>
    SpiritPoint,

    /// <summary>A named NPC placement.</summary>
    Npc,
}
