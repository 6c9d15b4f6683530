/*
 * Immutable record requesting that Entry be bought back from Npc.
 */
using static System.MemoryExtensions;

namespace Renvevik.Sim;

public sealed record BuybackAction(
    int EntityId,
    uint Number,
    int Npc,
    int Entry
) : NpcAction(EntityId, Number, Npc);
