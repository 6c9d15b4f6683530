using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>Looting: the lootable corpses, the open loot window, the latest refusal, and the loot actions.</summary>
public interface ILoot
{
    IReadOnlyList<int> LootableCorpses { get; }

    LootView OpenLoot { get; }

    LootRefusal? LastLootRefusal { get; }

    /// <summary>
    /// The loot window opens on OpenLoot; a refusal lands on LastLootRefusal.
    /// </summary>
    void OpenCorpse(int corpseId);

    void TakeLoot(int corpseId, int entry);

    void TakeAllLoot(int corpseId);

    void CloseLoot();
}
