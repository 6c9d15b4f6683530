/*
 * Immutable record requesting that the item in Slot be sold to Npc.
 */
using static System.MemoryExtensions;

namespace Renvevik.Sim;

public sealed record SellAction(
    int EntityId,
    uint Number,
    int Npc,
    ItemSlot Slot
) : NpcAction(EntityId, Number, Npc);
