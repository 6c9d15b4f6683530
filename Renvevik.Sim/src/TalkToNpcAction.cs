/*
 * Immutable record requesting a talk with Npc, adding no fields beyond NpcAction.
 */
using static System.MemoryExtensions;

namespace Renvevik.Sim;

public sealed record TalkToNpcAction(
    int EntityId,
    uint Number,
    int Npc
) : NpcAction(EntityId, Number, Npc);
