namespace Renvevik.Sim;

/// <summary>One item stack: an item a quest gives, or a reward. The item is named by its id.</summary>
public sealed record QuestItemDef(string ItemId, int Count);
