using System;
using System.Collections.Generic;
using System.Numerics;

namespace Renvevik.Sim;

public sealed partial class Simulation
{
    /// <summary>
    /// Sorts actions by entity id, then by the action's own number, and only then by kind and
    /// target fields, so two actions with the same entity and number still get a fixed order.
    /// </summary>
    private static readonly Comparison<SimAction> ActionOrder = (a, b) =>
    {
        int c = a.EntityId.CompareTo(b.EntityId);
        if (c == 0) c = a.Number.CompareTo(b.Number);
        return c == 0 ? CompareWhat(a, b) : c;
    };

    /// <summary>
    /// Nine spawn spots: the centre, then four at distance 2 along the axes, then four diagonals
    /// where 1.4142135 is 2/√2, so every offset but the first is also 2 from the centre.
    /// </summary>
    private static readonly GroundPoint[] SpawnOffsets =
    {
        new GroundPoint(0f, 0f), new GroundPoint(0f, 2f), new GroundPoint(0f, -2f), new GroundPoint(2f, 0f), new GroundPoint(-2f, 0f),
        new GroundPoint(1.4142135f, 1.4142135f), new GroundPoint(-1.4142135f, -1.4142135f),
        new GroundPoint(1.4142135f, -1.4142135f), new GroundPoint(-1.4142135f, 1.4142135f),
    };

    private static readonly CombatStats NpcCombat = new CombatStats(1, 0f, 1, 0, 0, 1);

    /// <summary>
    /// The player's talent build and respec state for saving; null for
    /// anything that is not a player. Unspent talents are left out.
    /// </summary>
    public SavedTalents? SaveTalents(int playerId)
    {
        // Only a player has a talent build to save; any other kind, or an unknown id, returns null
        // and not an empty build.
        if (!_entities.TryGetValue(playerId, out Entity? e) || e.Kind != EntityKind.Player)
            return null;
        var ranks = new List<SavedTalent>();
        TalentTreeDef? tree = e.TalentTree;
        if (tree != null && e.TalentRanks != null)
            for (int n = 1; n < e.TalentRanks.Length; n++)
                if (e.TalentRanks[n] > 0) ranks.Add(new SavedTalent(tree.All[n - 1].Id, e.TalentRanks[n]));
        // The respec state is saved even when no rank is above zero.
        return new SavedTalents(e.TalentTreeVersion, ranks, e.RespecStep, e.PlayedTicks, e.TicksSinceRespec);
    }

    /// <summary>Ticks since the player's last respec; 0 for an unknown id.</summary>
    public long TicksSinceRespec(int playerId)
    {
        return _entities.TryGetValue(playerId, out Entity? e) ? e.TicksSinceRespec : 0;
    }

    /// <summary>Binds the class's talent tree and restores a saved build. A
    /// build that does not fit the tree's version or is not reachable at the
    /// current level is cleared and reported as a forced reset; the saved
    /// respec state is kept either way.</summary>
    private void SetUpTalents(Entity e, SavedTalents? saved)
    {
        e.TalentTree = e.Class is { } c ? Content.FindTalentTree(c.Id) : null;
        if (e.TalentTree == null) return;
        // One byte per talent plus an unused slot 0, so talent numbers from NumberOf index the
        // array directly and 0 can mean "not found".
        e.TalentRanks = new byte[e.TalentTree.All.Count + 1];
        e.TalentTreeVersion = e.TalentTree.Version;
        if (saved == null) return;

        // Negative saved counters are clamped to 0 before use.
        e.RespecStep = Math.Max(0, saved.RespecStep);
        e.PlayedTicks = Math.Max(0, saved.PlayedTicks);
        e.TicksSinceRespec = Math.Max(0, saved.TicksSinceRespec);
        // An empty saved build skips the fit check, so a version change alone never reports a
        // forced reset.
        if (saved.Ranks.Count == 0) return;

        bool fits = saved.TreeVersion == e.TalentTree.Version;
        foreach (var r in saved.Ranks)
        {
            int number = e.TalentTree.NumberOf(r.TalentId);
            // An unknown talent id or a rank outside 1..255 spoils the whole build, because the
            // rank has to fit in a byte. Ranks already written are wiped by the clear below.
            if (number == 0 || r.Rank is < 1 or > 255) { fits = false; break; }
            e.TalentRanks[number] = (byte)r.Rank;
        }
        // A version mismatch or a build the level cannot reach clears rather
        // than guesses.
        if (fits && TalentRules.IsReachable(e.TalentTree, e.TalentRanks, e.Level, Content.Progression))
        {
            // Loading sends no AbilityLearned events, and the level is not reapplied here.
            TeachUnlocks(e, emit: false);
            TalentsChanged(e, false);
        }
        else
        {
            Array.Clear(e.TalentRanks);
            Emit(SimEventKind.TalentsReset, 0, e.Id, (int)TalentResetKind.ContentChanged, SimEventFlags.None);
        }
    }

    private void SpendTalent(Entity player, SpendTalentAction spend)
    {
        // The checks run in a fixed order, so the first failing one is the reason reported.
        TalentFailure? fail = player.IsDead ? TalentFailure.Dead
            : player.InCombat ? TalentFailure.InCombat
            : player.TalentRanks == null ? TalentFailure.NoSuchTalent
            : TalentRules.CanSpend(player.TalentTree, player.TalentRanks, spend.Talent, player.Level, Content.Progression);
        if (fail is { } reason) { Emit(SimEventKind.TalentFailed, 0, player.Id, (int)reason, SimEventFlags.None); return; }
        // CanSpend has already passed, so the tree and ranks are present and the talent number is
        // valid.
        player.TalentRanks![spend.Talent]++;
        Emit(SimEventKind.TalentSpent, 0, player.Id, spend.Talent, SimEventFlags.None);
        TeachUnlocks(player, emit: true);
        TalentsChanged(player, applyLevel: true);
    }

    private void ResetTalents(Entity player, ResetTalentsAction reset)
    {
        // The target has to be a live NPC entry with a trainer class; anything else fails as
        // NotTrainer before any quote is made.
        if (!_entities.TryGetValue(reset.Npc, out Entity? npc) || npc.Kind != EntityKind.Npc || npc.Npc?.TrainerClassId is not { } trainerClass)
        { Emit(SimEventKind.TalentFailed, 0, player.Id, (int)TalentFailure.NotThere, SimEventFlags.None); return; }
        // The quote comes before the checks so the money check and the charge use the same price.
        RespecQuote quote = QuoteFor(player);
        TalentFailure? fail = player.IsDead ? TalentFailure.Dead
            : GroundDistanceSquared(player.Position, npc.Position) > Square(5f) ? TalentFailure.TooFar
            : player.Class?.Id != trainerClass ? TalentFailure.WrongClass
            : player.InCombat ? TalentFailure.InCombat
            : player.TalentRanks is not { } r0 || TalentRules.Spent(r0) == 0 ? TalentFailure.NothingToReset
            : player.Inventory.Money < quote.Price ? TalentFailure.NotEnoughMoney
            : null;
        if (fail is { } reason) { Emit(SimEventKind.TalentFailed, npc.Id, player.Id, (int)reason, SimEventFlags.None); return; }

        // The step state lands before the clear; a flat-priced reset leaves it alone.
        if (quote.Kind != TalentResetKind.Flat) { player.RespecStep = quote.StepAfter; player.TicksSinceRespec = 0; }
        ClearTalents(player);
        Emit(SimEventKind.TalentsReset, npc.Id, player.Id, (int)quote.Kind, SimEventFlags.None);

        // The charge comes after the reset event. The money was already checked, so the
        // TryChangeMoney result is not read.
        if (quote.Price > 0)
        {
            player.Inventory.TryChangeMoney(-quote.Price);
            Emit(SimEventKind.MoneyChanged, npc.Id, player.Id, (int)-quote.Price, SimEventFlags.None, 0, 0, ItemReason.Respec);
        }
    }

    /// <summary>Zeroes every rank, forgets the abilities the talents unlocked
    /// together with their cooldowns, queued use and auras, and recomputes.</summary>
    private void ClearTalents(Entity player)
    {
        // Any cast in progress stops first, since it may belong to an ability that is about to be
        // forgotten.
        StopCast(player, 0, AbilityFailure.Interrupted);
        TalentTreeDef? tree = player.TalentTree;
        if (tree != null && player.TalentRanks != null)
        {
            for (int n = 1; n < player.TalentRanks.Length; n++)
            {
                if (player.TalentRanks[n] == 0) continue;
                string? unlocked = tree.All[n - 1].Unlocks;
                if (unlocked == null) continue;
                int a = Content.AbilityNumber(unlocked);
                if (a <= 0) continue;
                // A forgotten ability also loses its cooldown, a matching queued use, and every
                // aura it placed on any entity.
                player.KnownRanks[a] = 0;
                if (player.CooldownEnds is { } cds && a < cds.Length) cds[a] = 0;
                if (player.QueuedAbility == a) { player.QueuedAbility = 0; player.QueuedAction = 0; }
                RemoveAurasOf(player.Id, a);
            }
            // The ranks are zeroed only after the walk, because the walk reads them to find the
            // unlocks.
            Array.Clear(player.TalentRanks);
        }
        TalentsChanged(player, applyLevel: true);
    }

    private void RemoveAurasOf(int sourceId, int ability)
    {
        // Goes backwards so that RemoveAura at index i leaves the entries still to be checked
        // where they are.
        foreach (Entity e in _entities.Values)
            for (int i = (e.Auras?.Count ?? 0) - 1; i >= 0; i--)
            {
                Aura a = e.Auras![i];
                if (a.SourceId == sourceId && AuraKeys.AbilityOf(a.Key) == ability) RemoveAura(e, i);
            }
    }

    /// <summary>Teaches rank 1 of every ability that an invested talent
    /// unlocks and the player does not know yet.</summary>
    private void TeachUnlocks(Entity player, bool emit)
    {
        TalentTreeDef? tree = player.TalentTree;
        if (tree == null || player.TalentRanks == null) return;
        for (int n = 1; n < player.TalentRanks.Length; n++)
        {
            if (player.TalentRanks[n] == 0) continue;
            string? unlocked = tree.All[n - 1].Unlocks;
            if (unlocked == null) continue;
            int a = Content.AbilityNumber(unlocked);
            // An ability the player already knows, at any rank, is left alone, so a
            // trainer-learned rank is never lowered to 1.
            if (a <= 0 || player.KnownRanks[a] != 0) continue;
            player.KnownRanks[a] = 1;
            if (emit) Emit(SimEventKind.AbilityLearned, 0, player.Id, 1, SimEventFlags.None, a);
        }
    }

    /// <summary>The passive set is rebuilt from ranks, never accumulated, and
    /// the talent-adjusted ability cache is dropped.</summary>
    private void TalentsChanged(Entity player, bool applyLevel)
    {
        // Rebuilt from scratch, so calling this again is harmless. Dropping the caches forces
        // AbilityFor to recompute.
        player.Passives = TalentRules.Passives(player.TalentTree, player.TalentRanks);
        player.TalentAbilities = null;
        player.TalentAbilityRanks = null;
        // ApplyLevel is expected to update the sheet itself; the other path bumps SheetVersion
        // directly so the change still shows.
        if (applyLevel) ApplyLevel(player, false);
        else player.SheetVersion++;
    }

    /// <summary>The ability definition a caster of this rank would use right
    /// now. With nothing spent — the common case — it is exactly the content
    /// set's own, with no allocation; otherwise the talent-adjusted copy,
    /// cached per (ability, rank) and reset with the current spend.</summary>
    private AbilityDef? AbilityFor(Entity player, int number, int rank)
    {
        AbilityDef? baseDef = Content.AbilityByNumber(number)?.AtRank(rank);
        if (baseDef == null || player.TalentRanks is not { } ranks || TalentRules.Spent(ranks) == 0)
            return baseDef;
        // Both caches are indexed by ability number, with slot 0 unused, and come back only after
        // TalentsChanged has dropped them.
        AbilityDef?[] cache = player.TalentAbilities ??= new AbilityDef?[Content.Abilities.Count + 1];
        byte[] cachedRank = player.TalentAbilityRanks ??= new byte[Content.Abilities.Count + 1];
        AbilityDef? hit = cache[number];
        // A cached entry is reused only for the same rank; a different rank overwrites it.
        if (hit != null && cachedRank[number] == rank) return hit;
        AbilityDef adjusted = TalentRules.Apply(baseDef, player.TalentTree, ranks);
        cache[number] = adjusted;
        // Ranks outside 0..255 are clamped before storing, so a rank of 300 is saved as 255. That
        // rank may then keep missing the cache and be recomputed each time.
        cachedRank[number] = (byte)Math.Clamp(rank, 0, 255);
        return adjusted;
    }

    private RespecQuote QuoteFor(Entity player)
    {
        return TalentRules.Quote(Content.Progression.Talents, player.Level, player.RespecStep, player.TicksSinceRespec);
    }

    /// <summary>Counts played time. A discount interval ticking over bumps
    /// SheetVersion, so the cost shown stays the cost charged.</summary>
    private void CountPlayedTick(Entity player)
    {
        player.PlayedTicks++;
        player.TicksSinceRespec++;
        long interval = Content.Progression.Talents.DiscountTicks;
        // The bump happens only when the discount could change: past the first step, with a
        // nonzero interval, exactly on each multiple of it. With an interval of 600 that is ticks
        // 600, 1200 and so on.
        if (player.RespecStep > 1 && interval > 0 && player.TicksSinceRespec % interval == 0)
            player.SheetVersion++;
    }

    /// <summary>A spend that exceeds the points the current level grants is
    /// cleared and reported as a forced reset.</summary>
    private void FitTalentsToLevel(Entity player)
    {
        // The build is cleared only when more points are spent than the level grants; an exact
        // match keeps it.
        if (player.TalentRanks is { } ranks && TalentRules.Spent(ranks) > TalentRules.PointsAt(Content.Progression, player.Level))
        {
            ClearTalents(player);
            Emit(SimEventKind.TalentsReset, 0, player.Id, (int)TalentResetKind.ContentChanged, SimEventFlags.None);
        }
    }

    /// <summary>
    /// Copies a mob's threat table in the list's own order. False for anything
    /// that is not a mob, so a caller can tell a stranger from an empty table.
    /// </summary>
    public bool CopyThreat(int mobId, List<(int PlayerId, long Value)> into)
    {
        // The list is cleared even when the result is false.
        ArgumentNullException.ThrowIfNull(into);
        into.Clear();
        if (!_entities.TryGetValue(mobId, out Entity? mob) || mob.Kind != EntityKind.Mob) return false;
        for (int i = 0; i < (mob.Threat?.Count ?? 0); i++) into.Add((mob.Threat!.IdAt(i), mob.Threat.ValueAt(i)));
        return true;
    }

    /// <summary>
    /// Threat goes only to a living mob that is not evading and not a
    /// companion, and only from a player or a companion. A companion's
    /// multiplier is its own threat percentage; a player's comes from
    /// passives.
    /// </summary>
    private static void AddThreat(Entity mob, Entity player, long amount)
    {
        if (mob.Kind != EntityKind.Mob || mob.IsCompanion || (player.Kind != EntityKind.Player && !player.IsCompanion) || mob.IsDead || mob.State == MobState.Evading) return;
        // Both percentages are offsets from 100: a companion at 150% gives +50, which multiplies
        // the amount by 150/ThreatPerPoint.
        int percent = player.IsCompanion ? player.Companion!.ThreatPercent - 100 : player.Passives.Threat;
        (mob.Threat ??= new ThreatList()).Add(player.Id,
            percent == 0 ? amount : amount * (100 + percent) / ThreatPerPoint);
    }

    /// <summary>
    /// Threat from healing: the heal's point value split across the mobs
    /// fighting the healed (none, and it goes nowhere), at half weight before
    /// the healer's multiplier. It also keeps the healer in combat.
    /// </summary>
    private void AddHealThreat(Entity healer, Entity healed, int amount)
    {
        if (healer.Kind != EntityKind.Player) return;
        int fighting = 0;
        foreach (Entity mob in _mobs)
            if (IsFightingOn(mob, healed.Id)) fighting++;
        // With no mob fighting the healed target, the heal adds no threat and does not put the
        // healer in combat.
        if (fighting == 0) return;
        healer.CombatTicksLeft = InCombatTicks;
        // For example, 100 healed across 2 mobs gives each one 100·ThreatPerPoint/4, rounded down.
        long share = amount * ThreatPerPoint / 2 / fighting;
        foreach (Entity mob in _mobs)
            if (IsFightingOn(mob, healed.Id)) AddThreat(mob, healer, share);

        static bool IsFightingOn(Entity mob, int id) =>
            !mob.IsDead && mob.State is MobState.Chasing or MobState.Attacking && mob.Threat?.Contains(id) == true;
    }

    /// <summary>
    /// Raises the taunter's threat to at least 110% of the table's top entry
    /// and forces the mob onto them for the taunt's duration. A mob already
    /// on its way home finishes the trip, and says so on the caster's tell.
    /// </summary>
    private void Taunt(Entity player, Entity mob, int ticks, int ability)
    {
        if (mob.State == MobState.Evading) { Emit(SimEventKind.Evade, player.Id, mob.Id, 0, SimEventFlags.None, ability); return; }
        ThreatList threat = mob.Threat ??= new ThreatList();
        long top = threat.Top().Item2;
        // The new value is the highest of the floor ThreatPerPoint, the taunter's own threat, and
        // top·110/ThreatPerPoint. With a top of 1000 that is 1100.
        threat.Set(player.Id, Math.Max(ThreatPerPoint, Math.Max(threat.Get(player.Id), top * 110 / ThreatPerPoint)));
        mob.TauntedBy = player.Id;
        mob.TauntEndsTick = Now + ticks;
        // An idle mob starts chasing; other states keep their current state and only change
        // target.
        if (mob.State == MobState.Idle) mob.State = MobState.Chasing;
        mob.TargetId = player.Id;
        Emit(SimEventKind.Taunted, player.Id, mob.Id, ticks, SimEventFlags.None, ability);
    }

    /// <summary>
    /// The mob's target follows its table's top entry, with hysteresis: the
    /// top must exceed the current target's threat by 10% within melee range
    /// and by the ranged switch percentage beyond it. A taunt names its
    /// taunter regardless, for its duration. False when nothing claimable is
    /// left: the caller evades.
    /// </summary>
    private bool UpdateThreatTarget(Entity mob)
    {
        ThreatList? threat = mob.Threat;
        int top;
        long topValue;
        if (mob.TauntedBy != 0)
        {
            // A taunt holds only while it is unexpired, the taunter is alive and still on the
            // table; otherwise it is cleared for good.
            if (Now < mob.TauntEndsTick && TryGetLiving(mob.TauntedBy, out _) && threat?.Contains(mob.TauntedBy) == true)
            {
                mob.TargetId = mob.TauntedBy;
                return true;
            }
            mob.TauntedBy = 0;
            mob.TauntEndsTick = 0;
        }
        // With an empty table the mob stays as long as its current target is alive.
        if (threat == null || threat.Count == 0) return TryGetLiving(mob.TargetId, out _);
        (top, topValue) = threat.Top();
        if (!TryGetLiving(mob.TargetId, out _) || !threat.Contains(mob.TargetId))
        {
            // A dead target, or one no longer on the table, is dropped and the mob turns to the
            // new top with no hysteresis.
            threat.Remove(mob.TargetId);
            top = threat.Top().Item1;
            if (top == 0) return false;
            TurnTo(mob, top);
        }
        else if (top != mob.TargetId && _entities.TryGetValue(top, out Entity? topPlayer))
        {
            long ownValue = threat.Get(mob.TargetId);
            // The 10% margin applies when the top entry is within 5 units; beyond that the ranged
            // percentage applies. The test is done in integers: top·ThreatPerPoint > own·percent.
            int percent = GroundDistanceSquared(mob.Position, topPlayer.Position) <= Square(5f)
                ? 110 : ThreatSwitchRangedPercent;
            if (topValue * ThreatPerPoint > ownValue * percent) TurnTo(mob, top);
        }
        return true;
    }

    private void TurnTo(Entity mob, int playerId)
    {
        mob.TargetId = playerId;
        Emit(SimEventKind.Aggro, mob.Id, playerId, 0, SimEventFlags.None);
    }

    /// <summary>Removes a departing player from every threat table; a mob that
    /// was fighting them turns to its next entry or evades.</summary>
    private void DropFromThreat(int playerId)
    {
        foreach (Entity mob in _mobs)
        {
            mob.Threat?.Remove(playerId);
            if (mob.TauntedBy == playerId) { mob.TauntedBy = 0; mob.TauntEndsTick = 0; }
            // Only living mobs that are chasing or attacking the departed player retarget; the
            // others just lose the table entry.
            if (mob.IsDead || mob.TargetId != playerId || mob.State is not (MobState.Chasing or MobState.Attacking)) continue;
            int next = mob.Threat?.Top().Item1 ?? 0;
            if (next != 0) TurnTo(mob, next);
            else StartEvading(mob);
        }
    }

    /// <summary>Clears a mob's threat table and taunt.</summary>
    private static void ForgetThreat(Entity mob)
    {
        mob.Threat?.Clear();
        mob.TauntedBy = 0;
        mob.TauntEndsTick = 0;
    }

    /// <summary>Writes the action's kind number and its target fields into
    /// the key, for ordering actions of the same entity.</summary>
    internal static void WriteActionKey(SimAction action, Span<long> key)
    {
        // Each kind number must be unique and never reused, because it decides the order of a
        // player's actions within a tick. Unwritten slots are left as the caller set them.
        switch (action)
        {
            case UseAbilityAction use:
                key[0] = 1; key[1] = use.Ability;
                break;
            case MoveItemAction move:
                // The area is cast to byte, so it fits into the key's long slot without sign
                // extension.
                key[0] = 2; key[1] = (byte)move.From.Area; key[2] = move.From.Index;
                key[3] = (byte)move.To.Area; key[4] = move.To.Index; key[5] = move.Count;
                break;
            case DestroyItemAction destroy:
                key[0] = 3; key[1] = (byte)destroy.Slot.Area; key[2] = destroy.Slot.Index; key[3] = destroy.Count;
                break;
            case OpenLootAction open:
                key[0] = 4; key[1] = open.Corpse;
                break;
            case TakeLootAction take:
                key[0] = 5; key[1] = take.Corpse; key[2] = take.Entry;
                break;
            case TakeAllLootAction takeAll:
                key[0] = 6; key[1] = takeAll.Corpse;
                break;
            case TalkToNpcAction talk:
                key[0] = 7; key[1] = talk.Npc;
                break;
            case BuyAction buy:
                key[0] = 8; key[1] = buy.Npc; key[2] = buy.Entry; key[3] = buy.Count;
                break;
            case SellAction sell:
                key[0] = 9; key[1] = sell.Npc; key[2] = (byte)sell.Slot.Area; key[3] = sell.Slot.Index;
                break;
            case BuybackAction buyback:
                key[0] = 10; key[1] = buyback.Npc; key[2] = buyback.Entry;
                break;
            case LearnAbilityAction learn:
                key[0] = 11; key[1] = learn.Npc; key[2] = learn.Ability; key[3] = learn.Rank;
                break;
            case AcceptQuestAction accept:
                key[0] = 12; key[1] = accept.Npc; key[2] = accept.Quest;
                break;
            case CompleteQuestAction complete:
                key[0] = 13; key[1] = complete.Npc; key[2] = complete.Quest; key[3] = complete.Choice;
                break;
            case AbandonQuestAction abandon:
                key[0] = 14; key[1] = abandon.Quest;
                break;
            case ReleaseSpiritAction:
                key[0] = 15;
                break;
            case AnswerRaiseAction raise:
                key[0] = 16; key[1] = raise.Accept ? 1 : 0;
                break;
            case SpendTalentAction spend:
                key[0] = 17; key[1] = spend.Talent;
                break;
            case ResetTalentsAction reset:
                key[0] = 18; key[1] = reset.Npc;
                break;
            case ChallengeDuelAction challenge:
                key[0] = 19; key[1] = challenge.Target;
                break;
            case AnswerDuelAction answer:
                key[0] = 20; key[1] = answer.Accept ? 1 : 0;
                break;
            case YieldDuelAction:
                key[0] = 21;
                break;
            case SetPvpAction pvp:
                key[0] = 22; key[1] = pvp.On ? 1 : 0;
                break;
        }
    }

    private sealed class Duel
    {
        public int Id;
        public DuelPhase Phase;
        public int ChallengerId;
        public int TargetId;
        public Vector3 Flag;
        public long PhaseEndsTick;
        public int ChallengerOutTicksLeft;
        public int TargetOutTicksLeft;
        public long FightStartTick;

        /// <summary>
        /// Any id that is not the challenger gets the challenger back, including ids outside the
        /// duel.
        /// </summary>
        public int OpponentOf(int playerId) => playerId == ChallengerId ? TargetId : ChallengerId;

        /// <summary>
        /// FightStartTick stays out of the public state but is part of the hash.
        /// </summary>
        public DuelState ToState() =>
            new DuelState(Id, Phase, ChallengerId, TargetId, Flag, PhaseEndsTick, ChallengerOutTicksLeft, TargetOutTicksLeft);

        public void HashInto(ref StateHasher hasher)
        {
            hasher.Add(Id);
            hasher.Add((int)Phase);
            hasher.Add(ChallengerId);
            hasher.Add(TargetId);
            hasher.Add(Flag);
            hasher.Add(PhaseEndsTick);
            hasher.Add(ChallengerOutTicksLeft);
            hasher.Add(TargetOutTicksLeft);
            hasher.Add(FightStartTick);
        }
    }
}
