/*
 * Abstract record extending SimAction with the Npc that an action targets.
 */
using static System.MemoryExtensions;

namespace Renvevik.Sim;

public abstract record NpcAction(
    int EntityId,
    uint Number,
    int Npc
) : SimAction(EntityId, Number);
