using MessagePack;
using Renvevik.Sim;

namespace Renvevik.Protocol;

/// <summary>
/// A client-submitted gameplay, social or inventory command.
/// </summary>
[MessagePackObject]
public sealed class WireAction
{
    /// <summary>Client-assigned, echoed in the action's result.</summary>
    [Key(0)] public uint Number { get; set; }

    /// <summary>The input sequence this action must follow; 0 = independent.</summary>
    [Key(1)] public uint AfterInput { get; set; }

    /// <summary>Which command (wire key 2).</summary>
    [Key(2)] public ActionKind Kind { get; set; }

    /// <summary>Ability use: the ability's catalog number (wire key 3).</summary>
    [Key(3)] public int Ability { get; set; }

    /// <summary>Item action: source area (wire key 4).</summary>
    [Key(4)] public InventoryArea FromArea { get; set; }
    /// <summary>The source slot index (wire key 5).</summary>
    [Key(5)] public int FromIndex { get; set; }

    /// <summary>Item action: target area (wire key 6).</summary>
    [Key(6)] public InventoryArea ToArea { get; set; }
    /// <summary>The destination slot index (wire key 7).</summary>
    [Key(7)] public int ToIndex { get; set; }

    /// <summary>Item count (wire key 8).</summary>
    [Key(8)] public int Count { get; set; }

    /// <summary>Looting: the lootable corpse's id (wire key 9).</summary>
    [Key(9)] public int Corpse { get; set; }

    /// <summary>Vendor purchase: the catalog entry number (wire key 10).</summary>
    [Key(10)] public int Entry { get; set; }
    /// <summary>Vendor trade: the vendor NPC's id (wire key 11).</summary>
    [Key(11)] public int Npc { get; set; }

    /// <summary>Rank or quantity, where the command carries one (wire key 12).</summary>
    [Key(12)] public int Rank { get; set; }

    /// <summary>Quest commands: the quest number (wire key 13).</summary>
    [Key(13)] public int Quest { get; set; }

    /// <summary>Talent spending: the talent's catalog index (wire key 14).</summary>
    [Key(14)] public int Talent { get; set; }

    /// <summary>The command's target id (wire key 15).</summary>
    [Key(15)] public int Target { get; set; }
}
