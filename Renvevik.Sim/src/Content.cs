using System.Numerics;

namespace Renvevik.Sim;

/// <summary>
/// A zone: its footprint (a ground plane on x/z), where a player arrives, and the mobs that
/// live in it.
/// </summary>
public sealed record ZoneDef(
    string Id,
    string Name,
    float SizeX,
    float SizeZ,
    GroundPoint PlayerSpawn,
    IReadOnlyList<MobSpawnDef> MobSpawns,
    IReadOnlyList<PropPlacementDef>? Props = null,
    IReadOnlyList<SpiritPointDef>? SpiritPoints = null)
{
    /// <summary>
    /// The positional parameter may be null; this property replaces it with an empty list, so
    /// callers never see null.
    /// </summary>
    public IReadOnlyList<PropPlacementDef> Props { get; init; } = Props ?? Array.Empty<PropPlacementDef>();

    /// <summary>The Spirit-recovery points of this zone — empty when none.</summary>
    public IReadOnlyList<SpiritPointDef> SpiritPoints { get; init; } = SpiritPoints ?? Array.Empty<SpiritPointDef>();

    /// <summary>The nearest Spirit-recovery point to <paramref name="p"/>, whatever its faction
    /// tag, or null when the zone has none. Ties on distance break by Id, so the pick is
    /// deterministic.</summary>
    public SpiritPointDef? NearestSpiritPoint(GroundPoint p)
        => NearestSpiritPoint(p, factionId: null, anyFaction: true);

    /// <summary>The nearest Spirit-recovery point to <paramref name="p"/> that serves
    /// <paramref name="factionId"/>: an untagged point serves any faction, a tagged one only
    /// its own. Ties on distance break by Id, keeping the pick deterministic.</summary>
    public SpiritPointDef? NearestSpiritPoint(GroundPoint p, string factionId)
        => NearestSpiritPoint(p, factionId, anyFaction: false);

    /// <summary>
    /// Shared scan behind both public overloads; anyFaction turns the faction filter off entirely.
    /// </summary>
    private SpiritPointDef? NearestSpiritPoint(GroundPoint p, string? factionId, bool anyFaction)
    {
        SpiritPointDef? best = null;
        // Read only once best is set; the zero is a placeholder, not a real distance.
        float bestDist = 0f;
        foreach (var sp in SpiritPoints)
        {
            // Outside the any-faction search, a tagged point is skipped unless its tag matches
            // ordinally; an untagged point (null FactionId) always passes, and a null factionId
            // matches only untagged points.
            if (!anyFaction && sp.FactionId != null && !string.Equals(sp.FactionId, factionId, StringComparison.Ordinal))
                continue;
            float dx = sp.Position.X - p.X;
            float dz = sp.Position.Z - p.Z;
            // Squared distance is enough for ranking and avoids a square root; e.g. a point 3
            // right and 4 ahead scores 25, beating one at 5 right and 1 ahead, which scores 26.
            float dist = dx * dx + dz * dz;
            // The first surviving point is taken unconditionally, so bestDist's starting zero is
            // never compared. An exact distance tie goes to the ordinally smaller Id, making the
            // result independent of list order.
            if (best is null || dist < bestDist || (dist == bestDist && string.CompareOrdinal(sp.Id, best.Id) < 0))
            {
                best = sp;
                bestDist = dist;
            }
        }

        // Null when the zone has no points or none serve the faction.
        return best;
    }

    /// <summary>The NPC placements of this zone, in declaration order.</summary>
    public IReadOnlyList<NpcPlacementDef> Npcs { get; init; } = Array.Empty<NpcPlacementDef>();

    /// <summary>True if a position is within the zone's horizontal footprint.</summary>
    public bool Contains(GroundPoint p)
        => p.X >= 0f && p.X <= SizeX && p.Z >= 0f && p.Z <= SizeZ;
}

/// <summary>
/// The authored content of the sim: the player, one zone and its mobs, and the content catalogs.
/// </summary>
public sealed record SimContent(
    PlayerDef Player,
    ZoneDef Zone,
    IReadOnlyList<MobDef> Mobs,
    IReadOnlyList<PropDef>? Props = null)
{
    /// <summary>
    /// Same null-to-empty rule as the zone's Props: a null argument becomes an empty list.
    /// </summary>
    public IReadOnlyList<PropDef> Props { get; init; } = Props ?? Array.Empty<PropDef>();

    /// <summary>
    /// The playable job/class roster — empty by default.
    /// </summary>
    public IReadOnlyList<ClassDef> Classes { get; init; } = Array.Empty<ClassDef>();

    /// <summary>The XP-per-level table.</summary>
    public ProgressionDef Progression { get; init; } = ProgressionDef.Standard;

    /// <summary>The Weariness ladder, or null when none.</summary>
    public WearinessDef? Weariness { get; init; }

    /// <summary>
    /// The authored abilities, in content order (an ability's number is its 1-based index).
    /// </summary>
    public IReadOnlyList<AbilityDef> Abilities { get; init; } = Array.Empty<AbilityDef>();

    /// <summary>The ability with this 1-based number, or null when out of range.</summary>
    public AbilityDef? AbilityByNumber(int number)
        => number >= 1 && number <= Abilities.Count ? Abilities[number - 1] : null;

    /// <summary>The catalog items, in content order (an item's catalog Id is its 1-based index).</summary>
    public IReadOnlyList<ItemDef> Items { get; init; } = Array.Empty<ItemDef>();

    /// <summary>The drop tables, resolved by Id from a mob's DropTableId.</summary>
    public IReadOnlyList<LootTableDef> LootTables { get; init; } = Array.Empty<LootTableDef>();

    /// <summary>The item with this 1-based catalog number, or null when out of range.</summary>
    public ItemDef? ItemByNumber(int number)
        => number >= 1 && number <= Items.Count ? Items[number - 1] : null;

    /// <summary>The 1-based catalog number of the item with this Id, or 0 when absent (mirrors <see cref="AbilityNumber"/>).</summary>
    public int ItemNumber(string id)
    {
        // A linear ordinal scan that returns the first match, so with duplicate Ids the earlier
        // entry wins and later ones can't be reached by Id. Numbers are positions, so reordering
        // or inserting items renumbers every later item.
        for (int i = 0; i < Items.Count; i++)
            if (string.Equals(Items[i].Id, id, StringComparison.Ordinal)) return i + 1;
        return 0;
    }

    /// <summary>
    /// The 1-based catalog number of the ability with this Id among <see cref="Abilities"/>, or
    /// 0 when absent. Mirrors <see cref="ItemNumber"/>/<see cref="FactionNumber"/>.
    /// </summary>
    public int AbilityNumber(string id)
    {
        // First match wins here too; the returned number is only meaningful against this same list
        // order.
        for (int i = 0; i < Abilities.Count; i++)
            if (string.Equals(Abilities[i].Id, id, StringComparison.Ordinal)) return i + 1;
        return 0;
    }

    /// <summary>The class with this Id, or null when none matches.</summary>
    public ClassDef? FindClass(string id)
    {
        // The first class with a matching Id is returned, and the comparison is ordinal, so it is
        // case-sensitive.
        for (int i = 0; i < Classes.Count; i++)
            if (string.Equals(Classes[i].Id, id, StringComparison.Ordinal)) return Classes[i];
        return null;
    }

    /// <summary>Look up a prop declaration by Id, or null when none matches.</summary>
    public PropDef? FindProp(string id)
    {
        for (int i = 0; i < Props.Count; i++)
            if (string.Equals(Props[i].Id, id, StringComparison.Ordinal)) return Props[i];
        return null;
    }

    /// <summary>Look up a mob declaration by Id, or null when none matches.</summary>
    public MobDef? FindMob(string id)
    {
        for (int i = 0; i < Mobs.Count; i++)
            if (string.Equals(Mobs[i].Id, id, StringComparison.Ordinal)) return Mobs[i];
        return null;
    }

    /// <summary>The NPC catalog, in content order (an NPC's catalog number is its 1-based index).</summary>
    public IReadOnlyList<NpcDef> Npcs { get; init; } = Array.Empty<NpcDef>();

    /// <summary>Look up an NPC declaration by Id, or null when none matches.</summary>
    public NpcDef? FindNpc(string id)
    {
        // Reuses the number lookup so an Id and its catalog number always resolve to the same NPC;
        // 0 means absent and keeps index -1 from being read.
        int num = NpcNumber(id);
        return num == 0 ? null : Npcs[num - 1];
    }

    /// <summary>The 1-based catalog number of the NPC with this Id, or 0 when absent (mirrors ItemNumber/FactionNumber).</summary>
    public int NpcNumber(string id)
    {
        // Zero is never a valid 1-based number, so it can stand for "absent" without clashing with
        // a real NPC.
        for (int i = 0; i < Npcs.Count; i++)
            if (string.Equals(Npcs[i].Id, id, StringComparison.Ordinal)) return i + 1;
        return 0;
    }

    /// <summary>The NPC with this 1-based catalog number, or null when out of range.</summary>
    public NpcDef? NpcByNumber(int number)
        => number >= 1 && number <= Npcs.Count ? Npcs[number - 1] : null;

    /// <summary>Every vendor, in content order.</summary>
    public IReadOnlyList<VendorDef> Vendors { get; init; } = Array.Empty<VendorDef>();

    /// <summary>Look up a vendor by Id, or null when none matches.</summary>
    public VendorDef? FindVendor(string id)
    {
        for (int i = 0; i < Vendors.Count; i++)
            if (string.Equals(Vendors[i].Id, id, StringComparison.Ordinal)) return Vendors[i];
        return null;
    }

    /// <summary>
    /// The effective price of one vendor entry — the entry's own price override when present,
    /// otherwise the item's posted price (<see cref="ItemDef.BuyPrice"/>). Resolves the entry's
    /// ItemId to its catalog number via <see cref="ItemNumber"/>, then the item. An entry naming
    /// no catalog item prices at zero.
    /// </summary>
    public long VendorPrice(VendorDef vendor, VendorItemDef entry)
    {
        // The vendor is checked but not otherwise read; the price depends only on the entry and
        // the catalog.
        ArgumentNullException.ThrowIfNull(vendor);
        ArgumentNullException.ThrowIfNull(entry);
        // The entry's own Price wins even when it is zero. Otherwise ItemId goes through
        // ItemNumber, and an unknown Id gives 0, which ItemByNumber rejects as out of range,
        // giving null and finally price 0. So an item priced 40 with no override costs 40, and an
        // entry naming an absent item costs 0.
        return entry.Price ?? ItemByNumber(ItemNumber(entry.ItemId))?.BuyPrice ?? 0;
    }

    /// <summary>Look up a drop table by Id, or null when none matches.</summary>
    public LootTableDef? FindLootTable(string id)
    {
        for (int i = 0; i < LootTables.Count; i++)
            if (string.Equals(LootTables[i].Id, id, StringComparison.Ordinal)) return LootTables[i];
        return null;
    }

    /// <summary>The quest catalog, in content order — a quest's number is its 1-based index.</summary>
    public IReadOnlyList<QuestDef> Quests { get; init; } = Array.Empty<QuestDef>();

    /// <summary>The quest with this 1-based catalog number, or null when out of range.</summary>
    public QuestDef? QuestByNumber(int number)
        => number >= 1 && number <= Quests.Count ? Quests[number - 1] : null;

    /// <summary>The 1-based catalog number of the quest with this Id, or 0 when absent (mirrors NpcNumber/ItemNumber).</summary>
    public int QuestNumber(string id)
    {
        // The same position-based numbering as items and NPCs: changing quest order changes quest
        // numbers.
        for (int i = 0; i < Quests.Count; i++)
            if (string.Equals(Quests[i].Id, id, StringComparison.Ordinal)) return i + 1;
        return 0;
    }

    /// <summary>Every talent tree (one class each) — default empty.</summary>
    public IReadOnlyList<TalentTreeDef> TalentTrees { get; init; } = Array.Empty<TalentTreeDef>();

    /// <summary>One class's talent tree, or null when that class has none.</summary>
    public TalentTreeDef? FindTalentTree(string classId)
    {
        // Matched by ClassId, not by tree Id; if two trees share a class, only the first is found.
        for (int i = 0; i < TalentTrees.Count; i++)
            if (string.Equals(TalentTrees[i].ClassId, classId, StringComparison.Ordinal)) return TalentTrees[i];
        return null;
    }

    /// <summary>The world's factions, by catalog number — a faction's 1-based index here is its intern id.</summary>
    public IReadOnlyList<FactionDef> Factions { get; init; } = Array.Empty<FactionDef>();

    /// <summary>The 1-based index of the faction with this Id, or 0 when absent (mirrors NpcNumber).</summary>
    public int FactionNumber(string id)
    {
        // A faction's number is its intern id, so reordering Factions changes the id of every
        // faction after the change.
        for (int i = 0; i < Factions.Count; i++)
            if (string.Equals(Factions[i].Id, id, StringComparison.Ordinal)) return i + 1;
        return 0;
    }

    /// <summary>The faction with this 1-based catalog number, or null when out of range.</summary>
    public FactionDef? FactionByNumber(int number)
        => number >= 1 && number <= Factions.Count ? Factions[number - 1] : null;

    /// <summary>Look up a faction by Id, or null when none matches.</summary>
    public FactionDef? FindFaction(string id)
    {
        for (int i = 0; i < Factions.Count; i++)
            if (string.Equals(Factions[i].Id, id, StringComparison.Ordinal)) return Factions[i];
        return null;
    }

    /// <summary>The world's companion catalog — default empty.</summary>
    public IReadOnlyList<CompanionDef> Companions { get; init; } = Array.Empty<CompanionDef>();

    /// <summary>Look up a companion by Id, or null when none matches.</summary>
    public CompanionDef? FindCompanion(string id)
    {
        for (int i = 0; i < Companions.Count; i++)
            if (string.Equals(Companions[i].Id, id, StringComparison.Ordinal)) return Companions[i];
        return null;
    }
}
