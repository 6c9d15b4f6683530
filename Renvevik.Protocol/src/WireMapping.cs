using Renvevik.Sim;
using System.Numerics;

namespace Renvevik.Protocol;

/// <summary>
/// Explicit mapping between simulation types and wire DTOs.
/// This is the service decoupling boundary: simulation records remain internal rules types,
/// while the wire DTOs own serialization concerns. WireMapping converts between them.
/// </summary>
public static class WireMapping
{
    /// <summary>Protocol units per meter (centimetre posture, invariant 18).</summary>
    public const float UnitsPerMeter = 100f;

    // SimInput -> WireInput: the client sends its input as a WireInput.
    public static WireInput ToWire(SimInput input)
    {
        return new WireInput
        {
            Sequence = input.Sequence,
            MoveDir = input.MoveDir,
            Facing = input.Facing,
            Flags = input.Flags,
            TargetId = input.TargetId
        };
    }

    // WireInput -> SimInput: the server stamps the player's id and reconstitutes the simulation record.
    public static SimInput ToSim(WireInput input, int entityId)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The entity id comes from the caller, meaning the connection. Any id the client might
        // claim never enters the sim input.
        return new SimInput(entityId, input.Sequence, input.MoveDir, input.Facing, input.Flags,
            input.TargetId);
    }

    // SimEvent -> WireEvent: the tick is the batch's, so the DTO drops the per-event copy.
    public static WireEvent ToWire(in SimEvent e)
    {
        return Fill(new WireEvent(), in e);
    }

    // Fill an existing DTO from a sim event, for loops that reuse one per event (invariant 18).
    public static WireEvent Fill(WireEvent into, in SimEvent e)
    {
        ArgumentNullException.ThrowIfNull(into);
        into.Kind = e.Kind;
        into.SourceId = e.SourceId;
        into.TargetId = e.TargetId;
        into.Amount = e.Amount;
        into.Flags = e.Flags;
        into.Ability = e.Ability;
        into.Item = e.Item;
        into.Reason = e.Reason;
        into.Quest = e.Quest;
        return into;
    }

    /// <summary>
    /// The tick comes from the enclosing batch, because the wire event does not carry one.
    /// </summary>
    public static SimEvent ToSim(WireEvent e, long tick)
    {
        ArgumentNullException.ThrowIfNull(e);
        return new SimEvent(tick, e.Kind, e.SourceId, e.TargetId, e.Amount, e.Flags, e.Ability,
            e.Item, e.Reason, e.Quest);
    }

    // ---- Character actions (invariants 77, 82) -- one client-intent message for all of them. ----

    public static SimAction ToSim(WireAction action, int entityId)
    {
        ArgumentNullException.ThrowIfNull(action);
        // An unknown kind throws rather than being mapped to a no-op. Fields that a kind does not
        // use are ignored.
        return action.Kind switch
        {
            ActionKind.UseAbility =>
                new UseAbilityAction(entityId, action.Number, action.Ability),
            ActionKind.MoveItem => new MoveItemAction(entityId, action.Number,
                new ItemSlot(action.FromArea, action.FromIndex),
                new ItemSlot(action.ToArea, action.ToIndex), action.Count),
            ActionKind.DestroyItem => new DestroyItemAction(entityId, action.Number,
                new ItemSlot(action.FromArea, action.FromIndex), action.Count),
            ActionKind.OpenLoot => new OpenLootAction(entityId, action.Number, action.Corpse),
            ActionKind.TakeLoot =>
                new TakeLootAction(entityId, action.Number, action.Corpse, action.Entry),
            ActionKind.TakeAllLoot => new TakeAllLootAction(entityId, action.Number, action.Corpse),
            ActionKind.TalkToNpc => new TalkToNpcAction(entityId, action.Number, action.Npc),
            ActionKind.Buy =>
                new BuyAction(entityId, action.Number, action.Npc, action.Entry, action.Count),
            ActionKind.Sell => new SellAction(entityId, action.Number, action.Npc,
                new ItemSlot(action.FromArea, action.FromIndex)),
            ActionKind.Buyback =>
                new BuybackAction(entityId, action.Number, action.Npc, action.Entry),
            ActionKind.Learn =>
                new LearnAbilityAction(entityId, action.Number, action.Npc, action.Ability, action.Rank),
            ActionKind.AcceptQuest =>
                new AcceptQuestAction(entityId, action.Number, action.Npc, action.Quest),
            ActionKind.CompleteQuest => new CompleteQuestAction(entityId, action.Number, action.Npc,
                action.Quest, action.Entry),
            ActionKind.AbandonQuest =>
                new AbandonQuestAction(entityId, action.Number, action.Quest),
            ActionKind.ReleaseSpirit => new ReleaseSpiritAction(entityId, action.Number),
            ActionKind.AnswerRaise => new AnswerRaiseAction(entityId, action.Number, action.Entry == 1),
            ActionKind.SpendTalent => new SpendTalentAction(entityId, action.Number, action.Talent),
            ActionKind.ResetTalents => new ResetTalentsAction(entityId, action.Number, action.Npc),
            ActionKind.ChallengeDuel =>
                new ChallengeDuelAction(entityId, action.Number, action.Target),
            ActionKind.AnswerDuel => new AnswerDuelAction(entityId, action.Number, action.Entry == 1),
            ActionKind.YieldDuel => new YieldDuelAction(entityId, action.Number),
            ActionKind.SetPvp => new SetPvpAction(entityId, action.Number, action.Entry == 1),
            _ => throw new ArgumentException($"Unknown action kind {action.Kind}.", nameof(action)),
        };
    }

    // ClientIntent builders -- the client stamps the acting id and sequence.
    public static WireAction MoveItem(ItemSlot from, ItemSlot to, int count) => new()
    {
        Kind = ActionKind.MoveItem, FromArea = from.Area, FromIndex = from.Index,
        ToArea = to.Area, ToIndex = to.Index, Count = count
    };
    public static WireAction DestroyItem(ItemSlot slot, int count) => new()
    {
        Kind = ActionKind.DestroyItem, FromArea = slot.Area, FromIndex = slot.Index, Count = count
    };
    public static WireAction OpenLoot(int corpse) => new() { Kind = ActionKind.OpenLoot, Corpse = corpse };
    public static WireAction TakeLoot(int corpse, int entry) => new()
    { Kind = ActionKind.TakeLoot, Corpse = corpse, Entry = entry };
    public static WireAction TakeAllLoot(int corpse) => new() { Kind = ActionKind.TakeAllLoot, Corpse = corpse };
    public static WireAction TalkToNpc(int npc) => new() { Kind = ActionKind.TalkToNpc, Npc = npc };

    public static WireAction Buy(int npc, int entry, int count) => new()
    { Kind = ActionKind.Buy, Npc = npc, Entry = entry, Count = count };
    public static WireAction Sell(int npc, ItemSlot slot) => new()
    { Kind = ActionKind.Sell, Npc = npc, FromArea = slot.Area, FromIndex = slot.Index };
    public static WireAction Buyback(int npc, int entry) => new()
    { Kind = ActionKind.Buyback, Npc = npc, Entry = entry };
    public static WireAction Learn(int npc, int ability, int rank) => new()
    { Kind = ActionKind.Learn, Npc = npc, Ability = ability, Rank = rank };
    public static WireAction AcceptQuest(int npc, int quest) => new()
    { Kind = ActionKind.AcceptQuest, Npc = npc, Quest = quest };
    /// <summary>
    /// The reward choice travels in Entry, the same field CompleteQuest reads back in ToSim.
    /// </summary>
    public static WireAction CompleteQuest(int npc, int quest, int choice) => new()
    { Kind = ActionKind.CompleteQuest, Npc = npc, Quest = quest, Entry = choice };
    public static WireAction AbandonQuest(int quest) => new() { Kind = ActionKind.AbandonQuest, Quest = quest };
    public static WireAction ReleaseSpirit() => new() { Kind = ActionKind.ReleaseSpirit };
    /// <summary>
    /// Entry encodes the answer as 1 for accept and 0 for decline, which matches the Entry == 1
    /// check in ToSim.
    /// </summary>
    public static WireAction AnswerRaise(bool accept) => new()
    { Kind = ActionKind.AnswerRaise, Entry = accept ? 1 : 0 };
    public static WireAction SpendTalent(int talent) => new() { Kind = ActionKind.SpendTalent, Talent = talent };
    public static WireAction ResetTalents(int npc) => new() { Kind = ActionKind.ResetTalents, Npc = npc };
    public static WireAction ChallengeDuel(int target) => new() { Kind = ActionKind.ChallengeDuel, Target = target };
    public static WireAction AnswerDuel(bool accept) => new()
    { Kind = ActionKind.AnswerDuel, Entry = accept ? 1 : 0 };
    public static WireAction YieldDuel() => new() { Kind = ActionKind.YieldDuel };
    public static WireAction SetPvp(bool on) => new() { Kind = ActionKind.SetPvp, Entry = on ? 1 : 0 };

    // DuelState -> WireDuel, seen from the player with selfId (invariant 85).
    public static WireDuel ToWire(in DuelState duel, int selfId, long tick) => new()
    {
        Phase = duel.Phase,
        OpponentId = duel.OpponentOf(selfId),
        YouChallenged = duel.ChallengerId == selfId,
        FlagX = duel.Flag.X,
        FlagZ = duel.Flag.Z,
        PhaseTicksLeft = duel.PhaseTicksLeft(tick),
        OutOfBoundsTicksLeft = duel.OutOfBoundsTicksLeftOf(selfId)
    };

    // ---- Quest log (invariant 78): full initially, deltas afterwards ------------------------

    /// <summary>
    /// Describes the transition from <paramref name="before"/> (null = the client knows nothing)
    /// to <paramref name="now"/> as one or more DTOs; the first carries Full = (before == null).
    /// </summary>
    public static IReadOnlyList<WireQuestLog> ToWire(QuestLogView now, QuestLogView? before)
    {
        ArgumentNullException.ThrowIfNull(now);
        // Removals only make sense against a baseline. A full message sends none, since the client
        // starts from an empty log.
        int[] removed = before is null
            ? Array.Empty<int>()
            : before.Entries.Where(b => now.Find(b.Quest) is null).Select(b => b.Quest).ToArray();
        // An entry goes out when the client has no entry for that quest or the stored entry is not
        // equal. With no baseline this sends every entry.
        WireQuestEntry[] entries = now.Entries
            .Where(e => before?.Find(e.Quest) is not { } s || !s.Equals(e))
            .Select(e => new WireQuestEntry { Quest = e.Quest, Counts = e.Counts.ToArray() })
            .ToArray();
        int[] newlyCompleted = before is null
            ? now.Completed.ToArray()
            : now.Completed.Where(q => !before.IsCompleted(q)).ToArray();
        // Even an empty full message matters -- it is the baseline the deltas build on.
        if (before is not null && removed.Length == 0 && entries.Length == 0 && newlyCompleted.Length == 0)
            return Array.Empty<WireQuestLog>();

        var messages = new List<WireQuestLog>
        {
            new WireQuestLog
            {
                // Only the first 512 completions fit in this message. The rest follow in
                // completion-only messages further down.
                Full = before is null, Removed = removed, Entries = entries,
                Completed = newlyCompleted.Take(512).ToArray()
            }
        };
        // Every completed quest past the first 512 goes out in extra messages of up to 512 ids
        // each. Only the first message carries Full, Removed and Entries. For example, 1,300 newly
        // completed ids give three messages, with 512, 512 and 276 ids.
        for (int offset = 512; offset < newlyCompleted.Length; offset += 512)
            messages.Add(new WireQuestLog
            {
                Completed = newlyCompleted.Skip(offset).Take(512).ToArray()
            });
        return messages;
    }

    /// <summary>Applies one quest-log message to a client's view.</summary>
    public static QuestLogView Apply(QuestLogView log, WireQuestLog message)
    {
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(message);
        // A full message throws away every entry the client held. A delta first drops the quests
        // listed in Removed, then upserts the entries the message carries.
        List<QuestEntryView> entries = message.Full
            ? new List<QuestEntryView>()
            : log.Entries.Where(e => !message.Removed.Contains(e.Quest)).ToList();
        foreach (WireQuestEntry w in message.Entries)
        {
            var view = new QuestEntryView(w.Quest, [.. w.Counts]);
            // An entry whose quest already appears is replaced in place, so its list position
            // holds. A quest not seen before is appended at the end.
            int at = entries.FindIndex(e => e.Quest == w.Quest);
            if (at >= 0) entries[at] = view; else entries.Add(view);
        }
        // On a full message the completed set starts empty, so the baseline replaces the old
        // state. On a delta the new ids are merged into what the client already has. The sorted
        // set drops duplicates, so applying the same completions twice changes nothing.
        var completed = new SortedSet<int>(message.Full
            ? (IReadOnlyList<int>)Array.Empty<int>()
            : log.Completed);
        completed.UnionWith(message.Completed);
        return new QuestLogView(entries, [.. completed]);
    }

    // ---- NPC interaction windows (invariant 78) ----------------------------------------------

    public static WireVendorWindow ToWire(int npc, IReadOnlyList<BuybackEntry> buyback)
    {
        ArgumentNullException.ThrowIfNull(buyback);
        return new WireVendorWindow
        {
            Npc = npc,
            Buyback = buyback.Select(b => new WireBuybackEntry { Item = b.Item, Count = b.Count, Price = b.Price })
                .ToArray()
        };
    }

    public static BuybackEntry[] ToSim(WireVendorWindow message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return message.Buyback.Select(b => new BuybackEntry(b.Item, b.Count, b.Price)).ToArray();
    }

    public static WireLootWindow ToWire(LootView loot)
    {
        ArgumentNullException.ThrowIfNull(loot);
        return new WireLootWindow
        {
            Corpse = loot.CorpseId,
            Money = loot.Money,
            Items = loot.Items.Take(64).Select(i => new WireLootItem
            { Index = i.Index, Item = i.Item, Count = i.Count }).ToArray()
        };
    }

    public static LootView ToSim(WireLootWindow message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return new LootView(message.Corpse, message.Money,
            [.. message.Items.Select(i => new LootItemView(i.Index, i.Item, i.Count))]);
    }

    // ---- Inventory delta (invariant 77) ------------------------------------------------------

    /// <summary>
    /// Describes the transition from <paramref name="before"/> (null = the client knows nothing)
    /// to <paramref name="now"/>: only the slots that differ, one full-snapshot message from null.
    /// </summary>
    public static WireInventory ToWire(InventoryView now, InventoryView? before)
    {
        ArgumentNullException.ThrowIfNull(now);
        var changed = new List<WireItemSlot>();
        foreach (InventoryArea area in InventoryView.Areas)
            for (int index = 0; index < InventoryView.MaxSlots(area); index++)
            {
                var slot = new ItemSlot(area, index);
                ItemStack stack = now.At(slot);
                // From nothing, only occupied slots go out and empty slots are implied. Against a
                // baseline, any slot that differs goes out, including one that became empty. An
                // empty slot is sent as item 0 and count 0.
                if (before is null ? !stack.IsEmpty : stack != before.At(slot))
                    changed.Add(new WireItemSlot
                    {
                        Area = area, Index = index,
                        Item = stack.IsEmpty ? 0 : stack.Item, Count = stack.IsEmpty ? 0 : stack.Count
                    });
            }

        // Money is always sent whole rather than as a delta. A message with no changed slots still
        // carries it.
        return new WireInventory { Full = before is null, Money = now.Money, Slots = changed.ToArray() };
    }

    // ---- Quantization (units per meter = 100, invariant 18) ----

    /// <summary>Quantizes a world-space coordinate in metres to wire units (centimetres).</summary>
    public static int Quantize(float meters) => (int)MathF.Round(meters * UnitsPerMeter, MidpointRounding.AwayFromZero);

    /// <summary>Dequantizes a wire unit to world-space metres.</summary>
    public static float Dequantize(int units) => units / UnitsPerMeter;

    /// <summary>Quantizes a yaw angle (radians) to the 1-byte wire domain.</summary>
    public static byte QuantizeFacing(float yaw) => InputQuantizer.QuantizeMoveDir(yaw);

    /// <summary>Dequantizes a 1-byte wire facing value back to radians.</summary>
    public static float DequantizeFacing(byte facing) => InputQuantizer.DequantizeMoveDir(facing);

    // ---- EntitySnapshot -> EntityState ----

    public static EntityFlags FlagsOf(in EntitySnapshot e) =>
        (EntityFlags)((e.IsDead ? EntityFlags.Dead : EntityFlags.None)
                    | (e.IsGrounded ? EntityFlags.Grounded : EntityFlags.None)
                    | (e.AutoAttacking ? EntityFlags.AutoAttacking : EntityFlags.None)
                    | (e.IsStunned ? EntityFlags.Stunned : EntityFlags.None)
                    | (e.InCombat ? EntityFlags.InCombat : EntityFlags.None)
                    | (e.InForcedMotion ? EntityFlags.InForcedMotion : EntityFlags.None)
                    | (e.PvpFlagged ? EntityFlags.PvpFlagged : EntityFlags.None));

    /// <summary>
    /// The visible aura bar (invariant 79): the first 16 entries, with ticks left as of <paramref name="tick"/>.
    /// </summary>
    public static WireAura[] ToWire(IReadOnlyList<AuraView> auras, long tick)
    {
        ArgumentNullException.ThrowIfNull(auras);
        // Only the first 16 auras are sent. Any beyond that are dropped from the wire, and the
        // order of the input list decides which ones survive.
        int count = Math.Min(auras.Count, 16);
        if (count == 0) return Array.Empty<WireAura>();
        var wire = new WireAura[count];
        for (int i = 0; i < count; i++)
        {
            AuraView a = auras[i];
            wire[i] = new WireAura
            {
                Key = a.Key, Kind = a.Kind, TicksLeft = a.TicksLeft(tick), SourceId = a.SourceId,
                Value = a.Value, Harmful = a.Harmful, Stat = a.Stat
            };
        }
        return wire;
    }

    /// <summary>A wire entry back as a view, starting on the tick after <paramref name="tick"/>.</summary>
    public static AuraView ToSim(WireAura a, long tick)
    {
        ArgumentNullException.ThrowIfNull(a);
        // The view starts on the tick after the one given and ends TicksLeft ticks later. For
        // example, with tick 100 and TicksLeft 30 the aura spans 101 to 131.
        return new AuraView(a.Key, a.SourceId, a.Kind, a.Stat, a.Value, tick + 1, tick + 1 + a.TicksLeft,
            a.Harmful);
    }

    public static EntityState ToWire(in EntitySnapshot e, int mobIndex, int npcIndex = 0, long tick = 0)
    {
        return Fill(new EntityState(), in e, mobIndex, npcIndex, tick);
    }

    /// <summary>Fill an existing other-entity DTO from a snapshot (per-frame loops, invariant 18).</summary>
    public static EntityState Fill(EntityState into, in EntitySnapshot e, int mobIndex,
        int npcIndex = 0, long tick = 0)
    {
        ArgumentNullException.ThrowIfNull(into);
        into.CastAbility = e.CastAbility;
        // Progress is sampled at the tick passed in. The default tick of 0 gives progress as of
        // tick 0.
        into.CastProgress = QuantizeProgress(e.CastProgress(tick));
        into.Id = e.Id;
        into.Kind = e.Kind;
        into.Flags = FlagsOf(in e);
        into.X = Quantize(e.Position.X);
        into.Y = Quantize(e.Position.Y);
        into.Z = Quantize(e.Position.Z);
        into.Facing = QuantizeFacing(e.Facing);
        into.Health = e.Health;
        into.MaxHealth = e.MaxHealth;
        into.TargetId = e.TargetId;
        into.MobState = e.MobState;
        into.MobIndex = mobIndex;
        into.Level = e.Level;
        into.NpcIndex = npcIndex;
        // The faction is narrowed to one byte. Values outside 0..255 lose their high bits.
        into.Faction = (byte)e.Faction;
        return into;
    }

    // ---- EntitySnapshot -> SelfState ----

    /// <summary>
    /// Lossless at meter-level precision (velocity rides along unquantized for reconciliation).
    /// </summary>
    /// <param name="e">The snapshot of the receiving player.</param>
    /// <param name="resetCounter">
    /// The server-owned respawn counter (invariant 15). The caller must pass the current value;
    /// the snapshot never owns it.
    /// </param>
    public static SelfState ToSelf(in EntitySnapshot e, int resetCounter)
    {
        return Fill(new SelfState(), in e, resetCounter);
    }

    /// <summary>Fill an existing self DTO from a snapshot (per-frame loops, invariant 18).</summary>
    public static SelfState Fill(SelfState into, in EntitySnapshot e, int resetCounter)
    {
        ArgumentNullException.ThrowIfNull(into);
        into.Id = e.Id;
        // The self state keeps float metres and is not quantized, so reconciliation sees the exact
        // server position.
        into.X = e.Position.X;
        into.Y = e.Position.Y;
        into.Z = e.Position.Z;
        into.VelocityX = e.Velocity.X;
        into.VelocityY = e.Velocity.Y;
        into.VelocityZ = e.Velocity.Z;
        into.Facing = e.Facing;
        into.Health = e.Health;
        into.MaxHealth = e.MaxHealth;
        // JumpHeld exists only on the self DTO. MotionOf reads it back so a reconciled predictor
        // does not repeat an auto-jump.
        into.Flags = FlagsOf(in e) | (e.JumpHeld ? EntityFlags.JumpHeld : EntityFlags.None);
        into.TargetId = e.TargetId;
        into.ResetCounter = resetCounter;
        into.Level = e.Level;
        into.Xp = e.Xp;
        into.Resource = e.Resource;
        into.MaxResource = e.MaxResource;
        into.GcdEndsTick = e.GcdEndsTick;
        // The caller fills the full aura bar (invariant 79) from the unit; the default carries none.
        into.Auras = Array.Empty<WireAura>();
        into.CastAbility = e.CastAbility;
        into.CastStartTick = e.CastStartTick;
        into.CastEndTick = e.CastEndTick;
        into.ReleaseTicksLeft = e.ReleaseTicksLeft;
        into.RaiseFromId = e.RaiseFromId;
        // The respawn countdown only means something while dead. Living entities always send 0 so
        // the client shows no timer.
        into.AutoReturnTicksLeft = e.IsDead ? e.RespawnTicksLeft : 0;
        into.Forced = e.InForcedMotion ? ToWire(e.Forced) : null;
        // A reused DTO would otherwise keep the previous frame's duel. The caller must set it
        // after Fill.
        into.Duel = null;   // the caller fills it from its DuelSystem
        into.PvpToggle = e.PvpToggle;
        into.PvpFlagTicksLeft = e.PvpFlagTicksLeft;
        return into;
    }

    public static WireForcedMotion ToWire(in ForcedMotionState f) => new()
    {
        Kind = f.Kind, TargetId = f.TargetId, Speed = f.Speed, StopDistance = f.StopDistance,
        MaxRange = f.MaxRange, TicksLeft = f.TicksLeft, NeedsClearPath = f.NeedsClearPath
    };

    /// <summary>
    /// A null forced-motion DTO maps to the default state. MotionOf relies on this, since Fill
    /// sends null whenever the entity is not in forced motion.
    /// </summary>
    public static ForcedMotionState ToSim(WireForcedMotion f) => f is null
        ? default
        : new ForcedMotionState
        {
            Kind = f.Kind, TargetId = f.TargetId, Speed = f.Speed, StopDistance = f.StopDistance,
            MaxRange = f.MaxRange, TicksLeft = f.TicksLeft, NeedsClearPath = f.NeedsClearPath
        };

    /// <summary>0..1 cast/release progress quantized to one byte; 1.0 (complete) stays 255.</summary>
    public static byte QuantizeProgress(float progress) => (byte)Math.Clamp((int)(progress * 255f), 0, 255);

    /// <summary>
    /// The round trip loses up to one step of 1/255. For example, 127 comes back as about 0.498,
    /// not 0.5.
    /// </summary>
    public static float DequantizeProgress(byte progress) => progress / 255f;

    // ---- CharacterSheet <-> WireCharacterSheet (invariant 82) --------------------------------

    /// <summary>
    /// Both per-class tables ride along so the client mirrors everything the server computes from them.
    /// </summary>
    public static WireCharacterSheet ToWire(in CharacterSheet s, byte[]? abilityRanks = null,
        byte[]? talentRanks = null)
    {
        return new WireCharacterSheet
        {
            AbilityRanks = abilityRanks ?? Array.Empty<byte>(),
            TalentRanks = talentRanks ?? Array.Empty<byte>(),
            TalentPoints = s.TalentPoints, RespecPrice = s.RespecPrice, RespecKind = s.RespecKind,
            ClassId = s.ClassId,
            ClassName = s.ClassName, Level = s.Level, MaxLevel = s.MaxLevel, XpToNext = s.XpToNext,
            Brawn = s.Stats.Brawn, Grace = s.Stats.Grace, Heart = s.Stats.Heart, Wits = s.Stats.Wits,
            MaxHealth = s.MaxHealth, DamageMin = s.DamageMin, DamageMax = s.DamageMax,
            SwingTicks = s.SwingTicks, CritTenths = s.CritTenths, Guard = s.Guard,
            GuardTenths = s.GuardTenths
        };
    }

    /// <summary>
    /// XP does not travel in the sheet. The caller supplies it, for example from SelfState.Xp.
    /// </summary>
    public static CharacterSheet ToSim(WireCharacterSheet s, int xp)
    {
        ArgumentNullException.ThrowIfNull(s);
        return new CharacterSheet(s.ClassId, s.ClassName, s.Level, s.MaxLevel, xp, s.XpToNext,
            new StatBlock(s.Brawn, s.Grace, s.Heart, s.Wits), s.MaxHealth, s.DamageMin,
            s.DamageMax, s.SwingTicks, s.CritTenths, s.Guard, s.GuardTenths,
            s.TalentPoints, s.RespecPrice, s.RespecKind);
    }

    // ---- SelfState -> PlayerMotionState ----

    public static PlayerMotionState MotionOf(SelfState s)
    {
        ArgumentNullException.ThrowIfNull(s);
        var m = new PlayerMotionState
        {
            Position = new Vector3(s.X, s.Y, s.Z),
            Velocity = new Vector3(s.VelocityX, s.VelocityY, s.VelocityZ),
            Grounded = (s.Flags & EntityFlags.Grounded) != 0,
            // Auto-jump re-fires only after a jump key transition (invariant 13): the wire carries the
            // last-tick flag so a reconciled predictor does not jump.
            JumpHeldLast = (s.Flags & EntityFlags.JumpHeld) != 0,
            IsDead = (s.Flags & EntityFlags.Dead) != 0,
            Forced = ToSim(s.Forced)
        };
        // Rebuild the control halves from the aura bar (invariant 56): CC is CC on the wire too.
        foreach (WireAura a in s.Auras)
            switch (a.Kind)
            {
                // Stun and incapacitate both map onto the held-tick counter. Overlapping auras keep the
                // longest remaining duration instead of adding up.
                case AuraKind.Stun or AuraKind.Incapacitate:
                    m.HeldTicks = Math.Max(m.HeldTicks, a.TicksLeft); break;
                case AuraKind.Root:
                    m.RootTicks = Math.Max(m.RootTicks, a.TicksLeft); break;
                case AuraKind.Slow:
                    // The strongest slow wins. On a tie in strength, the longer one wins. For
                    // example, 30% for 10 ticks gives way to 50% for 5, but 50% for 5 gives way to
                    // 50% for 8.
                    if (a.Value > m.SlowPercent || (a.Value == m.SlowPercent && a.TicksLeft > m.SlowTicks))
                    { m.SlowPercent = a.Value; m.SlowTicks = a.TicksLeft; }
                    break;
            }
        return m;
    }

    // ---- WireEntity -> Vector3 helpers ----

    /// <summary>Dequantizes the X/Y/Z of another entity's state to world-space metres.</summary>
    public static Vector3 PositionOf(EntityState s)
    {
        ArgumentNullException.ThrowIfNull(s);
        return new Vector3(Dequantize(s.X), Dequantize(s.Y), Dequantize(s.Z));
    }

    public static Vector3 PositionOf(SelfState s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // The self position is already in metres, so no dequantization is needed, unlike
        // PositionOf for EntityState.
        return new Vector3(s.X, s.Y, s.Z);
    }
}
