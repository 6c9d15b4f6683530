namespace Renvevik.Sim;

/// <summary>Where the items live.</summary>
public enum InventoryArea : byte
{
    Backpack = 1,
    Bag1,
    Bag2,
    Bag3,
    Bag4,
    /// <summary>The five bag slots themselves; hold a bag, or nothing.</summary>
    BagSlots,
    Equipment,
    BagFirst = Bag1,
    BagLast = Bag4,
}

/// <summary>Why a move did not happen.</summary>
public enum InventoryFailure : byte
{
    InvalidSlot = 1,
    EmptySlot,
    InvalidCount = 3,
    WrongSlot,
    LevelTooLow,
    WrongClass,
    BagNotEmpty,
    /// <summary>A bag may not go into one of its own slots.</summary>
    BagInsideItself,
    StackFull,
    BagsFull,
}

/// <summary>Why an item changed hands; carried on the gained and removed events.</summary>
public enum ItemReason : byte
{
    None = 0,
    StarterKit = 1,
    DevCommand,
    Destroyed,
    Loot,
    /// <summary>Bought at a vendor.</summary>
    Bought,
    /// <summary>Sold to a vendor.</summary>
    Sold,
    /// <summary>Bought back from the short buyback list.</summary>
    Buyback,
    Training,
    Quest,
    Respec,
}

/// <summary>Why looting did not happen.</summary>
public enum LootFailure : byte
{
    NoLoot = 1,
    TooFar,
    Dead,
    BagsFull,
    AlreadyTaken,
    PurseFull,
}
