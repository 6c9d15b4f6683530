using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// The quest log's conversation with the player's client, the analogue of
/// <see cref="TrainerTracker"/>.
/// </summary>
/// <remarks>
/// Everything on the quest surface is <i>derived</i> (the log, its progress
/// and the marker above each head), so there is nothing here to carry in an
/// envelope: the next snapshot, which the shell already requests on every turn
/// and every activity edge, reprices it. The one thing that has to be carried
/// inside an event record is a <i>refusal</i>, which exists only in the moment
/// of the challenge and leaves no other trace.
/// </remarks>
public sealed class QuestTracker {
    /// <summary>The most recent refusal, or <see langword="null"/> before the first.</summary>
    public QuestRefusal? LastRefusal { get; private set; }

    /// <summary>Records a refusal addressed to the player; ignores everything else.</summary>
    public void OnEvent(in SimEvent e, int selfId) {
        // A zero self id matches no player, so nothing is recorded before the player is known; the
        // serial grows by one per refusal so a repeat of an identical refusal still reads as new.
        if (selfId != 0 && e.Kind == SimEventKind.QuestFailed && e.TargetId == selfId) {
            // The failure code travels in the event's Amount field and is cast back here; a value
            // outside the enum falls through to the empty text in QuestText.Refusal.
            LastRefusal = new QuestRefusal((QuestFailure) e.Amount, e.Quest, (LastRefusal?.Serial ?? 0) + 1);
        }
    }

    /// <summary>Forgets what has been read (a reconnect replays it from the snapshot).</summary>
    public void Clear() => LastRefusal = null;

    /// <summary>
    /// What one incarnation's tables say about a vendor's quests: its contributions, converted
    /// to texts.
    /// </summary>
    public static IReadOnlyList<NpcQuest> AtNpc(SimContent content, string npcKindId, int level,
            QuestLogView log, InventoryView inventory) {
        // Inventory may be null, and CountOf turns that into a counter that reports zero for every
        // item.
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(log);
        List<NpcQuest> result = [];
        // The rules' results are copied into a fresh list, so the read-only wrapper handed out
        // never aliases anything QuestRules keeps.
        result.AddRange(QuestRules.AtNpc(content, npcKindId, level, log, CountOf(inventory))
            .Select(q => new NpcQuest(q.Quest, q.Standing)));
        return result.AsReadOnly();
    }

    /// <summary>The marker above one named body, in plain text (<c>!</c>, <c>?</c>, or nothing).</summary>
    public static QuestMarker Marker(SimContent content, string npcKindId, int level,
            QuestLogView log, InventoryView inventory)
        => npcKindId is null
            ? QuestMarker.None
            : QuestRules.MarkerFor(content, npcKindId, level, log, CountOf(inventory));

    /// <summary>
    /// The inventory's count, or zero with none to count: the local claimant is the only one
    /// that can speak the challenge, so nothing exposes a foreign player's counts through here.
    /// </summary>
    public static Func<int, long> CountOf(InventoryView? inventory)
        => inventory is null ? static _ => 0L : inventory.CountOf;
}
