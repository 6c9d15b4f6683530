/*
 * Immutable record requesting that all loot be taken from Corpse.
 */
using static System.MemoryExtensions;

namespace Renvevik.Sim;

public sealed record TakeAllLootAction(
    int EntityId,
    uint Number,
    int Corpse
) : SimAction(EntityId, Number);
