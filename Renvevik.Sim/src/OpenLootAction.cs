/*
 * Immutable record requesting that the loot of Corpse be opened.
 */
using static System.MemoryExtensions;

namespace Renvevik.Sim;

public sealed record OpenLootAction(
    int EntityId,
    uint Number,
    int Corpse
) : SimAction(EntityId, Number);
