using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// World &amp; Sim API, inventory: the local player's <see cref="InventoryView"/> (backpack +
/// equipment + gold), the latest refusal, and the move/destroy methods.
/// </summary>
public interface IInventory
{
    /// <summary>
    /// Null with no local player.
    /// </summary>
    InventoryView? Inventory { get; }

    InventoryRefusal? LastInventoryRefusal { get; }

    /// <summary>
    /// The count allows moving part of a stack; a refusal lands on LastInventoryRefusal.
    /// </summary>
    void MoveItem(ItemSlot from, ItemSlot to, int count);

    /// <summary>
    /// The count allows destroying part of a stack rather than the whole slot.
    /// </summary>
    void DestroyItem(ItemSlot slot, int count);
}

/// <summary>
/// NPC interaction: the open NPC window, the latest refusal, and the open/close methods.
/// </summary>
public interface IInteract
{
    NpcWindow OpenNpc { get; }
    NpcRefusal? LastNpcRefusal { get; }

    void TalkTo(int npcId);

    void CloseNpc();
}
