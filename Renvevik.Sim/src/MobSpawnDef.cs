namespace Renvevik.Sim;

/// <summary>Placement of a mob spawn in the world.</summary>
public sealed record MobSpawnDef(
    string MobId,
    GroundPoint Position,
    /// <summary>
    /// Optional unique spawn id — used by quests to track a specific spawn
    /// (e.g. "the goblin by the bridge"). Empty = anonymous spawn.
    /// </summary>
    string Id = "");
