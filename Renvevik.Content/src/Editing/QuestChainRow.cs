namespace Renvevik.Content.Editing;

/// <summary>One row of a quest chain preview: the quest, its depth from the chain's head, and whether it sits in a loop.</summary>
public readonly record struct QuestChainRow(string QuestId, int Depth, bool InLoop);
