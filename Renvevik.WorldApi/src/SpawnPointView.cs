using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// An authored spawn in client terms, so the editor can select it and place marks
/// over it without reaching into server internals.
/// </summary>
public readonly record struct SpawnPointView(
    int Index, string MobId, GroundPoint Position, int EntityId, string Id = "");
