/*
 * Holds the simulation state of each entity (players, mobs, NPCs and companions), mostly as public
 * mutable fields that simulation steps read and write directly. ToSnapshot projects that state
 * into an EntitySnapshot for a given realm and upcoming tick. HashInto feeds the fields into a
 * StateHasher in a fixed order, so two simulations holding the same state produce the same hash.
 * CorpseLoot keeps the gold and item stacks a corpse offers, shows its non-empty slots through
 * ToView and hashes itself as part of the entity's Loot map. QuestProgress keeps one counter per
 * quest objective.
 */
namespace Renvevik.Sim;

internal sealed class Entity
{
    /// <summary>
    /// Position and RespawnPoint both start at home, Health starts at combat.MaxHealth, and Level
    /// comes from the mob definition or defaults to 1. Only mobs start in MobState.Idle; every
    /// other kind starts in None. SpawnIndex starts at -1, which is not a valid slot index.
    /// </summary>
    public Entity(int id, EntityKind kind, float moveSpeed, CombatStats combat, System.Numerics.Vector3 home, MobDef? mob = null)
    {
        Id = id;
        Kind = kind;
        MoveSpeed = moveSpeed;
        Combat = combat;
        Home = home;
        RespawnPoint = home;
        Level = mob?.Level ?? 1;
        Mob = mob;
        Position = home;
        Grounded = true;
        Health = combat.MaxHealth;
        State = kind == EntityKind.Mob ? MobState.Idle : MobState.None;
        SpawnIndex = -1;
    }

    public int Id { get; }
    public EntityKind Kind { get; }
    public float MoveSpeed { get; }
    public CombatStats Combat { get; set; }
    public System.Numerics.Vector3 Home { get; }
    /// <summary>
    /// Null when no MobDef was passed to the constructor; Level, ToSnapshot and HashInto read it
    /// with null-conditional access.
    /// </summary>
    public MobDef Mob { get; }
    /// <summary>
    /// Starts equal to Home but is a separate field that can move, and it is the one hashed,
    /// whereas Home is read-only.
    /// </summary>
    public System.Numerics.Vector3 RespawnPoint;

    // Players only (§2.1).
    public ClassDef Class;
    public int Level;
    public int Xp;
    public StatBlock Stats;                      // BRAWN / GRACE / HEART / WITS (docs/07-progression.md).
    public int CombatTicksLeft;                  // §8
    public System.Collections.Generic.SortedSet<int> Credit; // §2.9; active player entity ids

    public NpcDef Npc { get; init; }             // docs/10-world.md
    public bool IsCasting => CastAbility != 0;
    public bool InForcedMotion => Forced.IsActive;
    public bool IsStunned => Totals.Stuns > 0;
    /// <summary>
    /// True under either a stun or an incapacitate; IsStunned checks stuns alone.
    /// </summary>
    public bool CantAct => Totals.Stuns > 0 || Totals.Incapacitates > 0;
    public bool IsSilenced => Totals.Silences > 0;
    public int SlowPercent => Totals.Slow;
    public bool Rooted => Totals.Roots > 0;
    public bool IsControlImmune => Totals.ControlImmunities > 0;
    public byte[] KnownRanks;
    public System.Collections.Generic.List<BuybackEntry> Buyback;

    /// <summary>
    /// Players rely on the combat countdown, while everything else relies on State. A non-mob
    /// entity keeps State None and so is never in combat here.
    /// </summary>
    public bool InCombat =>
        Kind == EntityKind.Player ? CombatTicksLeft > 0 : State is MobState.Chasing or MobState.Attacking;
    public bool IsCompanion => OwnerId != 0;

    // Mutable world state advanced by simulation steps and replaced by snapshots.
    public System.Numerics.Vector3 Position;
    public System.Numerics.Vector3 Velocity;
    public float Facing;
    public bool Grounded;
    public bool JumpHeldLast;
    public byte MoveDir;
    public bool Moving;
    public int Health;
    public bool IsDead;
    public int RespawnTicksLeft;
    public int TargetId;
    public bool AutoAttacking;
    public int SwingTicksLeft;
    public MobState State;

    // Combat-plumbing state (docs/06-combat.md, docs/09-abilities.md §8). Players only.
    public ResourceDef ResourceDef => Class?.Resource;
    public int Resource;
    public int ResourceMax;
    public int CastAbility;
    public int CastRank;
    public int CastTargetId;
    public long CastStartTick;
    public long CastEndTick;
    /// <summary>
    /// The getter packs position fields into a PlayerMotionState and turns the aura counts into
    /// tick values of 1 or 0, so motion code sees held, slowed and rooted states.
    /// </summary>
    public PlayerMotionState Motion
    {
        get => new()
        {
            Position = Position, Velocity = Velocity, Grounded = Grounded, JumpHeldLast = JumpHeldLast,
            Moving = Moving, MoveDir = MoveDir, IsDead = IsDead, Forced = Forced, HeldTicks = CantAct ? 1 : 0,
            SlowPercent = SlowPercent, SlowTicks = SlowPercent > 0 ? 1 : 0, RootTicks = Rooted ? 1 : 0,
        };
        // Only the movement fields are copied back. IsDead, HeldTicks, SlowTicks and RootTicks in
        // the incoming value are ignored, so death and control effects stay owned by other state.
        set
        {
            Position = value.Position;
            Velocity = value.Velocity;
            Grounded = value.Grounded;
            JumpHeldLast = value.JumpHeldLast;
            Moving = value.Moving;
            MoveDir = value.MoveDir;
            Forced = value.Forced;
        }
    }
    public ForcedMotionState Forced;
    public int ForcedAbility;
    public int ForcedRank;
    public long LastSpendTick;
    public int ReleaseTicksLeft;
    public int RaiseFromId;
    public int RaiseHealthPercent;
    public long RaiseEndsTick;
    public long GcdEndsTick;                     // 0 until first spend
    public long[] CooldownEnds;                  // [AbilityCatalog.AbilityCount]
    public uint LastActionNumber;                // highest accepted use_ability{Number}
    public int QueuedAbility;                    // queue slot; 0 when empty
    public uint QueuedAction;
    public bool ToldBehind;
    public System.Collections.Generic.List<Aura> Auras;
    /// <summary>
    /// IsStunned, CantAct, IsSilenced, SlowPercent, Rooted and IsControlImmune all derive from
    /// these counts.
    /// </summary>
    public AuraTotals Totals;
    public ThreatList Threat;
    public int TauntedBy;
    public long TauntEndsTick;
    public Inventory Inventory;
    public int Guard;

    // Lootables (players only; Sim.Loot.cs).
    public System.Collections.Generic.SortedDictionary<int, CorpseLoot> Loot;
    public int SpawnIndex;                      // mobs: the Game.Spawns slot for respawn

    // Quests (players only; Sim.Quests.cs).
    public long DiedTick;
    public bool Lingering;
    public System.Collections.Generic.List<QuestProgress> Quests;
    public System.Collections.Generic.SortedSet<int> QuestsDone;
    public int QuestVersion;

    // Talents (players only; Sim.Talents.cs).
    public TalentTreeDef TalentTree;
    public byte[] TalentRanks;
    public int TalentTreeVersion;               // state hash
    public int RespecStep;
    public long PlayedTicks;
    public long TicksSinceRespec;
    public TalentPassives Passives;
    public AbilityDef[] TalentAbilities;
    public byte[] TalentAbilityRanks;

    // Faction + duels (players only)
    public int DuelId;
    public byte[] DrLevels;
    public long[] DrResetsAt;
    public int Faction;
    public bool PvpToggle;
    public long PvpFlagUntilTick;
    public bool PvpDeath;
    public int RadianceNumber;
    public int SheetVersion;

    // Companions. OwnerId: 0 for a player character.
    public int OwnerId;
    public CompanionDef Companion;
    public System.Collections.Generic.SortedSet<int> Followers;
    public CompanionStance Stance;
    public int CommandTargetId;
    public long LostUntilTick;
    public long LifetimeEndsTick;

    /// <summary>
    /// ResourceMax is reported as 0 when the class has no resource definition, and the inventory
    /// version is -1 without an inventory. PvpToggle and PvpFlagTicksLeft are only reported on a
    /// PvE realm. The flag countdown is clamped at zero, so a flag ending at tick 1500 seen at tick
    /// 1200 gives 300, and one that ended at tick 1000 gives 0.
    /// </summary>
    public EntitySnapshot ToSnapshot(RealmType realm, long nextTick) =>
        new(Id, Kind, Position, Velocity, Facing, Health, Combat.MaxHealth, IsDead, TargetId,
            AutoAttacking, State, SwingTicksLeft, Grounded, Home, RespawnTicksLeft, Mob?.Id,
            JumpHeldLast, Level, Xp, InCombat, CantAct, Resource, ResourceDef == null ? 0 : ResourceMax, GcdEndsTick,
            Inventory?.Version ?? -1, SheetVersion, Npc?.Id, QuestVersion)
        {
            CastAbility = CastAbility, CastStartTick = CastStartTick, CastEndTick = CastEndTick,
            ReleaseTicksLeft = ReleaseTicksLeft, RaiseFromId = RaiseFromId, Forced = Forced,
            Faction = Faction, PvpToggle = PvpToggle && realm == RealmType.PvE,
            PvpFlagged = Kind == EntityKind.Player && FactionRules.IsFlagged(realm, PvpToggle, PvpFlagUntilTick, nextTick),
            PvpFlagTicksLeft = realm == RealmType.PvE
                ? (int)Math.Clamp(PvpFlagUntilTick - nextTick, 0, int.MaxValue) : 0,
            PvpDeath = PvpDeath, OwnerId = OwnerId,
        };

    /// <summary>
    /// The order of Add calls defines the hash, so reordering or inserting fields changes the
    /// result for identical state. Collections are preceded by their count, or by a sentinel when
    /// null, so adjacent lists cannot run together.
    /// </summary>
    public void HashInto(ref StateHasher h)
    {
        h.Add(Id); h.Add((int)Kind); h.Add(Position); h.Add(Velocity); h.Add(Facing);
        h.Add(MoveDir); h.Add(Moving ? 1 : 0);
        h.Add(Health); h.Add(IsDead ? 1 : 0); h.Add(RespawnTicksLeft);
        h.Add(TargetId); h.Add(AutoAttacking ? 1 : 0); h.Add(SwingTicksLeft); h.Add((int)State);
        h.Add(Grounded ? 1 : 0); h.Add(JumpHeldLast ? 1 : 0);
        h.Add(RespawnPoint); h.Add(Level); h.Add(Xp); h.Add(Combat.MaxHealth); h.Add(Combat.DamageMin); h.Add(Combat.DamageMax); h.Add(CombatTicksLeft);
        // A null Credit hashes the same as an empty set, since both add 0.
        h.Add(Credit?.Count ?? 0);
        // SortedSet enumerates in ascending order, so the same ids hash identically regardless of
        // insertion order.
        if (Credit != null) foreach (var c in Credit) h.Add(c);
        h.Add(Resource); h.Add(GcdEndsTick);
        h.Add(CooldownEnds?.Length ?? 0);
        if (CooldownEnds != null) foreach (var cd in CooldownEnds) h.Add(cd);
        h.Add((long)LastActionNumber); h.Add(QueuedAbility); h.Add((long)QueuedAction); h.Add(ToldBehind ? 1 : 0);
        h.Add(Auras?.Count ?? 0);
        // Auras are a List, so their order is part of the hash.
        if (Auras != null) foreach (var aura in Auras) aura.HashInto(ref h);
        if (Threat == null) h.Add(-1); else Threat.HashInto(ref h);
        h.Add(TauntedBy); h.Add(TauntEndsTick);
        h.Add(Stats.Brawn); h.Add(Stats.Grace); h.Add(Stats.Heart); h.Add(Stats.Wits);
        h.Add(Guard);
        if (Inventory == null) h.Add(-1); else Inventory.HashInto(ref h);
        h.Add(Npc?.Id.Length ?? -1);
        h.Add(KnownRanks?.Length ?? -1);
        if (KnownRanks != null) foreach (var rank in KnownRanks) h.Add(rank);
        h.Add(Buyback?.Count ?? -1);
        if (Buyback != null) foreach (var entry in Buyback) { h.Add(entry.Item); h.Add(entry.Count); h.Add(entry.Price); }
        h.Add(SpawnIndex); h.Add(DiedTick); h.Add(Lingering ? 1 : 0);
        h.Add(Quests?.Count ?? -1);
        // Each quest adds its id and its objective count before the counts themselves.
        if (Quests != null) foreach (var q in Quests) { h.Add(q.Quest); h.Add(q.Counts.Length); foreach (var c in q.Counts) h.Add(c); }
        h.Add(QuestsDone?.Count ?? -1);
        if (QuestsDone != null) foreach (var q in QuestsDone) h.Add(q);
        h.Add(ResourceMax); h.Add(CastAbility); h.Add(CastRank); h.Add(CastTargetId); h.Add(CastStartTick); h.Add(CastEndTick); h.Add(LastSpendTick);
        h.Add(ReleaseTicksLeft);
        h.Add(RaiseFromId); h.Add(RaiseHealthPercent); h.Add(RaiseEndsTick);
        h.Add(TalentRanks?.Length ?? -1);
        if (TalentRanks != null) foreach (var r in TalentRanks) h.Add(r);
        h.Add(TalentTreeVersion); h.Add(RespecStep); h.Add(PlayedTicks); h.Add(TicksSinceRespec);
        Forced.HashInto(ref h); h.Add(ForcedAbility); h.Add(ForcedRank);
        h.Add(DuelId);
        h.Add(DrLevels?.Length ?? -1);
        // DrResetsAt is read at the same index as DrLevels, so it must be at least as long as
        // DrLevels or this loop throws.
        if (DrLevels != null)
            for (var index = 0; index < DrLevels.Length; index++)
            {
                h.Add(DrLevels[index]);
                h.Add(DrResetsAt[index]);
            }
        h.Add(Faction); h.Add(PvpToggle ? 1 : 0); h.Add(PvpFlagUntilTick); h.Add(PvpDeath ? 1 : 0);
        h.Add(RadianceNumber);
        // The companion block is hashed only when at least one companion field differs from its
        // default. An ordinary player with all defaults adds nothing here, and the fixed tag marks
        // where the block begins.
        if (OwnerId != 0 || Followers != null || Stance != default
            || CommandTargetId != 0 || LostUntilTick != 0 || LifetimeEndsTick != 0)
        {
            h.Add(-7);
            h.Add(OwnerId);
            h.Add(Companion?.Id.Length ?? -1);
            // The companion id is hashed character by character after its length; a null companion
            // adds -1 and no characters.
            foreach (var c in Companion?.Id ?? string.Empty) h.Add(c);
            h.Add(Followers?.Count ?? -1);
            if (Followers != null) foreach (var id in Followers) h.Add(id);
            h.Add((int)Stance); h.Add(CommandTargetId); h.Add(LostUntilTick); h.Add(LifetimeEndsTick);
        }
        h.Add(Loot?.Count ?? 0);
        // SortedDictionary enumerates by ascending corpse id, keeping the hash independent of the
        // order in which loot was added.
        if (Loot != null) foreach (var (corpse, pending) in Loot) { h.Add(corpse); pending.HashInto(ref h); }
    }
}

// What a corpse holds; gold inline (docs/11-items.md "Gold"), items as stacks.
internal sealed class CorpseLoot
{
    public List<ItemStack> Items { get; } = [];
    public long Money;
    /// <summary>
    /// Gold of zero or less counts as none. An Items list with no entries, or only empty stacks,
    /// satisfies All, so such a corpse is empty.
    /// </summary>
    public bool IsEmpty => Money <= 0 && Items.All(stack => stack.IsEmpty);

    /// <summary>
    /// Each shown entry keeps its position in Items, so a later pick refers to the real slot. For
    /// example, Items of [sword, empty, potion] yields views for slots 0 and 2 only.
    /// </summary>
    public LootView ToView(int corpseId)
    {
        var shown = new List<LootItemView>();
        for (var slot = 0; slot < Items.Count; slot++)
        {
            if (!Items[slot].IsEmpty) shown.Add(new(slot, Items[slot].Item, Items[slot].Count));
        }
        return new(corpseId, Money, shown);
    }

    /// <summary>
    /// Empty stacks are hashed too, so the slot layout, not just the contents, affects the hash.
    /// </summary>
    public void HashInto(ref StateHasher hasher)
    {
        hasher.Add(Money);
        hasher.Add(Items.Count);
        foreach (var stack in Items)
        {
            hasher.Add(stack.Item);
            hasher.Add(stack.Count);
        }
    }
}

/// <summary>
/// Counts has one entry per objective and starts at zero. A negative objective count makes the
/// array allocation throw.
/// </summary>
internal sealed class QuestProgress(int quest, int objectives)
{
    public int Quest { get; } = quest;
    public int[] Counts { get; } = new int[objectives];
}
