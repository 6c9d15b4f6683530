namespace Renvevik.Sim;

/// <summary>
/// One thing a quest asks of the player: bring back so many of these, say.
/// </summary>
public sealed record QuestObjectiveDef(
    QuestObjectiveKind Kind,
    string TargetId,
    int Count);
