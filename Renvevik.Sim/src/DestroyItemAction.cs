/*
 * Immutable record requesting that Count items be destroyed from Slot.
 */
using static System.MemoryExtensions;

namespace Renvevik.Sim;

public sealed record DestroyItemAction(
    int EntityId,
    uint Number,
    ItemSlot Slot,
    int Count
) : SimAction(EntityId, Number);
