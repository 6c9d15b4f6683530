using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// World &amp; Sim API, NPC quests: the quest log, the local refusal record, the NPC's quests and markers,
/// and accept/complete/abandon.
/// </summary>
public interface IQuests
{
    /// <summary>
    /// These commands return nothing; a refusal is reported on LastQuestRefusal.
    /// </summary>
    QuestLogView QuestLog { get; }

    QuestRefusal? LastQuestRefusal { get; }

    IReadOnlyList<NpcQuest> NpcQuests { get; }

    /// <summary>
    /// Asked per NPC id, so markers can be drawn for NPCs whose window is not open.
    /// </summary>
    QuestMarker MarkerOf(int npcId);

    void AcceptQuest(int quest);

    /// <summary>
    /// The choice argument picks among the quest's reward options.
    /// </summary>
    void CompleteQuest(int quest, int choice);

    void AbandonQuest(int quest);
}

/// <summary>The trainer window: the training rows and learning an ability rank.</summary>
public interface ITrainer
{
    IReadOnlyList<TrainingRow> Training { get; }

    TrainerView? Trainer { get; }

    /// <summary>
    /// Learning is per rank, so each rank of an ability is a separate request.
    /// </summary>
    void Learn(int ability, int rank);
}

/// <summary>The vendor window: buy, sell and buy back.</summary>
public interface IVendor
{
    VendorView? Vendor { get; }

    /// <summary>
    /// Takes an entry and a count, so a stack can be bought in one call.
    /// </summary>
    void Buy(int entry, int count);

    void Sell(ItemSlot slot);

    /// <summary>
    /// Buy-back takes an entry rather than a slot.
    /// </summary>
    void BuyBack(int entry);
}
