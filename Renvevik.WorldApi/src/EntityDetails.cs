using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// One entity's snapshot with the mob row it was spawned from and its spawn
/// index, when known, for inspecting.
/// </summary>
public sealed record EntityDetails(EntitySnapshot State, MobDef? Mob, int? SpawnIndex);
