using System.Numerics;

namespace Renvevik.Sim;

/// <summary>
/// Kinds start at 1, so a default objective matches none of them.
/// </summary>
public enum QuestObjectiveKind : byte
{
    /// <summary>Count kills of a creature by id.</summary>
    Kill = 1,
    /// <summary>Carry a number of a quest item in the bags.</summary>
    Collect,
    /// <summary>Speak to one NPC, once; any dialogue line counts.</summary>
    TalkTo,
}
