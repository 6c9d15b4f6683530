/*
 * Immutable record requesting that Entry be taken from the loot of Corpse.
 */
using static System.MemoryExtensions;

namespace Renvevik.Sim;

public sealed record TakeLootAction(
    int EntityId,
    uint Number,
    int Corpse,
    int Entry
) : SimAction(EntityId, Number) {
    public const int Coins = -1;
}
