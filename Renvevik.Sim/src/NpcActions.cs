namespace Renvevik.Sim;

/// <summary>The player learns an ability rank from the dialog with the given NPC.</summary>
public sealed record LearnAbilityAction(int EntityId, uint Number, int Npc, int Ability, int Rank) : NpcAction(EntityId, Number, Npc);

/// <summary>The player accepts a quest from the dialog with the given NPC.</summary>
public sealed record AcceptQuestAction(int EntityId, uint Number, int Npc, int Quest) : NpcAction(EntityId, Number, Npc);

/// <summary>The player completes a quest at the dialog with the given NPC. <c>Choice</c> is the reward-choice index, or <see cref="NoChoice"/>.</summary>
public sealed record CompleteQuestAction(int EntityId, uint Number, int Npc, int Quest, int Choice) : NpcAction(EntityId, Number, Npc)
{
    /// <summary>
    /// Sentinel for a completion with no reward picked; any value of zero or above is taken as an
    /// index into the quest's reward choices, so the sentinel must stay negative to never clash
    /// with a real index. Code reading Choice should check for this value before indexing, since -1
    /// used directly as an index would fall outside any reward list.
    /// </summary>
    public const int NoChoice = -1;
}

/// <summary>The player abandons an active quest, wherever it was taken.</summary>
public sealed record AbandonQuestAction(int EntityId, uint Number, int Quest) : SimAction(EntityId, Number);

/// <summary>The player releases their spirit after dying.</summary>
public sealed record ReleaseSpiritAction(int EntityId, uint Number) : SimAction(EntityId, Number);

/// <summary>The player answers a resurrection offer.</summary>
public sealed record AnswerRaiseAction(int EntityId, uint Number, bool Accept) : SimAction(EntityId, Number);

/// <summary>The player spends a talent point on the given talent.</summary>
public sealed record SpendTalentAction(int EntityId, uint Number, int Talent) : SimAction(EntityId, Number);

/// <summary>The player resets their talents at the given NPC.</summary>
public sealed record ResetTalentsAction(int EntityId, uint Number, int Npc) : NpcAction(EntityId, Number, Npc);

/// <summary>The player challenges the given target to a duel.</summary>
public sealed record ChallengeDuelAction(int EntityId, uint Number, int Target) : SimAction(EntityId, Number);
