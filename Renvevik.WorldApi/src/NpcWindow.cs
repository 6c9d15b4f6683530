namespace Renvevik.WorldApi;

using Renvevik.Sim;

/// <summary>
/// The NPC window a client has open and what is known of it (layout v9).
/// </summary>
public sealed record NpcWindow(int NpcId, NpcDef Npc);
