namespace Renvevik.WorldApi;

using Renvevik.Sim;

/// <summary>A refused NPC request: why, and a serial that grows with every refusal.</summary>
public readonly record struct NpcRefusal(NpcFailure Reason, int Serial);

/// <summary>A refused quest request: why, which quest, and a serial that grows with every refusal.</summary>
public readonly record struct QuestRefusal(QuestFailure Reason, int Quest, int Serial);

/// <summary>A quest the open NPC has for the player, and where the player stands with it.</summary>
public readonly record struct NpcQuest(int Quest, QuestStanding Standing);

/// <summary>One objective of a quest as a line of text, and whether it is done.</summary>
public readonly record struct ObjectiveLine(string Text, bool Done);

/// <summary>One thing a vendor sells: its entry in the vendor's list, the item number and the price.</summary>
public readonly record struct VendorGoods(int Entry, int Item, long Price);

/// <summary>The open vendor window: the goods for sale and what the player can buy back.</summary>
public sealed record VendorView(IReadOnlyList<VendorGoods> Goods, IReadOnlyList<BuybackEntry> Buyback);

/// <summary>The open trainer window: whether it teaches the player's class, its line when not, and the rows.</summary>
public sealed record TrainerView(bool TeachesYou, string WrongClassLine, IReadOnlyList<TrainingRow> Rows);

/// <summary>
/// The NPC the player is talking to, from the simulation's events: which one is open and the
/// latest refusal. The vendor and trainer windows are derived from the open NPC.
/// </summary>
public sealed class NpcTracker
{
    /// <summary>The entity id of the NPC whose window is open, or 0.</summary>
    public int Open { get; private set; }

    public NpcRefusal? LastRefusal { get; private set; }

    /// <summary>Opens the window on a talk, and records a refusal addressed to the player.</summary>
    public void OnEvent(in SimEvent e, int selfId)
    {
        if (selfId == 0 || e.TargetId != selfId) return;
        if (e.Kind == SimEventKind.NpcTalked) Open = e.SourceId;
        else if (e.Kind == SimEventKind.NpcFailed)
            LastRefusal = new NpcRefusal((NpcFailure)e.Amount, (LastRefusal?.Serial ?? 0) + 1);
    }

    /// <summary>The open window for the NPC of this content id, or null when it is not in the content.</summary>
    public NpcWindow? Window(SimContent content, string npcId)
        => content.FindNpc(npcId) is { } npc ? new NpcWindow(Open, npc) : null;

    public void Close() => Open = 0;

    public void Clear()
    {
        Open = 0;
        LastRefusal = null;
    }

    /// <summary>The vendor window of the open NPC, or null when it sells nothing.</summary>
    public static VendorView? VendorOf(SimContent content, NpcWindow? open, IReadOnlyList<BuybackEntry> buyback)
    {
        if (open?.Npc.VendorId is not { } vendorId || content.FindVendor(vendorId) is not { } vendor) return null;
        var goods = new List<VendorGoods>(vendor.Items.Count);
        for (var i = 0; i < vendor.Items.Count; i++)
            goods.Add(new VendorGoods(i, content.ItemNumber(vendor.Items[i].ItemId), content.VendorPrice(vendor, vendor.Items[i])));
        return new VendorView(goods, buyback);
    }

    /// <summary>The trainer window of the open NPC, or null when it teaches nothing.</summary>
    public static TrainerView? TrainerOf(NpcWindow? open, string? classId, IReadOnlyList<TrainingRow> training)
    {
        if (open?.Npc.TrainerClassId is not { } trainerClass) return null;
        var teaches = string.Equals(trainerClass, classId, StringComparison.Ordinal);
        return new TrainerView(teaches, open.Npc.WrongClassLine, teaches ? training : []);
    }
}
