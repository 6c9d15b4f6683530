/*
 * Handles player levelling, experience, regeneration and quests, and keeps mobs from stacking on
 * one spot. Experience comes from kill credit or commands and goes through GrantXp, which raises
 * the level one step at a time and reruns ApplyLevel to rebuild stats, combat numbers, health and
 * resource. UpdateOverTime then regenerates players each tick. Quest actions are checked against
 * the NPC first, and their inventory changes are made against a snapshot that can be restored on
 * failure; events are emitted only after the change is committed. SeparateMobs works out every
 * crowded mob's push from one set of positions before it moves any of them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace Renvevik.Sim;

public sealed partial class Simulation
{
    /// <summary>
    /// Number of mobs moved by the latest SeparateMobs call. It is reset to zero at the start of
    /// each call, so it never adds up across ticks.
    /// </summary>
    public int MobsSeparated { get; private set; }

    /// <summary>
    /// Records one rank of an ability and announces it. The rank is stored as given, without
    /// comparing it to the old one; TeachAll only ever passes the next rank up.
    /// </summary>
    private void Teach(Entity player, int number, int rank, int sourceId)
    {
        player.KnownRanks[number] = (byte) rank;
        player.SheetVersion++;
        player.TalentAbilities = null;
        player.TalentAbilityRanks = null;
        Emit(SimEventKind.AbilityLearned, sourceId, player.Id, rank, SimEventFlags.None, number, 0, ItemReason.None);
    }

    /// <summary>
    /// Reports a failed NPC interaction. The reason goes out as a byte in the amount slot, and the
    /// ability number, zero by default, goes with it.
    /// </summary>
    private void FailNpc(Entity player, int npcId, NpcFailure why, int ability = 0)
    {
        Emit(SimEventKind.NpcFailed, npcId, player.Id, (byte) why, SimEventFlags.None, ability, 0, ItemReason.None);
    }

    /// <summary>
    /// Teaches every rank of every class ability that the player's current level allows, starting
    /// above the ranks already known.
    /// </summary>
    private (int EntityId, string? Rejection) TeachAll(TeachAllCommand command)
    {
        if (!TryGetPlayerOrReject(command.EntityId, out var player, out var rejection))
        {
            return (command.EntityId, rejection);
        }
        var cls = player.Class;
        if (cls is null)
        {
            return (player.Id, $"Entity {player.Id} has no class.");
        }
        foreach (var ga in cls.Abilities)
        {
            var number = Content.AbilityNumber(ga.AbilityId);
            var def = Content.AbilityByNumber(number);
            // Abilities whose number has no definition are skipped, not rejected.
            if (def is null)
            {
                continue;
            }
            // Ranks are walked upward from one past the known rank, and the loop stops at the
            // first rank whose level requirement is not met. Example: with known rank 1, RankCount
            // 4, and levels met for ranks 2 and 3 but not 4, ranks 2 and 3 are taught, each with
            // its own AbilityLearned event.
            for (var rank = RankOf(player, number) + 1;
                 rank <= def.RankCount && player.Level >= def.RankLevel(rank, ga.Level);
                 rank++)
            {
                Teach(player, number, rank, 0);
            }
        }
        return (player.Id, null);
    }

    /// <summary>
    /// The player's character sheet. False for anything that is not a player.
    /// </summary>
    public bool TryGetCharacterSheet(int id, out CharacterSheet sheet)
    {
        // Only players have a sheet. Any other kind, or an unknown id, gives default and false.
        if (!_entities.TryGetValue(id, out var player) || player.Kind != EntityKind.Player)
        {
            sheet = default;
            return false;
        }
        var p = Content.Progression;
        // Crit is zero for a classless player. Otherwise it is the stats-based crit plus the
        // passive crit, both in tenths.
        var crit = player.Class is not null ? p.Stats.CritTenths(player.Stats) + player.Passives.CritTenths : 0;
        var guardTenths = p.Stats.GuardTenths(player.Guard, player.Level);
        sheet = new CharacterSheet(
            player.Class?.Id ?? string.Empty,
            player.Class?.Name ?? string.Empty,
            player.Level,
            p.MaxLevel,
            player.Xp,
            p.XpToNext(player.Level),
            player.Stats,
            player.Combat.MaxHealth,
            player.Combat.DamageMin,
            player.Combat.DamageMax,
            player.Combat.SwingTimerTicks,
            crit,
            player.Guard,
            guardTenths,
            RespecKind: TalentResetKind.None);
        // Talent points and the respec price apply only with a talent tree. Without one, those
        // fields keep their defaults and RespecKind stays None.
        if (player.TalentTree is not null)
        {
            var quote = QuoteFor(player);
            sheet = sheet with
            {
                TalentPoints = TalentRules.PointsAt(p, player.Level),
                RespecPrice = quote.Price,
                RespecKind = quote.Kind,
            };
        }
        return true;
    }

    /// <summary>
    /// Rebuilds a player's derived numbers from base combat, class stats at the current level, gear
    /// and passives. Stats, Combat, Guard and ResourceMax are all written from scratch, and
    /// followers are refreshed at the end. With fullHealth, health is topped up; otherwise it is
    /// only clamped to the new maximum.
    /// </summary>
    private void ApplyLevel(Entity e, bool fullHealth)
    {
        var baseCombat = Content.Player.Combat;
        var totals = e.Totals;
        var (gear, gearGuard, weapon) = Gear(e);
        e.SheetVersion++;
        // A weapon's damage and swing timer replace the base values. Without a weapon, the base
        // combat numbers are used unchanged.
        var combat0 = weapon is null
            ? baseCombat
            : baseCombat with { DamageMin = weapon.DamageMin, DamageMax = weapon.DamageMax, SwingTimerTicks = weapon.SwingTicks };
        // Percentage effects come after all flat sources.
        e.Guard = WithPercent(gearGuard, e.Passives.Guard);
        if (e.Class is not null)
        {
            var p = Content.Progression.Stats;
            // Class stats at this level and gear are summed first; then each stat goes through
            // WithPercent with the matching totals entry.
            var total = e.Class.StatsAt(e.Level) + gear;
            e.Stats = new StatBlock(
                WithPercent(total.Brawn, totals.Brawn),
                WithPercent(total.Grace, totals.Grace),
                WithPercent(total.Heart, totals.Heart),
                WithPercent(total.Wits, totals.Wits));
            // The bonus depends on the stats and the swing timer, and the same amount is added to
            // both ends of the damage range, so the gap between min and max stays the same.
            var swing = p.BrawnBonus(e.Stats, combat0.SwingTimerTicks);
            // Max health is floored at 1, so no percentage can bring it to zero.
            e.Combat = combat0 with
            {
                MaxHealth = Math.Max(1, WithPercent(p.MaxHealth(e.Stats), totals.MaxHealth + e.Passives.MaxHealth)),
                DamageMin = combat0.DamageMin + swing,
                DamageMax = combat0.DamageMax + swing,
            };
        }
        else
        {
            // Without a class there are no stats. Max health changes only when the totals carry a
            // percentage, which is applied to the base value.
            e.Stats = default;
            e.Combat = totals.MaxHealth != 0
                ? combat0 with { MaxHealth = Math.Max(1, WithPercent(baseCombat.MaxHealth, totals.MaxHealth)) }
                : combat0;
        }
        // Health is clamped after Combat is rebuilt. A lower maximum cuts current health down, and
        // a higher one raises it only when fullHealth is set.
        e.Health = fullHealth ? e.Combat.MaxHealth : Math.Min(e.Health, e.Combat.MaxHealth);
        // The resource maximum comes from the resource definition and Wits. With no definition,
        // the base passed to WithPercent is zero, and Resource is then clamped to the result.
        e.ResourceMax = WithPercent(e.ResourceDef?.MaxFor(e.Stats.Wits) ?? 0, e.Passives.MaxResource);
        e.Resource = Math.Min(e.Resource, e.ResourceMax);
        RefreshFollowers(e);
    }

    /// <summary>
    /// Called after ApplyLevel for each level gained, because ApplyLevel only clamps the resource
    /// and never refills it. Dead players are left as they are.
    /// </summary>
    private static void FillResourceOnNewLevel(Entity e)
    {
        // A resource that starts full fills with the level; one that opens at zero
        // stays put.
        if (!e.IsDead && e.ResourceDef is { StartsFull: true })
        {
            e.Resource = e.ResourceMax;
        }
    }

    /// <summary>
    /// Gives each credited player XP computed from that player's own level, the mob's level and the
    /// mob's base XP, so attackers of different levels can get different amounts. Credited ids that
    /// are gone or are not players are skipped.
    /// </summary>
    private void AwardKillXp(Entity mob)
    {
        if (mob.Credit is null)
        {
            return;
        }
        foreach (var id in mob.Credit)
        {
            if (_entities.TryGetValue(id, out var attacker) && attacker.Kind == EntityKind.Player)
            {
                GrantXp(attacker, Content.Progression.KillXp(attacker.Level, mob.Level, mob.Mob!.XpBase), mob.Id);
            }
        }
    }

    /// <summary>
    /// Adds XP and raises the level as many times as the total allows, one level per loop pass.
    /// Example: level 5 with 80 XP, XpToNext 100 at level 5 and 150 at level 6, and a gain of 200.
    /// The total of 280 becomes level 6 with 180, then level 7 with 30, and Xp is stored as 30.
    /// </summary>
    private void GrantXp(Entity player, int amount, int sourceId)
    {
        var p = Content.Progression;
        // For non-positive amounts or at the cap nothing happens, not even the XpGained event.
        if (amount <= 0 || player.Level >= p.MaxLevel)
        {
            return;
        }
        // Emitted before the level-up it is part of, so the client sees them in order.
        Emit(SimEventKind.XpGained, sourceId, player.Id, amount, SimEventFlags.None, 0, 0, ItemReason.None);
        // The sum is held as a long so a large grant cannot wrap an int before the loop subtracts
        // it down.
        var xp = (long) player.Xp + amount;
        while (player.Level < p.MaxLevel && xp >= p.XpToNext(player.Level))
        {
            xp -= p.XpToNext(player.Level);
            player.Level++;
            // Each level rebuilds stats before the resource refill and the LevelUp event, so the
            // event follows the new numbers. A dead player gains levels without being healed.
            ApplyLevel(player, fullHealth: !player.IsDead);
            FillResourceOnNewLevel(player);
            Emit(SimEventKind.LevelUp, 0, player.Id, player.Level, SimEventFlags.None, 0, 0, ItemReason.None);
        }
        // At the cap, leftover XP is dropped and Xp reads 0. Below the cap, the remainder is
        // always under that level's XpToNext.
        player.Xp = player.Level >= p.MaxLevel ? 0 : (int) xp;
    }

    /// <summary>
    /// Refreshes the combat timers of everyone involved in a hit and records kill credit on mobs. A
    /// companion's owner gets the timer refresh, and also the credit when within
    /// CompanionCreditRange of the victim on the ground. A dead or missing owner gets neither.
    /// </summary>
    private void MarkCombat(Entity attacker, Entity victim)
    {
        if (attacker.IsCompanion)
        {
            var owner = OwnerOf(attacker);
            if (owner is not null && !owner.IsDead)
            {
                owner.CombatTicksLeft = InCombatTicks;
                // Squared distances are compared, so no square root is needed. The range is
                // measured from the owner's position, not the companion's.
                if (victim.Kind == EntityKind.Mob && !victim.IsCompanion
                    && GroundDistanceSquared(owner.Position, victim.Position) <= Square(CompanionCreditRange))
                {
                    victim.Credit ??= [];
                    victim.Credit.Add(owner.Id);
                }
            }
        }
        if (victim.IsCompanion)
        {
            var owner = OwnerOf(victim);
            if (owner is not null && !owner.IsDead)
            {
                owner.CombatTicksLeft = InCombatTicks;
            }
        }
        // A player who hits a mob earns credit at any distance.
        if (attacker.Kind == EntityKind.Player)
        {
            attacker.CombatTicksLeft = InCombatTicks;
            if (victim.Kind == EntityKind.Mob)
            {
                victim.Credit ??= [];
                victim.Credit.Add(attacker.Id);
            }
        }
        if (victim.Kind == EntityKind.Player)
        {
            victim.CombatTicksLeft = InCombatTicks;
        }
    }

    /// <summary>
    /// Runs once per tick over every entity. Auras update for all of them; played time, the combat
    /// timer, regeneration and decay apply only to players. The slower work happens only when
    /// second is true, which is every twentieth tick.
    /// </summary>
    private void UpdateOverTime()
    {
        // The check uses Tick + 1, so the first pulse falls on tick 19, then 39, and so on.
        var second = (Tick + 1) % 20 == 0;
        var outOfCombatHealth = Content.Progression.OutOfCombatHealthPercent;
        var outOfCombatResource = Content.Progression.OutOfCombatResourcePercent;
        if (second)
        {
            PulseGlows();
        }
        foreach (var e in _entities.Values)
        {
            UpdateAuras(e);
            if (e.Kind != EntityKind.Player)
            {
                continue;
            }
            CountPlayedTick(e);

            // Out of combat the character recovers at its progression rates; a
            // resource that is not spent in a fight drains back.
            if (e.CombatTicksLeft > 0)
            {
                // While the combat timer is running it is counted down every tick, and
                // out-of-combat recovery is skipped. The tick on which it reaches zero still
                // counts as in combat.
                e.CombatTicksLeft--;
            }
            else if (second && !e.IsDead && !InDuelFight(e))
            {
                if (e.Health < e.Combat.MaxHealth)
                {
                    // Health returns by MaxHealth times the out-of-combat rate divided by
                    // InCombatTicks, at least 1 per pulse, and never goes past the maximum.
                    e.Health = Math.Min(e.Combat.MaxHealth,
                        e.Health + Math.Max(1, e.Combat.MaxHealth * outOfCombatHealth / InCombatTicks));
                }
                // Decay is applied as a negative gain; a resource definition without decay passes
                // zero.
                GainResource(e, -(e.ResourceDef?.OutOfCombatDecayPerSecond ?? 0));
                // The progression's out-of-combat top-up applies only to resources that also have
                // some regeneration of their own, and only while below the maximum.
                if (outOfCombatResource > 0
                    && e.ResourceDef is { RegenPercentPerSecond: > 0 } or { RegenPerSecond: > 0 } or { RegenPermillePerSecond: > 0 }
                    && e.Resource < e.ResourceMax)
                {
                    GainResource(e, Math.Max(1, e.ResourceMax * outOfCombatResource / InCombatTicks));
                }
            }

            // The resource's own regeneration runs in and out of combat: a share of the
            // whole once a second, and a flat amount that turns fast once the player has
            // gone a while without spending.
            if (!second || e.IsDead || e.ResourceDef is not { } regen || e.Resource >= e.ResourceMax)
            {
                // Regeneration needs a pulse tick, a living player, a resource definition and room
                // below the maximum. If any of these is missing, this entity's work ends for the
                // tick.
                continue;
            }
            if (regen.RegenPercentPerSecond > 0)
            {
                GainResource(e, Math.Max(1, e.ResourceMax * regen.RegenPercentPerSecond / InCombatTicks));
            }
            var flat = regen.FlatRegenFor(e.ResourceMax);
            if (flat > 0)
            {
                // Fast regeneration needs FastRegenAfterTicks to be set and at least that many
                // ticks since the last spend. In that case the flat amount is scaled by
                // FastRegenPercent divided by InCombatTicks instead of being added as it is.
                var fast = regen.FastRegenAfterTicks > 0 && Now - e.LastSpendTick >= regen.FastRegenAfterTicks;
                GainResource(e, fast ? flat * regen.FastRegenPercent / InCombatTicks : flat);
            }
        }
    }

    /// <summary>
    /// Picks where a player's spirit goes: the nearest spirit point for the player's faction, or
    /// the home position when the zone returns none. An unknown faction number passes a null
    /// faction id.
    /// </summary>
    private Vector3 SpiritPointFor(Entity player, GroundPoint p)
    {
        var point = Content.Zone.NearestSpiritPoint(p, Content.FactionByNumber(player.Faction)?.Id);
        return point is null ? player.Home : OnGround(point.Position);
    }

    /// <summary>
    /// Sets the level directly instead of through XP. Xp resets to zero, stats are rebuilt, and
    /// talents are fitted to the new level afterward. Only one LevelUp event is sent however many
    /// levels are gained, none when lowering or keeping the level, and unlike GrantXp the resource
    /// is not refilled.
    /// </summary>
    private (int EntityId, string? Rejection) SetLevel(SetLevelCommand command)
    {
        if (!TryGetPlayerOrReject(command.EntityId, out var player, out var rejection))
        {
            return (command.EntityId, rejection);
        }
        var max = Content.Progression.MaxLevel;
        if (command.Level < 1 || command.Level > max)
        {
            return (command.EntityId, $"Level {command.Level} is outside 1..{max}.");
        }
        var was = player.Level;
        player.Level = command.Level;
        player.Xp = 0;
        ApplyLevel(player, fullHealth: !player.IsDead);
        FitTalentsToLevel(player);
        if (player.Level > was)
        {
            Emit(SimEventKind.LevelUp, 0, player.Id, player.Level, SimEventFlags.None, 0, 0, ItemReason.None);
        }
        return (player.Id, null);
    }

    /// <summary>
    /// Grants XP by command after rejecting, in this order, a missing player, a dead one, an amount
    /// outside 1 to 10,000,000, and a player at the cap. At the cap the command returns a reason,
    /// where GrantXp would return silently. The XP source id is 0.
    /// </summary>
    private (int EntityId, string? Rejection) GiveXp(GiveXpCommand command)
    {
        if (!TryGetPlayerOrReject(command.EntityId, out var player, out var rejection))
        {
            return (command.EntityId, rejection);
        }
        if (player.IsDead)
        {
            return (player.Id, $"Entity {player.Id} is dead.");
        }
        if (command.Amount is < 1 or > 10_000_000)
        {
            return (player.Id, $"XP {command.Amount} is outside 1..{10_000_000}.");
        }
        if (player.Level >= Content.Progression.MaxLevel)
        {
            return (player.Id, $"Entity {player.Id} is at the level cap ({player.Level}).");
        }
        GrantXp(player, command.Amount, sourceId: 0);
        return (player.Id, null);
    }

    /// <summary>
    /// Shared player lookup for commands. On success the player is returned and rejection is null;
    /// on failure it is the other way round, which the NotNullWhen attributes let callers rely on
    /// without null checks.
    /// </summary>
    private bool TryGetPlayerOrReject(int id, [NotNullWhen(true)] out Entity? e, [NotNullWhen(false)] out string? rejection)
    {
        if (!_entities.TryGetValue(id, out e) || e.Kind != EntityKind.Player)
        {
            rejection = $"No player {id}.";
            e = null;
            return false;
        }
        rejection = null;
        return true;
    }

    /// <summary>
    /// Non-players and unknown ids get the empty view and false.
    /// </summary>
    public bool TryGetQuestLog(int playerId, out QuestLogView view)
    {
        if (_entities.TryGetValue(playerId, out var e) && e.Kind == EntityKind.Player)
        {
            view = QuestLogOf(e);
            return true;
        }
        view = QuestLogView.Empty;
        return false;
    }

    /// <summary>The player's quests for the character file, in authored ids.</summary>
    public SavedQuests? SaveQuests(int playerId)
    {
        // Quest numbers are turned back into authored ids, the form SetUpQuests reads back through
        // QuestNumber. Count arrays are cloned, so later progress does not change the saved
        // object.
        if (!_entities.TryGetValue(playerId, out var e) || e.Kind != EntityKind.Player)
        {
            return null;
        }
        var entries = new List<SavedQuest>();
        foreach (var progress in e.Quests ?? [])
        {
            entries.Add(new SavedQuest(Content.QuestByNumber(progress.Quest).Id, (int[]) progress.Counts.Clone()));
        }
        var done = new List<string>();
        foreach (var number in e.QuestsDone ?? [])
        {
            done.Add(Content.QuestByNumber(number).Id);
        }
        return new SavedQuests(entries, done);
    }

    /// <summary>The client's view of a player's quests, by quest number.</summary>
    private static QuestLogView QuestLogOf(Entity e)
    {
        // Both lists are new and sized up front, and count arrays are cloned, so writes to the
        // view do not reach live progress.
        var entries = new List<QuestEntryView>(e.Quests?.Count ?? 0);
        foreach (var progress in e.Quests ?? [])
        {
            entries.Add(new QuestEntryView(progress.Quest, (int[]) progress.Counts.Clone()));
        }
        var done = new List<int>(e.QuestsDone?.Count ?? 0);
        done.AddRange(e.QuestsDone ?? []);
        return new QuestLogView(entries, done);
    }

    /// <summary>
    /// Restores quests from saved data. Completed quests are read first, so an active entry for a
    /// quest already done is dropped. Ids whose number is 0 and duplicate entries are skipped, and
    /// active quests stop at 25.
    /// </summary>
    private void SetUpQuests(Entity e, SavedQuests? saved)
    {
        if (saved is null)
        {
            return;
        }
        foreach (var id in saved.Completed)
        {
            var number = Content.QuestNumber(id);
            if (number > 0)
            {
                (e.QuestsDone ??= []).Add(number);
            }
        }
        foreach (var entry in saved.Entries)
        {
            var number = Content.QuestNumber(entry.QuestId);
            if (number == 0 || e.QuestsDone?.Contains(number) == true || FindQuest(e, number) is not null)
            {
                continue;
            }
            if ((e.Quests?.Count ?? 0) >= 25)
            {
                continue;
            }
            var def = Content.QuestByNumber(number);
            var progress = new QuestProgress(number, def.Objectives.Count);
            // Counts are copied only where both sides have an objective, so extra saved counts are
            // ignored. Non-collect counts are clamped to 0..Count. Example: an objective with
            // Count 8 saved as 12 comes back as 8, and one saved as -3 comes back as 0.
            for (var i = 0; i < progress.Counts.Length && i < entry.Counts.Count; i++)
            {
                // Collect objectives are read live from inventory; the rest are stored
                var objective = def.Objectives[i];
                progress.Counts[i] = objective.Kind == QuestObjectiveKind.Collect
                    ? 0
                    : Math.Clamp(entry.Counts[i], 0, objective.Count);
            }
            (e.Quests ??= []).Add(progress);
        }
    }

    /// <summary>
    /// Linear search of the active list. Returns null when the player has no quest list or is not
    /// on that quest.
    /// </summary>
    private static QuestProgress? FindQuest(Entity e, int quest)
    {
        if (e.Quests is not null)
        {
            foreach (var progress in e.Quests)
            {
                if (progress.Quest == quest)
                {
                    return progress;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Routes accept and turn-in actions after checking the NPC. NPC failures map to quest
    /// failures: TooFar and Dead map to their matching values, and any other reason becomes
    /// NotThere. An action of any other type also reports NotThere, with quest number 0.
    /// </summary>
    private void ApplyQuestAction(Entity player, NpcAction action)
    {
        var questNumber = action is AcceptQuestAction accept
            ? accept.Quest
            : action is CompleteQuestAction complete
                ? complete.Quest
                : 0;
        if (CheckNpc(player, action.Npc, out var npc) is { } why)
        {
            FailQuest(player, action.Npc, questNumber, why == NpcFailure.TooFar ? QuestFailure.TooFar : why == NpcFailure.Dead ? QuestFailure.Dead : QuestFailure.NotThere);
            return;
        }
        QuestFailure? failure = action switch
        {
            AcceptQuestAction => Accept(player, npc, questNumber),
            CompleteQuestAction c => TurnIn(player, npc, questNumber, c.Choice),
            _ => QuestFailure.NotThere,
        };
        if (failure is { } reason)
        {
            FailQuest(player, action.Npc, questNumber, reason);
        }
    }

    /// <summary>
    /// Accepts a quest from its giver. The giver is matched by authored NPC id with an ordinal
    /// comparison, QuestRules.CanAccept judges against the level and the log, and the provided
    /// items are added all together or not at all.
    /// </summary>
    private QuestFailure? Accept(Entity player, Entity npc, int quest)
    {
        var def = Content.QuestByNumber(quest);
        if (def is null || !string.Equals(def.GiverNpcId, npc.Npc!.Id, StringComparison.Ordinal))
        {
            return QuestFailure.NotThere;
        }
        if (QuestRules.CanAccept(Content, quest, player.Level, QuestLogOf(player)) is { } refusal)
        {
            return refusal;
        }
        var inventory = player.Inventory;
        // A snapshot is taken only when there are items to give. At the first item that does not
        // fit, the inventory is restored, so earlier additions are undone and the quest is not
        // added.
        var snapshot = def.ProvidedItems.Count > 0 ? inventory.Copy() : null;
        foreach (var item in def.ProvidedItems)
        {
            if (inventory.Add(Content.ItemNumber(item.ItemId), item.Count) is { } denial)
            {
                inventory.RestoreFrom(snapshot!);
                return QuestFailure.BagsFull;
            }
        }
        (player.Quests ??= []).Add(new QuestProgress(quest, def.Objectives.Count));
        // Events go out only after the quest is in the log and all items are in the bags.
        player.QuestVersion++;
        Emit(SimEventKind.QuestAccepted, npc.Id, player.Id, 0, SimEventFlags.None, 0, 0, ItemReason.None, quest);
        foreach (var item in def.ProvidedItems)
        {
            Emit(SimEventKind.ItemGained, npc.Id, player.Id, item.Count, SimEventFlags.None, 0, Content.ItemNumber(item.ItemId), ItemReason.Quest);
        }
        return null;
    }

    /// <summary>
    /// Completes a quest at its turn-in NPC. All inventory changes are made against one snapshot,
    /// so a failure at any later step, for bag space or purse, leaves items and money as they were
    /// and the quest still active.
    /// </summary>
    private QuestFailure? TurnIn(Entity player, Entity npc, int quest, int choice)
    {
        var def = Content.QuestByNumber(quest);
        if (def is null || !string.Equals(def.TurnInNpcId, npc.Npc!.Id, StringComparison.Ordinal))
        {
            return QuestFailure.NotThere;
        }
        var progress = FindQuest(player, quest);
        if (progress is null)
        {
            return QuestFailure.NotOnQuest;
        }
        var inventory = player.Inventory;
        if (!QuestRules.IsDone(Content, def, progress.Counts, inventory.CountOf))
        {
            return QuestFailure.NotDone;
        }
        // With no reward choices the choice must be -1; otherwise it must index a choice. Example:
        // three choices accept only 0, 1 or 2.
        if (def.RewardChoices.Count == 0 ? choice != -1 : choice < 0 || choice >= def.RewardChoices.Count)
        {
            return QuestFailure.ChooseReward;
        }
        // Items go before money and the log entry: a full pack leaves the quest turnable in.
        var snapshot = inventory.Copy();
        // _questItemsTaken and _questRewards are reused buffers: they are cleared here, filled,
        // and then read again for the events after the commit.
        _questItemsTaken.Clear();
        // The required items are taken out before rewards are added, which can free the space the
        // rewards need.
        TakeQuestItems(inventory, def, turningIn: true, _questItemsTaken);
        _questRewards.Clear();
        foreach (var item in def.RewardItems)
        {
            _questRewards.Add(item);
        }
        if (choice >= 0)
        {
            _questRewards.Add(def.RewardChoices[choice]);
        }
        foreach (var reward in _questRewards)
        {
            if (inventory.Add(Content.ItemNumber(reward.ItemId), reward.Count) is { } denial)
            {
                inventory.RestoreFrom(snapshot);
                return QuestFailure.BagsFull;
            }
        }
        // The XP reward can carry money, which is added to the fixed reward money, and both are
        // credited in one purse change.
        var (rewardXp, xpMoney) = QuestRules.XpReward(Content, def, player.Level);
        var moneyGained = def.RewardMoney + xpMoney;
        if (moneyGained > 0 && !inventory.TryChangeMoney(moneyGained))
        {
            inventory.RestoreFrom(snapshot);
            return QuestFailure.PurseFull;
        }
        // Nothing past this point can fail: the quest moves from active to done, and the events
        // that follow describe changes already made.
        player.Quests!.Remove(progress);
        (player.QuestsDone ??= []).Add(quest);
        player.QuestVersion++;
        Emit(SimEventKind.QuestCompleted, npc.Id, player.Id, choice, SimEventFlags.None, 0, 0, ItemReason.None, quest);
        foreach (var (item, count) in _questItemsTaken)
        {
            Emit(SimEventKind.ItemRemoved, npc.Id, player.Id, count, SimEventFlags.None, 0, item, ItemReason.Quest);
        }
        foreach (var reward in _questRewards)
        {
            Emit(SimEventKind.ItemGained, npc.Id, player.Id, reward.Count, SimEventFlags.None, 0, Content.ItemNumber(reward.ItemId), ItemReason.Quest);
        }
        if (moneyGained > 0)
        {
            Emit(SimEventKind.MoneyChanged, npc.Id, player.Id, (int) moneyGained, SimEventFlags.None, 0, 0, ItemReason.Quest);
        }
        // XP comes last, so any level-up events follow the completion, item and money events.
        GrantXp(player, rewardXp, npc.Id);
        return null;
    }

    /// <summary>
    /// Takes the quest's own items out of the pack. On turn-in it also takes the counted
    /// items of the collect objectives that are not quest items.
    /// </summary>
    private void TakeQuestItems(Inventory inventory, QuestDef def, bool turningIn, List<(int Item, int Count)> taken)
    {
        foreach (var number in QuestRules.QuestItemsOf(Content, def))
        {
            // long.MaxValue asks for every unit the pack holds, and the count actually removed is
            // what gets reported.
            var removed = inventory.Remove(number, long.MaxValue);
            if (removed > 0)
            {
                taken.Add((number, (int) removed));
            }
        }
        if (!turningIn)
        {
            return;
        }
        // The loop above already took out quest-kind items, so collect objectives for them are
        // skipped here; other collect items are taken only up to the objective's count.
        foreach (var objective in def.Objectives)
        {
            var number = Content.ItemNumber(objective.TargetId);
            if (objective.Kind != QuestObjectiveKind.Collect
                || Content.ItemByNumber(number) is { Kind: ItemKind.Quest })
            {
                continue;
            }
            var removed = inventory.Remove(number, objective.Count);
            if (removed > 0)
            {
                taken.Add((number, (int) removed));
            }
        }
    }

    /// <summary>
    /// Drops an active quest and its quest-kind items, while ordinary collected items stay in the
    /// pack. Source id 0 marks that no NPC is involved.
    /// </summary>
    private void Abandon(Entity player, AbandonQuestAction action)
    {
        var progress = FindQuest(player, action.Quest);
        if (progress is null)
        {
            FailQuest(player, 0, action.Quest, QuestFailure.NotOnQuest);
            return;
        }
        player.Quests!.Remove(progress);
        player.QuestVersion++;
        _questItemsTaken.Clear();
        TakeQuestItems(player.Inventory, Content.QuestByNumber(action.Quest), turningIn: false, _questItemsTaken);
        Emit(SimEventKind.QuestAbandoned, 0, player.Id, 0, SimEventFlags.None, 0, 0, ItemReason.None, action.Quest);
        foreach (var (item, count) in _questItemsTaken)
        {
            Emit(SimEventKind.ItemRemoved, 0, player.Id, count, SimEventFlags.None, 0, item, ItemReason.Quest);
        }
    }

    /// <summary>
    /// Credits a kill objective to each credited player, matched on the mob definition's id, so any
    /// mob of that kind counts.
    /// </summary>
    private void CreditQuestKills(Entity mob)
    {
        if (mob.Credit is null || mob.Mob is null)
        {
            return;
        }
        foreach (var id in mob.Credit)
        {
            if (_entities.TryGetValue(id, out var attacker) && attacker.Kind == EntityKind.Player)
            {
                Count(attacker, QuestObjectiveKind.Kill, mob.Mob.Id, mob.Id);
            }
        }
    }

    private void CreditQuestTalk(Entity player, Entity npc)
        => Count(player, QuestObjectiveKind.TalkTo, npc.Npc!.Id, npc.Id);

    /// <summary>
    /// Advances every matching objective of every active quest by one, so one kill or talk can move
    /// several quests at once. An objective already at its count is not raised further. Each
    /// increment bumps QuestVersion and sends its own QuestProgressed event with the objective
    /// index.
    /// </summary>
    private void Count(Entity player, QuestObjectiveKind kind, string targetId, int sourceId)
    {
        if (player.Quests is null)
        {
            return;
        }
        foreach (var progress in player.Quests)
        {
            var def = Content.QuestByNumber(progress.Quest);
            for (var i = 0; i < def.Objectives.Count; i++)
            {
                var objective = def.Objectives[i];
                if (objective.Kind == kind && progress.Counts[i] < objective.Count && string.Equals(objective.TargetId, targetId, StringComparison.Ordinal))
                {
                    progress.Counts[i]++;
                    player.QuestVersion++;
                    Emit(SimEventKind.QuestProgressed, sourceId, player.Id, i, SimEventFlags.None, 0, 0, ItemReason.None, progress.Quest);
                }
            }
        }
    }

    /// <summary>True if the player is on the entry's quest and still short of its item
    /// for one of the quest's collect objectives.</summary>
    private bool NeedsQuestLoot(Entity player, LootEntryDef entry)
    {
        // Reads the live inventory count, since collect progress is not stored. Returns true only
        // for a player on the entry's quest who holds fewer of the item than a collect objective
        // asks for.
        var quest = Content.QuestNumber(entry.QuestId);
        if (FindQuest(player, quest) is null)
        {
            return false;
        }
        var def = Content.QuestByNumber(quest);
        var item = Content.ItemNumber(entry.ItemId);
        for (var i = 0; i < def.Objectives.Count; i++)
        {
            var objective = def.Objectives[i];
            if (objective.Kind == QuestObjectiveKind.Collect
                && string.Equals(objective.TargetId, entry.ItemId, StringComparison.Ordinal)
                && player.Inventory.CountOf(item) < objective.Count)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The failure reason is sent as a byte in the amount slot, with the quest number at the end.
    /// </summary>
    private void FailQuest(Entity player, int npcId, int quest, QuestFailure why)
    {
        Emit(SimEventKind.QuestFailed, npcId, player.Id, (byte) why, SimEventFlags.None, 0, 0, ItemReason.None, quest);
    }

    /// <summary>
    /// Separates overlapping mobs in two passes: all pushes are computed from the starting
    /// positions first, and then applied. The push buffer grows to twice the mob count, at least
    /// 16, and is reused on later ticks.
    /// </summary>
    private void SeparateMobs()
    {
        MobsSeparated = 0;
        if (_pushes.Length < _mobs.Count)
        {
            _pushes = new Vector2[Math.Max(_mobs.Count * 2, 16)];
        }
        // Judge everyone against the same starting positions: pushes must not depend
        // on the order the mobs are visited in.
        var grid = GridOf(EntityKind.Mob);
        var pushed = false;
        for (var i = 0; i < _mobs.Count; i++)
        {
            _pushes[i] = Separates(_mobs[i]) ? PushFor(_mobs[i], grid) : Vector2.Zero;
            pushed |= _pushes[i] != Vector2.Zero;
        }
        // When no mob needs a push, positions and grids are left as they are.
        if (!pushed)
        {
            return;
        }
        for (var i = 0; i < _mobs.Count; i++)
        {
            if (_pushes[i] != Vector2.Zero)
            {
                Push(_mobs[i], _pushes[i]);
                MobsSeparated++;
            }
        }
        // Keep the grids in step with where the mobs really stand.
        MarkGridsStale(false, true);
    }

    /// <summary>
    /// Dead mobs, and mobs in any state other than Idle or Attacking, are not moved either.
    /// </summary>
    private static bool Separates(Entity mob) =>
        // A mob that is casting or rooted stays put.
        !mob.IsDead && !mob.CantAct && !mob.IsCasting && !mob.Rooted && mob.State is MobState.Idle or MobState.Attacking;

    /// <summary>
    /// Adds up pushes away from every overlapping neighbour within MobPersonalSpace. Evading
    /// neighbours are ignored; neighbours in any other state still push, even ones that would not
    /// be moved themselves. Example: two overlaps of 0.3 m each give pushes of 0.15 m, and if both
    /// point the same way the 0.3 m sum is scaled down to 0.1 m.
    /// </summary>
    private Vector2 PushFor(Entity mob, SpatialGrid grid)
    {
        _nearMobs.Clear();
        grid.Within(mob.Position, MobPersonalSpace, _nearMobs);
        // Fewer than two results means there is no neighbour other than, at most, the mob itself.
        if (_nearMobs.Count < 2)
        {
            return Vector2.Zero;
        }
        // Grid membership rides on swap removal, so visit order decides what a
        // near-stack's sums add up to. Sorting keeps the physics off that.
        _nearMobs.Sort((a, b) => a.Id.CompareTo(b.Id));
        var push = Vector2.Zero;
        foreach (var other in _nearMobs)
        {
            if (other == mob || other.State == MobState.Evading)
            {
                continue;
            }
            var offset = new Vector2(mob.Position.X - other.Position.X, mob.Position.Z - other.Position.Z);
            var distance = offset.Length();
            var overlap = MobPersonalSpace - distance;
            if (overlap <= 0)
            {
                continue;
            }
            // Below SameSpotDistance the offset gives no reliable direction, so a fixed direction
            // taken from the two ids is used instead.
            var away = distance > SameSpotDistance ? offset / distance : SameSpotDirection(mob.Id, other.Id);
            // Each of the two moves half the overlap.
            push += away * (overlap * 0.5f);
        }
        var magnitude = push.Length();
        // No single tick pushes a mob more than a tenth of a metre.
        return magnitude <= 0.1f ? push : push * (0.1f / magnitude);
    }

    /// <summary>
    /// A fixed direction for two mobs that share a spot, agreed by both: a golden-angle
    /// bearing (about 137.5 degrees per id) from the lower id, opposite for each side.
    /// </summary>
    private static Vector2 SameSpotDirection(int id, int otherId)
    {
        // Example: ids 3 and 7 share the bearing 3 × 2.3999631 ≈ 7.2 radians. Mob 3 gets the
        // negated vector and mob 7 the plain one, so they move apart.
        var bearing = Math.Min(id, otherId) * 2.3999631f;
        var away = new Vector2(MathF.Sin(bearing), MathF.Cos(bearing));
        return id < otherId ? -away : away;
    }

    /// <summary>
    /// Moves a mob by its push, keeps an attacking mob within reach, adds the displacement to its
    /// velocity, and then settles it on the ground and turns it to face its target.
    /// </summary>
    private void Push(Entity mob, Vector2 push)
    {
        var carried = mob.Velocity;
        // The start position is captured before both moves, so the velocity later includes the
        // full displacement, the pull-back included.
        var before = mob.Position;
        MoveTo(mob, mob.Position.X + push.X, mob.Position.Z + push.Y);
        TryGetLiving(mob.TargetId, out var target);
        // A push must not carry an attacking mob out of reach: pull it back within reach of the target
        if (mob.State == MobState.Attacking && target is not null)
        {
            var reach = mob.Combat.AttackRange;
            var away = new Vector2(mob.Position.X - target.Position.X, mob.Position.Z - target.Position.Z);
            var distance = away.Length();
            // A mob pushed past attack range is placed on the same bearing from the target, at
            // reach times SeparationReachFraction. Example: with reach 2 and distance 2.5, the mob
            // ends up 2 × SeparationReachFraction from the target.
            if (distance > reach)
            {
                var back = away * (reach * SeparationReachFraction / distance);
                MoveTo(mob, target.Position.X + back.X, target.Position.Z + back.Y);
            }
        }
        // The push counts as this tick's motion, on top of the carried velocity.
        mob.Velocity = new Vector3(
            carried.X + ((mob.Position.X - before.X) / Dt),
            carried.Y,
            carried.Z + ((mob.Position.Z - before.Z) / Dt));
        SnapToGround(mob);
        if (target is not null)
        {
            FaceToward(mob, target.Position);
        }
    }

    /// <summary>A copy of the talent ranks an entity holds, or null.</summary>
    public byte[]? TalentRanksOf(int playerId)
        => _entities.TryGetValue(playerId, out var e) && e.TalentRanks is { } ranks
            ? (byte[]) ranks.Clone()
            : null;
}
