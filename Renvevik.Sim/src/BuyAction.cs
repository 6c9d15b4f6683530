/*
 * Immutable record requesting that Count units of Entry be bought from Npc.
 */
using static System.MemoryExtensions;

namespace Renvevik.Sim;

public sealed record BuyAction(
    int EntityId,
    uint Number,
    int Npc,
    int Entry,
    int Count
) : NpcAction(EntityId, Number, Npc);
