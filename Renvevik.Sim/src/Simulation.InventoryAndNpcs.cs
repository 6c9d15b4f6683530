using System.Numerics;

namespace Renvevik.Sim;

public sealed partial class Simulation
{
    // The newest harmful aura a cleanse can take off.
    private static Aura NewestHarmful(Entity e)
    {
        // A later aura wins ties on StartTick because of >=, so among auras begun on the same tick
        // the last one in the list is taken. Keys -1 and -2 are never picked.
        Aura newest = null;
        if (e.Auras is null) return null;
        foreach (var aura in e.Auras)
            if (aura.Harmful && aura.Key != -1 && aura.Key != -2 &&
                (newest is null || aura.StartTick >= newest.StartTick))
                newest = aura;
        return newest;
    }

    private void Cleanse(Entity user, Entity target)
    {
        // With nothing to take off, the cleanse does nothing and emits no event.
        if (NewestHarmful(target) is not { } aura) return;
        Emit(SimEventKind.Cleansed, user.Id, target.Id, 0, SimEventFlags.None, aura.Key);
        RemoveAura(target, target.Auras.IndexOf(aura));
    }

    // Scales this entity's threat on every mob that holds it, by a percentage.
    private void ScaleThreat(Entity user, int percent)
    {
        // Integer math rounds down: a threat of 7 at 150 percent becomes 10. At 0 percent the
        // entry stays, with zero threat, rather than being removed.
        foreach (var mob in _mobs)
            if (mob.Threat is { } threat && threat.Contains(user.Id))
                threat.Set(user.Id, threat.Get(user.Id) * percent / 100);
    }

    private void OfferRaise(Entity raiser, Entity dead, int healthPercent)
    {
        dead.RaiseFromId = raiser.Id;
        dead.RaiseHealthPercent = healthPercent;
        // An offer lasts 1200 ticks from now. A newer offer overwrites an older one, since there
        // is only one set of raise fields.
        dead.RaiseEndsTick = Now + 1200;
        Emit(SimEventKind.RaiseOffered, raiser.Id, dead.Id, healthPercent);
    }

    private static void ClearRaiseOffer(Entity e)
    {
        e.RaiseFromId = 0;
        e.RaiseHealthPercent = 0;
        e.RaiseEndsTick = 0;
    }

    private void AnswerRaise(Entity player, AnswerRaiseAction answer)
    {
        if (!player.IsDead || player.RaiseFromId == 0)
        {
            Fail(player, 0, AbilityFailure.NoOffer);
            return;
        }

        var raiserId = player.RaiseFromId;
        var healthPercent = player.RaiseHealthPercent;
        // The offer is cleared before the answer is checked, so it's spent whether accepted or
        // declined and can't be answered twice.
        ClearRaiseOffer(player);
        if (!answer.Accept)
        {
            Emit(SimEventKind.RaiseDeclined, player.Id, raiserId);
            return;
        }

        player.IsDead = false;
        player.RespawnTicksLeft = 0;
        player.ReleaseTicksLeft = 0;
        // Widened to long so a large MaxHealth times the percent can't overflow. The result is
        // clamped to at least 1, so a 0 percent offer still raises at 1 health.
        player.Health = Math.Clamp((int)((long)player.Combat.MaxHealth * healthPercent / 100), 1,
            player.Combat.MaxHealth);
        player.Velocity = Vector3.Zero;
        SnapToGround(player);
        player.SwingTicksLeft = 0;
        player.Resource = StartResource(player);
        // Positions and liveness changed, so the spatial grids must be rebuilt.
        MarkGridsStale(true, false);
        Emit(SimEventKind.Raised, raiserId, player.Id, player.Health);
    }

    private void ReleaseSpirit(Entity player)
    {
        if (!player.IsDead)
        {
            Fail(player, 0, AbilityFailure.NoOffer);
            return;
        }

        // Release is refused while the timer still runs; a raise zeroes that timer along with the
        // respawn timer.
        if (player.ReleaseTicksLeft > 0)
        {
            Fail(player, 0, AbilityFailure.NotReady);
            return;
        }

        Respawn(player);
        MarkGridsStale(true, false);
    }

    public bool TryGetInventory(int id, out InventoryView view)
    {
        if (_entities.TryGetValue(id, out var entity) && entity.Inventory is { } inventory)
        {
            view = inventory.ToView();
            return true;
        }

        view = InventoryView.Empty;
        return false;
    }

    /// <summary>
    /// -1 means no such entity or no inventory, which sets it apart from any real version number.
    /// </summary>
    public int InventoryVersion(int id) =>
        _entities.TryGetValue(id, out var entity) && entity.Inventory is { } inventory ? inventory.Version : -1;

    // What has to survive a reconnect. Null when no such player is here.
    public SavedInventory SaveInventory(int id)
    {
        if (!_entities.TryGetValue(id, out var entity) || entity.Inventory is not { } stored) return null;
        var items = new List<SavedItem>();
        foreach (var area in Inventory.AllAreas)
            for (var slot = 0; slot < stored.SizeOf(area); slot++)
            {
                var where = new ItemSlot(area, slot);
                var stack = stored.At(where);
                if (!stack.IsEmpty)
                    items.Add(new SavedItem(where, Content.ItemByNumber(stack.Item).Id, stack.Count));
            }

        return new SavedInventory(items, stored.Money, stored.StarterKitGiven);
    }

    // The saved items that couldn't be put back where they were.
    public static IReadOnlyList<SavedItem> DroppedOnLoad(SimContent content, SavedInventory saved)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(saved);
        return Restore(new Inventory(content), content, saved);
    }

    /// <summary>
    /// Two passes over the same list: pass 0 restores only bag-slot items, pass 1 everything else,
    /// so a bag's capacity exists before anything is placed inside it. Each item is tried once; a
    /// refused one goes to the lost list and is not retried.
    /// </summary>
    private static List<SavedItem> Restore(Inventory inventory, SimContent content, SavedInventory saved)
    {
        var lost = new List<SavedItem>();
        // The bags themselves first, so the room they give is there for their contents.
        for (var pass = 0; pass < 2; pass++)
            foreach (var item in saved.Items)
                if (item.Slot.Area == InventoryArea.BagSlots == (pass == 0) &&
                    !inventory.TryRestore(item.Slot, content.ItemNumber(item.ItemId), item.Count))
                    lost.Add(item);

        // Saved money is clamped into 0..MaxMoney rather than rejected.
        inventory.Money = Math.Clamp(saved.Money, 0, Inventory.MaxMoney);
        inventory.StarterKitGiven = saved.StarterKitGiven;
        return lost;
    }

    // Restores a saved inventory, then gives a player their class kit, once: each item is worn
    // where it can be, and anything that won't go on waits in the bags.
    private void SetUpInventory(Entity player, SavedInventory saved)
    {
        var inventory = new Inventory(Content);
        player.Inventory = inventory;
        if (saved is not null)
        {
            // Lost items are dropped silently here; DroppedOnLoad exposes the same list on a
            // throwaway inventory.
            Restore(inventory, Content, saved);
        }

        // StarterKitGiven comes back from the save, so a restored player never gets a second kit.
        if (inventory.StarterKitGiven || player.Class is not { } cls) return;

        foreach (var entry in cls.StartingItems)
        {
            var item = Content.ItemNumber(entry.ItemId);
            if (item == 0 || entry.Count < 1) continue;

            var placed = 0;
            while (placed < entry.Count && inventory.TryWear(item, player.Level, player.Class)) placed++;
            if (placed < entry.Count && inventory.Add(item, entry.Count - placed) is null) placed = entry.Count;
            if (placed > 0)
                Emit(SimEventKind.ItemGained, 0, player.Id, placed, SimEventFlags.None, 0, item,
                    ItemReason.StarterKit);
        }

        inventory.StarterKitGiven = true;
    }

    private void ApplyInventoryAction(Entity player, SimAction action)
    {
        if (player.Inventory is not { } inventory) return;

        if (action is MoveItemAction move)
        {
            if (inventory.Move(player.Level, player.Class, move.From, move.To, move.Count) is { } problem)
            {
                FailInventory(player, problem);
                return;
            }

            // A bag's worth of leather shouldn't change how hard you hit.
            if (move.From.Area == InventoryArea.Equipment || move.To.Area == InventoryArea.Equipment)
                ApplyLevel(player, fullHealth: false);
        }
        else if (action is DestroyItemAction destroy)
        {
            if (inventory.Destroy(destroy.Slot, destroy.Count, out var removed) is { } problem)
            {
                FailInventory(player, problem);
                return;
            }

            Emit(SimEventKind.ItemRemoved, 0, player.Id, removed.Count, SimEventFlags.None, 0, removed.Item,
                ItemReason.Destroyed);
            // Destroying worn gear is a move to nowhere; count it as one, or the stats it gave linger.
            if (destroy.Slot.Area == InventoryArea.Equipment) ApplyLevel(player, fullHealth: false);
        }
    }

    private void FailInventory(Entity player, InventoryFailure why) =>
        Emit(SimEventKind.InventoryFailed, 0, player.Id, (byte)why, SimEventFlags.None, 0, 0, ItemReason.None);

    // Everything worn, summed. Walks the equip areas in order, so the sum (and the scaling it
    // drives) is identical on every client.
    private (StatBlock Stats, int Guard, WeaponStats Weapon) Gear(Entity e)
    {
        if (e.Inventory is not { } inventory) return (default, 0, null);

        var stats = default(StatBlock);
        var guard = 0;
        WeaponStats weapon = null;
        // Relies on EquipSlot values from Weapon to Feet being contiguous; a slot added
        // outside that range would never be counted.
        for (var area = EquipSlot.Weapon; area <= EquipSlot.Feet; area++)
        {
            var def = Content.ItemByNumber(inventory.Worn(area));
            if (def is null) continue;
            stats += def.Stats;
            guard += def.Guard;
            if (area == EquipSlot.Weapon) weapon = def.Weapon;
        }

        return (stats, guard, weapon);
    }

    private (int EntityId, string Error) GiveItem(GiveItemCommand command)
    {
        if (!TryGetPlayerOrReject(command.EntityId, out var player, out var problem))
            return (command.EntityId, problem);
        var item = Content.ItemNumber(command.ItemId);
        if (item == 0) return (player.Id, $"No item '{command.ItemId}'.");
        // The count is bounded before Add, so a huge dev command can't strain the inventory.
        if (command.Count is < 1 or > 1000)
            return (player.Id, $"Count {command.Count} is outside 1..1000.");
        if (player.Inventory.Add(item, command.Count) is not null)
            return (player.Id,
                $"No room for {command.Count} x '{command.ItemId}' in entity {player.Id}'s bags.");

        Emit(SimEventKind.ItemGained, 0, player.Id, command.Count, SimEventFlags.None, 0, item, ItemReason.DevCommand);
        return (player.Id, null);
    }

    private (int EntityId, string Error) GiveMoney(GiveMoneyCommand command)
    {
        if (!TryGetPlayerOrReject(command.EntityId, out var player, out var problem))
            return (command.EntityId, problem);
        if (command.Copper is < 1 or > 1_000_000_000)
            return (player.Id, $"Copper {command.Copper} is outside 1..1000000000.");
        if (!player.Inventory.TryChangeMoney(command.Copper))
            return (player.Id,
                $"Entity {player.Id} can't hold that much money (at most {Inventory.MaxMoney} copper).");

        // The cast to int is sound only because the copper was bounded to one billion above.
        Emit(SimEventKind.MoneyChanged, 0, player.Id, (int)command.Copper, SimEventFlags.None, 0, 0,
            ItemReason.DevCommand);
        return (player.Id, null);
    }

    // How many sightline checks the walls have had to answer.
    public long SightChecks { get; private set; }

    // Of those, how many walls said no — proof that a wall answers a no and not just a yes.
    public long SightBlocked { get; private set; }

    // True when nothing blocks either point from seeing the other — and counted, so a playtest can
    // tell that the walls are really in the way rather than assume it.
    private bool InSight(Entity from, Entity to) => ReferenceEquals(from, to) || InSight(from.Position, to.Position);

    private bool InSight(Vector3 from, Vector3 to)
    {
        var obstacles = _motion.Obstacles;
        // With no walls loaded the check answers yes without being counted, so SightChecks stays
        // at zero on open maps.
        if (obstacles.Count == 0) return true;

        SightChecks++;
        if (obstacles.HasLineOfSight(OnPlane(from), OnPlane(to))) return true;

        SightBlocked++;
        return false;
    }

    public bool TryGetLoot(int corpseId, int playerId, out LootView view)
    {
        if (_entities.TryGetValue(corpseId, out var corpse) && corpse.Loot is not null &&
            corpse.Loot.TryGetValue(playerId, out var loot))
        {
            view = loot.ToView(corpseId);
            return true;
        }

        view = new LootView(corpseId, 0, Array.Empty<LootItemView>());
        return false;
    }

    // Copies the player's own open corpses into the supplied list.
    public void CopyLootableCorpses(int playerId, List<int> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        into.Clear();
        foreach (var mob in _mobs)
            if (mob.Loot is not null && mob.Loot.ContainsKey(playerId)) into.Add(mob.Id);
    }

    // Called when the mob hits zero: one roll per credited player, because the loot is the
    // player's own find. A player whose roll comes up empty gets no entry on the corpse.
    private void RollLoot(Entity mob)
    {
        // Only players on the credit list roll, and each player gets an independent roll.
        if (mob.Credit is null || Content.FindLootTable(mob.Mob?.LootTableId) is not { } table) return;
        foreach (var playerId in mob.Credit)
        {
            if (!_entities.TryGetValue(playerId, out var player) || player.Kind != EntityKind.Player) continue;
            var loot = RollTable(table, player);
            if (loot.IsEmpty) continue;
            (mob.Loot ??= new())[playerId] = loot;
            Emit(SimEventKind.LootAvailable, mob.Id, playerId);
        }
    }

    // Rolls the table for one player, so quest-only entries drop only for those who need them.
    // Each stack is capped at its item's stack size.
    private CorpseLoot RollTable(LootTableDef table, Entity player)
    {
        // _rolled is a shared buffer that Roll refills, so its contents are valid only until the
        // next roll.
        var coins = LootRoll.Roll(table, Rng, _rolled, entry => NeedsQuestLoot(player, entry));
        var loot = new CorpseLoot { Money = coins };
        foreach (var (item, stack) in _rolled)
        {
            var number = Content.ItemNumber(item);
            if (number != 0 && stack > 0)
                loot.Items.Add(new ItemStack(number, Math.Min(stack, Content.ItemByNumber(number).StackSize)));
        }

        return loot;
    }

    private void ClearLoot(Entity mob)
    {
        if (mob.Loot is null || mob.Loot.Count == 0) return;

        // Whoever still has the window open sees the table empty out rather than be left holding
        // a menu of entries that have gone.
        foreach (var playerId in mob.Loot.Keys)
            if (_entities.ContainsKey(playerId)) Emit(SimEventKind.LootGone, mob.Id, playerId);
        mob.Loot.Clear();
    }

    private void ApplyLootAction(Entity player, int corpseId, SimAction action)
    {
        if (CheckLoot(player, corpseId, out var corpse, out var loot) is { } why)
        {
            FailLoot(player, corpseId, why);
            return;
        }

        switch (action)
        {
            case OpenLootAction:
                Emit(SimEventKind.LootOpened, corpse.Id, player.Id);
                return;

            case TakeLootAction take:
                // Entry -1 means the coins; any other value indexes Items. A taken item leaves an
                // empty stack in its slot rather than being removed, so entry indexes held by the
                // client stay valid between takes.
                if (take.Entry == -1 ? loot.Money == 0 : (take.Entry < 0 || take.Entry >= loot.Items.Count || loot.Items[take.Entry].IsEmpty))
                {
                    FailLoot(player, corpseId, LootFailure.AlreadyTaken);
                    return;
                }

                if (take.Entry == -1) TakeCoins(player, corpse, loot);
                else if (!TakeItem(player, corpse, loot, take.Entry)) FailLoot(player, corpseId, LootFailure.BagsFull);
                break;

            case TakeAllLootAction:
                // Coins first, then every item that fits; the rest stays on the corpse with a note
                // saying why.
                TakeCoins(player, corpse, loot);
                var overflowed = false;
                for (var entry = 0; entry < loot.Items.Count; entry++)
                {
                    if (loot.Items[entry].IsEmpty) continue;
                    if (!TakeItem(player, corpse, loot, entry)) overflowed = true;
                }

                if (overflowed) FailLoot(player, corpseId, LootFailure.BagsFull);
                break;
        }

        // Only once coins and every item are gone does the player's entry come off the corpse,
        // which also drops the corpse from that player's lootable list.
        if (loot.IsEmpty)
        {
            corpse.Loot.Remove(player.Id);
            Emit(SimEventKind.LootGone, corpse.Id, player.Id);
        }
    }

    // The window shuts again once you're walking away from the body — the same range a vendor's
    // does, since this isn't transfer across the map, it's your hand reaching for one corpse.
    private LootFailure? CheckLoot(Entity player, int corpseId, out Entity corpse, out CorpseLoot loot)
    {
        loot = null;
        if (!_entities.TryGetValue(corpseId, out corpse) || corpse.Loot is null ||
            !corpse.Loot.TryGetValue(player.Id, out loot))
            return LootFailure.NoLoot;
        if (player.IsDead) return LootFailure.Dead;
        // Squared distances avoid a square root; the reach is 5 units on the ground plane.
        return GroundDistanceSquared(player.Position, corpse.Position) <= Square(5f) ? null : LootFailure.TooFar;
    }

    private void TakeCoins(Entity player, Entity corpse, CorpseLoot loot)
    {
        if (loot.Money == 0) return;
        // A purse that can't hold the coins leaves them on the corpse and reports PurseFull.
        if (!player.Inventory.TryChangeMoney(loot.Money))
        {
            FailLoot(player, corpse.Id, LootFailure.PurseFull);
            return;
        }

        Emit(SimEventKind.MoneyChanged, corpse.Id, player.Id, (int)loot.Money, SimEventFlags.None, 0, 0,
            ItemReason.Loot);
        loot.Money = 0;
    }

    // False when the bags are full: the item stays in its slot on the corpse.
    private bool TakeItem(Entity player, Entity corpse, CorpseLoot loot, int index)
    {
        var stack = loot.Items[index];
        // Add either takes the whole stack or nothing, so a refused item is left intact on the
        // corpse.
        if (player.Inventory.Add(stack.Item, stack.Count) is not null) return false;

        loot.Items[index] = default;
        Emit(SimEventKind.ItemGained, corpse.Id, player.Id, stack.Count, SimEventFlags.None, 0, stack.Item,
            ItemReason.Loot);
        return true;
    }

    private void FailLoot(Entity player, int corpseId, LootFailure why) =>
        Emit(SimEventKind.LootFailed, corpseId, player.Id, (byte)why, SimEventFlags.None);

    // The rank this player has learned of an ability, or 0 for one they haven't.
    public int KnownRank(int playerId, int abilityNumber) =>
        _entities.TryGetValue(playerId, out var entity) ? RankOf(entity, abilityNumber) : 0;

    // Copies this player's known ranks into the supplied list, sorted by ability number. The
    // reusable form keeps it off the allocator.
    public void CopyKnownRanks(int playerId, List<(int Number, int Rank)> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        into.Clear();
        if (!_entities.TryGetValue(playerId, out var entity) || entity.KnownRanks is not { } ranks) return;

        // Starts at 1 because index 0 is never an ability, and walking by index keeps the output
        // sorted by number.
        for (var number = 1; number < ranks.Length; number++)
            if (ranks[number] > 0) into.Add((number, ranks[number]));
    }

    public IReadOnlyList<SavedAbility> SaveKnownAbilities(int playerId)
    {
        if (!_entities.TryGetValue(playerId, out var entity) || entity.Kind != EntityKind.Player) return null;
        var saved = new List<SavedAbility>();
        if (entity.KnownRanks is { } ranks)
            for (var number = 1; number < ranks.Length; number++)
                if (ranks[number] > 0 && entity.Class?.FindAbility(Content.AbilityByNumber(number).Id) is not null)
                    saved.Add(new SavedAbility(Content.AbilityByNumber(number).Id, ranks[number]));

        return saved;
    }

    public void CopyBuyback(int playerId, List<BuybackEntry> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        into.Clear();
        if (_entities.TryGetValue(playerId, out var entity) && entity.Buyback is not null)
            into.AddRange(entity.Buyback);
    }

    // Only for the trainer's own class — the window shows its book and no other, so the client
    // sends nothing but the two ids and can't pick a different one by hand.
    public IReadOnlyList<TrainingRow> TrainerRows(int playerId, int npcId)
    {
        if (!_entities.TryGetValue(playerId, out var player) || player.Class is not { } cls ||
            !_entities.TryGetValue(npcId, out var npc) ||
            !string.Equals(npc.Npc?.TrainerClassId, cls.Id, StringComparison.Ordinal))
            return [];

        return TrainerRules.Rows(Content, cls, player.Level, n => RankOf(player, n));
    }

    // Every placed NPC becomes an entity at boot, in file order.
    private void SpawnNpcs()
    {
        foreach (var place in Content.Zone.Npcs)
        {
            var def = Content.FindNpc(place.NpcId) ??
                      throw new ArgumentException($"NPC placement '{place.Id}' refers to unknown NPC '{place.NpcId}'.");
            // Entity ids come from the same counter as everything else, so NPC ids depend on the
            // order of placements.
            var npc = new Entity(_nextEntityId++, EntityKind.Npc, 0f, NpcCombat, OnGround(place.Position))
                      { Npc = def };
            npc.Facing = place.Facing;
            Add(npc);
        }
    }

    private static int RankOf(Entity e, int abilityNumber)
    {
        var ranks = e.KnownRanks;
        return ranks is null || abilityNumber < 1 || abilityNumber >= ranks.Length ? 0 : ranks[abilityNumber];
    }

    // A saved player's known abilities come back at the rank they had reached; the class's granted
    // abilities are then learned at rank 1 wherever they are missing.
    private void SetUpKnownAbilities(Entity e, PlayerRestore restore)
    {
        // Indexed by ability number, and slot 0 stays unused because number 0 means no ability, so
        // the array is one longer than the ability count.
        e.KnownRanks = new byte[Content.Abilities.Count + 1];
        if (e.Class is null) return;

        var saved = restore?.Abilities;
        if (saved is not null)
            foreach (var ability in saved)
            {
                var number = Content.AbilityNumber(ability.AbilityId);
                // An ability the content or class no longer has is dropped and a rank past the
                // ability's count is clamped, rather than refusing to load over it.
                if (number > 0 && e.Class.FindAbility(ability.AbilityId) is not null && ability.Rank >= 1)
                    e.KnownRanks[number] = (byte)Math.Min(ability.Rank,
                        Math.Min(Content.AbilityByNumber(number).RankCount, 255));
            }

        // A restore that carries no abilities gets every grant up to its level; anyone else gets
        // the level-1 grants they lack.
        var levelOne = restore is not null && restore.Abilities is null ? e.Level : 1;
        foreach (var granted in e.Class.Abilities)
        {
            var number = Content.AbilityNumber(granted.AbilityId);
            if (number > 0 && granted.Level <= levelOne && e.KnownRanks[number] == 0)
                e.KnownRanks[number] = 1;
        }
    }

    private void ApplyNpcAction(Entity player, NpcAction action)
    {
        if (CheckNpc(player, action.Npc, out var npc) is { } refused)
        {
            FailNpc(player, action.Npc, refused);
            return;
        }

        var def = npc.Npc;
        NpcFailure? failure = action switch
        {
            TalkToNpcAction => Talk(player, npc),
            BuyAction buy => Buy(player, npc, def, buy),
            SellAction sell => Sell(player, npc, def, sell),
            BuybackAction back => BuyBack(player, npc, def, back),
            LearnAbilityAction learn => Learn(player, npc, def, learn),
            _ => NpcFailure.NotThere
        };

        if (failure is { } why)
            FailNpc(player, action.Npc, why, action is LearnAbilityAction l ? l.Ability : 0);
    }

    // The shops close again once you're walking away, so nothing is moved remotely — same range
    // as looting a corpse.
    private NpcFailure? CheckNpc(Entity player, int npcId, out Entity npc)
    {
        if (!_entities.TryGetValue(npcId, out npc) || npc.Kind != EntityKind.Npc)
            return NpcFailure.NotThere;
        if (player.IsDead) return NpcFailure.Dead;
        return GroundDistanceSquared(player.Position, npc.Position) <= Square(5f) ? null : NpcFailure.TooFar;
    }

    private NpcFailure? Talk(Entity player, Entity npc)
    {
        Emit(SimEventKind.NpcTalked, npc.Id, player.Id);
        // Talking to an NPC can complete a quest step.
        CreditQuestTalk(player, npc);
        return null;
    }

    private NpcFailure? Buy(Entity player, Entity npcEntity, NpcDef npc, BuyAction buy)
    {
        var vendor = Content.FindVendor(npc.VendorId);
        if (vendor is null) return NpcFailure.NotThere;
        if (buy.Entry < 0 || buy.Entry >= vendor.Items.Count)
            return NpcFailure.NothingThere;

        var item = Content.ItemNumber(vendor.Items[buy.Entry].ItemId);
        // An entry naming an item the content doesn't have is a malformed request too.
        if (item <= 0) return NpcFailure.NothingThere;
        var def = Content.ItemByNumber(item);
        if (buy.Count < 1 || buy.Count > def.StackSize)
            return NpcFailure.NothingThere;

        // The price is multiplied by a count capped at the stack size, so with a price of 25 and a
        // count of 20 the cost is 500.
        var cost = Content.VendorPrice(vendor, vendor.Items[buy.Entry]) * buy.Count;
        var inventory = player.Inventory;
        if (inventory.Money < cost) return NpcFailure.NotEnoughMoney;
        // Bags are filled before money is taken, and money is only checked beforehand, so a full
        // bag refuses the purchase with the purse untouched.
        if (inventory.Add(item, buy.Count) is not null) return NpcFailure.BagsFull;

        // The result is ignored because Money >= cost was checked above.
        inventory.TryChangeMoney(-cost);
        Emit(SimEventKind.MoneyChanged, npcEntity.Id, player.Id, (int)-cost, SimEventFlags.None, 0, 0,
            ItemReason.Bought);
        Emit(SimEventKind.ItemGained, npcEntity.Id, player.Id, buy.Count, SimEventFlags.None, 0, item,
            ItemReason.Bought);
        return null;
    }

    private NpcFailure? Sell(Entity player, Entity npcEntity, NpcDef npc, SellAction sell)
    {
        if (npc.VendorId is null) return NpcFailure.NotThere;

        var inventory = player.Inventory;
        var stack = inventory.At(sell.Slot);
        if (stack.IsEmpty) return NpcFailure.NothingThere;
        // Only what sits in a bag sells; worn gear doesn't.
        if (!sell.Slot.IsContainer) return NpcFailure.CantSell;

        var def = Content.ItemByNumber(stack.Item);
        // An item with no sell price isn't bought.
        var price = (long)def.SellPrice * stack.Count;
        if (price <= 0) return NpcFailure.CantSell;
        if (!inventory.TryChangeMoney(price)) return NpcFailure.PurseFull;

        // Money is paid before the stack is destroyed; if the purse would overflow, the sale stops
        // with the item still in its slot.
        inventory.Destroy(sell.Slot, stack.Count, out _);
        // Newest first, later entries shifting down; past BuybackSlots the oldest falls off.
        var buyback = player.Buyback ??= [];
        // The entry keeps the price paid out, so buying back costs exactly what the sale gave: 12
        // items at 3 copper sell for 36 and return for 36.
        buyback.Insert(0, new BuybackEntry(stack.Item, stack.Count, price));
        if (buyback.Count > BuybackSlots) buyback.RemoveAt(buyback.Count - 1);

        Emit(SimEventKind.ItemRemoved, npcEntity.Id, player.Id, stack.Count, SimEventFlags.None, 0, stack.Item,
            ItemReason.Sold);
        Emit(SimEventKind.MoneyChanged, npcEntity.Id, player.Id, (int)price, SimEventFlags.None, 0, 0,
            ItemReason.Sold);
        return null;
    }

    private NpcFailure? BuyBack(Entity player, Entity npcEntity, NpcDef npc, BuybackAction back)
    {
        if (npc.VendorId is null) return NpcFailure.NotThere;
        var buyback = player.Buyback;
        if (buyback is null || back.Entry < 0 || back.Entry >= buyback.Count) return NpcFailure.NothingThere;

        var entry = buyback[back.Entry];
        var inventory = player.Inventory;
        if (inventory.Money < entry.Price) return NpcFailure.NotEnoughMoney;
        // As with buying, the bags are filled before the price is charged, and the entry stays in
        // the list if there's no room.
        if (inventory.Add(entry.Item, entry.Count) is not null) return NpcFailure.BagsFull;

        inventory.TryChangeMoney(-entry.Price);
        // Removing the entry moves every later entry up one index, so the client's buyback indexes
        // go stale after each buyback.
        buyback.RemoveAt(back.Entry);
        Emit(SimEventKind.MoneyChanged, npcEntity.Id, player.Id, (int)-entry.Price, SimEventFlags.None, 0, 0,
            ItemReason.Buyback);
        Emit(SimEventKind.ItemGained, npcEntity.Id, player.Id, entry.Count, SimEventFlags.None, 0,
            entry.Item, ItemReason.Buyback);
        return null;
    }

    private NpcFailure? Learn(Entity player, Entity npcEntity, NpcDef npc, LearnAbilityAction learn)
    {
        // Only trainers teach, and only the player's own class.
        if (npc.TrainerClassId is not { } trainingClassId) return NpcFailure.NotThere;
        var cls = player.Class;
        if (cls is null || !string.Equals(trainingClassId, cls.Id, StringComparison.Ordinal))
            return NpcFailure.WrongClass;

        var ability = Content.AbilityByNumber(learn.Ability);
        if (ability is null || cls.FindAbility(ability.Id) is not { } classAbility ||
            learn.Rank < 1 || learn.Rank > ability.RankCount) return NpcFailure.NotTaught;

        // Ranks are learned strictly in order: with rank 2 known, only rank 3 is accepted, and
        // rank 3 also needs the class level that ability.RankLevel gives for it.
        var known = RankOf(player, learn.Ability);
        if (learn.Rank <= known) return NpcFailure.AlreadyKnown;
        if (learn.Rank > known + 1) return NpcFailure.NeedPreviousRank;
        if (player.Level < ability.RankLevel(learn.Rank, classAbility.Level)) return NpcFailure.LevelTooLow;

        var cost = ability.RankPrice(learn.Rank);
        if (player.Inventory.Money < cost) return NpcFailure.NotEnoughMoney;
        // A free rank changes no money and emits no MoneyChanged event.
        if (cost > 0)
        {
            player.Inventory.TryChangeMoney(-cost);
            Emit(SimEventKind.MoneyChanged, npcEntity.Id, player.Id, (int)-cost, SimEventFlags.None, 0, 0,
                ItemReason.Training);
        }

        Teach(player, learn.Ability, learn.Rank, npcEntity.Id);
        return null;
    }
}
