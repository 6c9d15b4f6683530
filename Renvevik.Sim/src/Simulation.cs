namespace Renvevik.Sim;

public sealed partial class Simulation
{
    /// <summary>Ticks the global cooldown triggered by one instant-use ability lasts — 1.5 seconds
    /// (docs/01-core-spec.md, 3.4).</summary>
    public const int GlobalCooldownTicks = 30;

    /// <summary>Ticks before a global cooldown ends during which the next ability may be pressed and
    /// waits to fire the instant the window opens — 0.4 seconds (docs/01-core-spec.md, 3.5).</summary>
    public const int QueueWindowTicks = 8;

    private const int CritHalves = 3;

    /// <summary>Yards a threatened caster's own companion may redirect a harmful spell that is not
    /// aimed at it (docs/01-core-spec.md, 8.7).</summary>
    public const float RedirectRange = 30f;

    /// <summary>How long the shaken confidence lasts — five minutes at 20 ticks per second
    /// (docs/01-core-spec.md, 8.3).</summary>
    public const int ShakenTicks = 5 * 60 * 20;

    /// <summary>Percent slowed to walking pace while shaken (docs/01-core-spec.md, 3.3).</summary>
    public const int ShakenPercent = -10;

    /// <summary>How close a returning companion must come to its return point to count as home
    /// (docs/01-core-spec.md, 8.2).</summary>
    public const float HomeArrivalDistance = 0.1f;

    /// <summary>How far away, as a fraction of its reach, an attacking companion stops to use a
    /// melee ability — close enough to strike, with room to breathe (docs/01-core-spec.md, 8.1).</summary>
    public const float ChaseStopFraction = 0.8f;

    /// <summary>Whether the players' spatial grid can already be consulted.</summary>
    private bool _playerGridReady;

    /// <summary>Whether the mobs' spatial grid can already be consulted.</summary>
    private bool _mobGridReady;

    /// <summary>Ticks the companion lies injured once its owner falls — one minute at 20 ticks
    /// per second (docs/01-core-spec.md, 8.2).</summary>
    public const int CompanionLieTicks = 1200;

    /// <summary>How far a companion's kill is credited to its owner: the same 60 yards that decide
    /// threat (docs/01-core-spec.md, 11.11).</summary>
    public const float CompanionCreditRange = 60f;

    /// <summary>How close a returning companion comes before it walks the rest of the way — half a
    /// yard, so a companion does not stop short of its owner standing still at the return point
    /// (docs/01-core-spec.md, 8.2).</summary>
    public const float CompanionArrivalFraction = 0.5f;

    /// <summary>The gap a companion holds from its owner, on the diagonal behind. The offsets are
    /// fixed per companion so a group does not stack on one point: the order falls to its owner
    /// (docs/01-core-spec.md, 8.2).</summary>
    private const float CompanionSpotOffset = 1.41421356f;

    /// <summary>Companions granted to each player so far; orders their spots around their owner.</summary>
    private int _companionCount;

    /// <summary>Simulation ticks per second.</summary>
    public const int TickRate = 20;

    /// <summary>Seconds one tick lasts.</summary>
    public const float Dt = 0.05f;

    private readonly IGroundHeight _ground;
    private readonly PlayerMotion _motion;
    private readonly int[] _spawnEntities;

    private int _playersSpawned;

    /// <summary>
    /// Ticks control auras can still chain once a hard control has ended
    /// (docs/01-core-spec.md, 3.9).
    /// </summary>
    public const int MaxControlTicks = 160;

    /// <summary>
    /// Ticks without a control aura on a target after which another may start a new diminishing
    /// family, full in strength
    /// </summary>
    public const int DiminishResetTicks = 360;

    /// <summary>Applications after which that family leaves a target immune</summary>
    public const int DiminishImmuneAfter = 3;

    /// <summary>Yards within which a duel can be challenged (docs/01-core-spec.md, 11.10).</summary>
    public const float DuelChallengeRange = 30f;

    /// <summary>Yards from a duel's centre beyond which its duelists may not go; one of them must
    /// answer — forfeit the duel — within the window below or the zone hands it over
    /// (docs/01-core-spec.md, 11.10).</summary>
    public const float DuelAreaRadius = 40f;

    /// <summary>How long a challenge waits to be accepted — IMPLEMENTATION GAP, docs/01-core-spec.md,
    /// 11.10: the spec does not say, so thirty seconds.</summary>
    public const int DuelOfferTicks = 30 * TickRate;

    /// <summary>The three-second countdown the duel's edges read before it begins
    /// (docs/01-core-spec.md, 11.10).</summary>
    public const int DuelCountdownTicks = 3 * TickRate;

    /// <summary>How long a duelist may stand beyond the area before a countdown starts
    /// (docs/01-core-spec.md, 11.10).</summary>
    public const int DuelOutOfBoundsTicks = 10 * TickRate;

    /// <summary>How long a raise waits to be accepted before it lapses — IMPLEMENTATION GAP,
    /// docs/01-core-spec.md, 11.13: a minute.</summary>
    public const int RaiseOfferTicks = 60 * TickRate;

    /// <summary>How near a player must stand to deal with the corpse: to take its coins or items and
    /// to end its looting lockout early (docs/01-core-spec.md, 7.6). IMPLEMENTATION GAP, 07.6: the
    /// spec does not give the distance, so five yards.</summary>
    public const float LootRange = 5f;

    /// <summary>How near a player must stand to talk to an NPC or to take a graveboard ride
    /// (docs/01-core-spec.md, 11.5). IMPLEMENTATION GAP: the spec does not give the distance, so
    /// five yards.</summary>
    public const float InteractRange = 5f;

    /// <summary>The buyback slots a merchant keeps, oldest forgotten first (docs/01-core-spec.md,
    /// 7.7). IMPLEMENTATION GAP: the spec does not give the count, so twelve — the size of the
    /// buyback window.</summary>
    public const int BuybackSlots = 12;

    /// <summary>Ticks no damage after which a player is out of combat: five seconds, the same attacking
    /// leash as a mob's (docs/01-core-spec.md, 9.4).</summary>
    public const int InCombatTicks = 100;

    /// <summary>How often a regenerating player (out of combat) gains health and resource
    /// (IMPLEMENTATION GAP, docs/01-core-spec.md, 15.3): one tick a second.</summary>
    public const int RegenPeriodTicks = TickRate;

    /// <summary>How close two mobs keep to one another: each pushes a neighbour away until they are at
    /// least this apart (docs/01-core-spec.md, 9.4), so a pack spreads rather than stacks. IMPLEMENTATION
    /// GAP, 09.4: the spec asks that mobs not stack and names no distance — one creature's width, for a
    /// creature of width one.</summary>
    public const float MobPersonalSpace = 1.4f;

    /// <summary>The most one mob is pushed by another in one tick — a tenth of a creature's width, so
    /// a packed pack drifts apart over a half second rather than snapping (docs/01-core-spec.md,
    /// 09.4, IMPLEMENTATION GAP: no distance is given).</summary>
    public const float MaxSeparationStep = 0.1f;

    /// <summary>How close a push may bring a mob to its target, as a fraction of the space apart
    /// <see cref="MobPersonalSpace"/> asks of them, so a mob that stops running the instant it arrives
    /// has reached where it belongs (docs/01-core-spec.md, 09.4, IMPLEMENTATION GAP, 09.9): ninety-eight
    /// hundredths of the space held.</summary>
    private const float SeparationReachFraction = 0.98f;

    /// <summary>Below how close together, squared, two mobs are treated as standing on one spot — no
    /// way to tell them apart, and a direction must be invented: away from where their sweep order
    /// put them (docs/01-core-spec.md, 9.4, IMPLEMENTATION GAP, 09.9).</summary>
    private const float SameSpotDistance = 0.0001f;

    /// <summary>Percent a run-over player's threat must reach to take over a mob in melee
    /// (docs/01-core-spec.md, 9.1): one tenth above.</summary>
    public const int ThreatSwitchMeleePercent = 110;

    /// <summary>Percent a run-over player's threat must reach to take over a mob at range
    /// (docs/01-core-spec.md, 9.1): three tenths above, because a ranged caster can step out rather
    /// than stand in the mob's face. IMPLEMENTATION GAP, 09.1: the spec names only 1.1.</summary>
    public const int ThreatSwitchRangedPercent = 130;

    /// <summary>How close a mob must be for a run-over player to be melee against it:
    /// one melee range (docs/01-core-spec.md, 9.1).</summary>
    public const float ThreatMeleeRange = 5f;

    /// <summary>Percent above the mob's current target's threat a taunt puts the taunter
    /// (docs/01-core-spec.md, 9.1): one notch over, enough to hold the mob and no more.</summary>
    public const int TauntThreatPercent = 110;

    /// <summary>Threat points in one. Threat is kept in hundredths (docs/01-core-spec.md, 9.1).</summary>
    internal const long ThreatPerPoint = 100;

    private bool _inRemovals;

    // What sorts two actions of the same kind for the same player: the key each action is written
    // into, compared in order.
    private static int CompareWhat(SimAction a, SimAction b)
    {
        // Each action is written into a six-long key, and two actions order by comparing the keys
        // element by element.
        Span<long> first = stackalloc long[6];
        Span<long> second = stackalloc long[6];
        FillKey(a, first);
        FillKey(b, second);
        return first.SequenceCompareTo(second);
    }

    private static void FillKey(SimAction action, Span<long> key)
    {
        static long Slot(ItemSlot slot) => (long)slot.Area << 32 | (uint)slot.Index;
        key.Clear();
        switch (action)
        {
            case UseAbilityAction a: key[0] = 1; key[1] = a.Ability; break;
            case MoveItemAction a: key[0] = 2; key[1] = Slot(a.From); key[2] = Slot(a.To); key[3] = a.Count; break;
            case DestroyItemAction a: key[0] = 3; key[1] = Slot(a.Slot); key[2] = a.Count; break;
            case OpenLootAction a: key[0] = 4; key[1] = a.Corpse; break;
            case TakeLootAction a: key[0] = 5; key[1] = a.Corpse; key[2] = a.Entry; break;
            case TakeAllLootAction a: key[0] = 6; key[1] = a.Corpse; break;
            case TalkToNpcAction a: key[0] = 7; key[1] = a.Npc; break;
            case BuyAction a: key[0] = 8; key[1] = a.Npc; key[2] = a.Entry; key[3] = a.Count; break;
            case SellAction a: key[0] = 9; key[1] = a.Npc; key[2] = Slot(a.Slot); break;
            case BuybackAction a: key[0] = 10; key[1] = a.Npc; key[2] = a.Entry; break;
            case LearnAbilityAction a: key[0] = 11; key[1] = a.Npc; key[2] = a.Ability; key[3] = a.Rank; break;
            case AcceptQuestAction a: key[0] = 12; key[1] = a.Npc; key[2] = a.Quest; break;
            case CompleteQuestAction a: key[0] = 13; key[1] = a.Npc; key[2] = a.Quest; key[3] = a.Choice; break;
            case AbandonQuestAction a: key[0] = 14; key[1] = a.Quest; break;
            case ReleaseSpiritAction: key[0] = 15; break;
            case AnswerRaiseAction a: key[0] = 16; key[1] = a.Accept ? 1 : 0; break;
            case SpendTalentAction a: key[0] = 17; key[1] = a.Talent; break;
            case ResetTalentsAction a: key[0] = 18; key[1] = a.Npc; break;
            case ChallengeDuelAction a: key[0] = 19; key[1] = a.Target; break;
            case AnswerDuelAction a: key[0] = 20; key[1] = a.Accept ? 1 : 0; break;
            case YieldDuelAction: key[0] = 21; break;
            case SetPvpAction a: key[0] = 22; key[1] = a.On ? 1 : 0; break;
        }
    }

    /// <summary>The tick at which the ability may be pressed again; zero when no cooldown is recorded
    /// for it (docs/01-core-spec.md, 3.4).</summary>
    public long CooldownEnd(int playerId, int abilityNumber)
    {
        // Returns 0 for an unknown player, no cooldown array, or an ability number outside the
        // array.
        return !_entities.TryGetValue(playerId, out var player)
            || player.CooldownEnds is not { } ends
            || abilityNumber < 0
            || abilityNumber >= ends.Length
            ? 0
            : ends[abilityNumber];
    }

    /// <summary>
    /// Every check and stamp in a tick is made against Tick + 1, the tick being produced. With Tick
    /// at 99, Now is 100, and a global cooldown started now ends at 130.
    /// </summary>
    private long Now => Tick + 1;

    /// <summary>Test apparatus, not a rule (docs/20, 03.3): puts a harmful control aura on an entity
    /// for a test whose subject is the prevention it causes.</summary>
    internal void StunForTest(int id, int ticks, AuraKind kind = AuraKind.Stun, int percent = 0, int sourceId = 0)
    {
        if (_entities.TryGetValue(id, out var entity))
        {
            PutAura(entity, new Aura { Kind = kind, Harmful = true, Percent = percent, SourceId = sourceId }, ticks);
        }
    }

    /// <summary>Test apparatus (docs/20, 05.3): puts one aura on an entity, for a test whose subject
    /// is control rather than the ability that normally puts one there. <paramref name="key"/> is the
    /// ability the aura belongs to, which its diminishing family is read from (docs/01, 3.9).</summary>
    internal void AuraForTest(int id, AuraKind kind, int ticks, int key = 0, int sourceId = 0, int percent = 0)
    {
        if (_entities.TryGetValue(id, out var entity))
        {
            // Only the control kinds count as harmful, which governs how PutAura treats them,
            // diminishing included.
            var harmful = kind is AuraKind.Stun or AuraKind.Incapacitate
                || kind == AuraKind.Root;
            PutAura(entity, new Aura
            {
                Key = key,
                Ability = key,
                Kind = kind,
                Harmful = harmful,
                Percent = percent,
                SourceId = sourceId,
                AbsorbLeft = kind == AuraKind.SpellReflect ? 1 : 0,
            }, ticks);
        }
    }

    /// <summary>Copies the tick's actions into the sorted buffer and sorts them by entity, action
    /// number and what each asks for.</summary>
    private void SortActions(IReadOnlyList<SimAction> actions)
    {
        _sortedActions.Clear();
        for (var i = 0; i < actions.Count; i++)
        {
            // A null action rejects the whole tick's list. The buffer is cleared first, so nothing
            // carries over from earlier ticks.
            _sortedActions.Add(actions[i] ?? throw new ArgumentException($"Action {i} is null.", nameof(actions)));
        }

        _sortedActions.Sort(ActionOrder);
    }

    /// <summary>
    /// Applies each player's winning input, then stops or finishes a cast, fires the queued ability
    /// and applies this tick's actions, in entity-id then action-number order. Inputs and actions are
    /// merged over the id-ordered entity walk in one pass; those for an entity that is not there are
    /// skipped.
    /// </summary>
    private void ApplyInputsAndActions()
    {
        var inputIndex = 0;
        var actionIndex = 0;
        foreach (var entity in _entities.Values)
        {
            // This merge relies on _winningInputs and _sortedActions being sorted by EntityId and
            // on _entities.Values walking ids in ascending order. Entries for ids with no entity
            // are stepped past here and never applied.
            while (inputIndex < _winningInputs.Count && _winningInputs[inputIndex].EntityId < entity.Id)
            {
                inputIndex++;
            }

            while (actionIndex < _sortedActions.Count && _sortedActions[actionIndex].EntityId < entity.Id)
            {
                actionIndex++;
            }

            // Non-players still advance both cursors above, so their inputs and actions are
            // consumed and dropped rather than left to block the next entity.
            if (entity.Kind != EntityKind.Player)
            {
                continue;
            }

            if (inputIndex < _winningInputs.Count && _winningInputs[inputIndex].EntityId == entity.Id)
            {
                ApplyInput(entity, _winningInputs[inputIndex++]);
            }

            // The movement check runs before the finish check. A player who moves or leaves the
            // ground on the tick the cast would end loses the cast instead of completing it.
            if (entity.IsCasting)
            {
                if (entity.Moving || !entity.Grounded)
                {
                    StopCast(entity, 0, AbilityFailure.Moving);
                }
            }

            if (entity.IsCasting && Now >= entity.CastEndTick)
            {
                FinishCast(entity);
            }

            // The queued press fires before this tick's new actions are applied. A fresh press
            // this tick therefore cannot replace one that is ready to fire now.
            FireQueuedAbility(entity);

            while (actionIndex < _sortedActions.Count && _sortedActions[actionIndex].EntityId == entity.Id)
            {
                ApplyAction(entity, _sortedActions[actionIndex++]);
            }
        }
    }

    private void ApplyAction(Entity player, SimAction action)
    {
        // An action numbered no later than the last one applied is stale and is ignored.
        if (action.Number <= player.LastActionNumber)
        {
            return;
        }

        player.LastActionNumber = action.Number;
        switch (action)
        {
            case UseAbilityAction use:
                PressAbility(player, use);
                break;
            case OpenLootAction open:
                ApplyLootAction(player, open.Corpse, action);
                break;
            case TakeLootAction take:
                ApplyLootAction(player, take.Corpse, action);
                break;
            case TakeAllLootAction takeAll:
                ApplyLootAction(player, takeAll.Corpse, action);
                break;
            case AcceptQuestAction or CompleteQuestAction:
                ApplyQuestAction(player, (NpcAction)action);
                break;
            case AbandonQuestAction abandon:
                Abandon(player, abandon);
                break;
            case ReleaseSpiritAction:
                ReleaseSpirit(player);
                break;
            case AnswerRaiseAction answer:
                AnswerRaise(player, answer);
                break;
            case SpendTalentAction spend:
                SpendTalent(player, spend);
                break;
            case ResetTalentsAction reset:
                ResetTalents(player, reset);
                break;
            case ChallengeDuelAction challenge:
                ChallengeDuel(player, challenge);
                break;
            case AnswerDuelAction answer:
                AnswerDuel(player, answer);
                break;
            case YieldDuelAction:
                YieldDuel(player);
                break;
            case SetPvpAction pvp:
                SetPvp(player, pvp);
                break;
            case NpcAction minded:
                ApplyNpcAction(player, minded);
                break;
            default:
                // Everything else is an inventory action.
                ApplyInventoryAction(player, action);
                break;
        }
    }

    private void PressAbility(Entity player, UseAbilityAction use)
    {
        var ability = Content.AbilityByNumber(use.Ability);
        if (CheckUser(player, ability) is { } error)
        {
            Fail(player, use.Ability, error);
            return;
        }

        // During forced motion the press waits in the one slot for the motion to end — the queue
        // window is not what holds it (docs/01-core-spec.md, 3.5).
        if (player.InForcedMotion)
        {
            Queue(player, use);
            return;
        }

        // Ticks left until both the global cooldown and any running cast are over, measured from
        // Now. With GcdEndsTick 130, CastEndTick 128 and Now 125, until is 5. It is zero or
        // negative when the player is already free.
        var until = Math.Max(player.GcdEndsTick, player.IsCasting ? player.CastEndTick : 0L) - Now;

        // Inside the queue window a press that triggers the global cooldown waits in the single slot
        // to fire the moment the window opens; while casting, any other press fails
        // (docs/01-core-spec.md, 3.5).
        if (player.IsCasting)
        {
            // A cast in progress blocks every press except one that triggers the global cooldown
            // and lands within the last QueueWindowTicks of the longer of cast and cooldown. That
            // press falls through and is queued below.
            if (!ability.TriggersGlobalCooldown || until > QueueWindowTicks)
            {
                Fail(player, use.Ability, AbilityFailure.Casting);
                return;
            }
        }

        // Only a press with 1 to QueueWindowTicks (8) ticks still to wait is held. At until <= 0
        // it goes straight to TryUse, and further out it also goes to TryUse, where CheckReady
        // rejects it as OnCooldown.
        if (ability.TriggersGlobalCooldown && until > 0 && until <= QueueWindowTicks)
        {
            Queue(player, use);
            return;
        }

        TryUse(player, use.Ability);
    }

    private void Queue(Entity player, UseAbilityAction use)
    {
        // There is one queue slot per player. The earlier press is failed with Replaced before the
        // new one takes the slot.
        if (player.QueuedAbility != 0)
        {
            // The second press does not overwrite the first silently — the old one is told why it was
            // dropped (docs/01-core-spec.md, 3.5).
            Fail(player, player.QueuedAbility, AbilityFailure.Replaced);
        }

        player.QueuedAbility = use.Ability;
        player.QueuedAction = use.Number;
    }

    /// <summary>Fires the queued ability once the global cooldown has ended and the player is free —
    /// the instant the queue window opens for it. It still has to pass its own checks at that moment
    /// (docs/01-core-spec.md, 3.5).</summary>
    private void FireQueuedAbility(Entity player)
    {
        // A queued ability waits while the global cooldown runs, a cast is in progress or forced
        // motion lasts. Its own cooldown is not looked at here, and TryUse decides that.
        if (player.QueuedAbility == 0 || Now < player.GcdEndsTick || player.IsCasting || player.InForcedMotion)
        {
            return;
        }

        var number = player.QueuedAbility;
        // The slot is emptied before TryUse. A queued ability that fails its checks now is
        // reported once and not retried.
        player.QueuedAbility = 0;
        player.QueuedAction = 0;
        TryUse(player, number);
    }

    private void TryUse(Entity player, int number)
    {
        var rank = RankOf(player, number);
        var ability = AbilityFor(player, number, rank);
        Entity? target = null;

        var error = CheckUser(player, ability)
            ?? CheckReady(player, ability, number)
            ?? CheckCombat(player, ability)
            ?? CheckTarget(player, ability, player.TargetId, out target)
            ?? CheckRooted(player, ability)
            ?? CheckPath(player, ability, target)
            ?? CheckRemovable(ability, target)
            ?? CheckCleansable(ability, target)
            ?? CheckLockout(ability, number, target)
            ?? CheckCompanion(player, ability);

        // A cast-time ability with an instant-cast charge available is not cast but fired at once.
        // Its ticks become 0, and the moving/airborne rule below does not apply to it. The charge
        // is taken only after every check has passed, so a failed press keeps it.
        var cast = (ability?.CastTicks ?? 0) > 0 && error == null
            && FindInstantCharge(player) is not null;
        // Only a real cast is refused on the move. Instant abilities and charged ones may be used
        // while moving or airborne.
        if (error == null && (ability?.CastTicks ?? 0) > 0 && !cast && (player.Moving || !player.Grounded))
        {
            // A cast cannot start on the move or in the air.
            error = AbilityFailure.Moving;
        }

        if (error is { } due)
        {
            Fail(player, number, due);
            return;
        }

        if (cast)
        {
            UseInstantCharge(player);
        }

        // The cast length passes through FasterCast before StartCast, so CastEndTick may come
        // earlier than the ability's own CastTicks.
        var ticks = cast ? 0 : ability!.CastTicks;
        if (ticks > 0)
        {
            StartCast(player, number, rank, ability!, target!, FasterCast(player, number, ticks));
            return;
        }

        Use(player, ability!, number, target!);
    }

    private void StartCast(Entity caster, int number, int rank, AbilityDef ability, Entity target, int ticks)
    {
        caster.CastAbility = number;
        caster.CastRank = rank;
        caster.CastTargetId = target.Id;
        caster.CastStartTick = Now;
        caster.CastEndTick = Now + ticks;
        if (ability.TriggersGlobalCooldown)
        {
            // The global cooldown starts when the cast starts, not when it lands. That is why
            // FinishCast passes false to Use.
            caster.GcdEndsTick = Now + GlobalCooldownTicks;
        }

        Emit(SimEventKind.CastStarted, caster.Id, target.Id, ticks, SimEventFlags.None, number);
    }

    private void FinishCast(Entity caster)
    {
        var number = caster.CastAbility;
        var ability = AbilityFor(caster, number, caster.CastRank);
        var targetId = caster.CastTargetId;
        // The cast is cleared before the target is checked again, so a failing finish leaves the
        // player free to act rather than stuck casting.
        ClearCast(caster);

        // Anything that invalidated the target mid-cast stops the cast instead, as does running
        // short of resource (docs/01-core-spec.md, 3.4).
        Entity? target = null;
        // Readiness and range are not checked again at finish. Only combat state, the target's
        // validity and the lockout, companion and dispel rules are checked.
        var error = CheckCombat(caster, ability)
            ?? CheckTarget(caster, ability, targetId, out target)
            ?? CheckRemovable(ability, target)
            ?? CheckCleansable(ability, target)
            ?? CheckLockout(ability, number, target)
            ?? CheckCompanion(caster, ability);

        // Resource is paid only in Use, when the cast lands. It must still be affordable at the
        // end, since it may have been spent during the cast.
        if (error == null && caster.Resource < CostOf(caster, ability))
        {
            error = AbilityFailure.NotEnoughResource;
        }

        if (error != null)
        {
            // Source id 0 marks an interruption with no entity behind it.
            Emit(SimEventKind.CastInterrupted, 0, caster.Id, (int)error, SimEventFlags.None, number);
            return;
        }

        // The global cooldown already ran from StartCast, so it is not restarted here.
        Use(caster, ability, number, target!, false);
    }

    private void StopCast(Entity caster, int sourceId, AbilityFailure why)
    {
        if (!caster.IsCasting)
        {
            return;
        }

        // The ability number is read before ClearCast zeroes it, so the interrupt event can name
        // it.
        var number = caster.CastAbility;
        ClearCast(caster);
        Emit(SimEventKind.CastInterrupted, sourceId, caster.Id, (int)why, SimEventFlags.None, number);
    }

    private static void ClearCast(Entity caster)
    {
        caster.CastAbility = 0;
        caster.CastRank = 0;
        caster.CastTargetId = 0;
        caster.CastStartTick = 0;
        caster.CastEndTick = 0;
    }

    private static Aura? FindInstantCharge(Entity e)
    {
        if (e.Auras is not null)
        {
            foreach (var aura in e.Auras)
            {
                if (aura.Kind == AuraKind.InstantCasts && aura.AbsorbLeft > 0)
                {
                    return aura;
                }
            }
        }

        return null;
    }

    private void UseInstantCharge(Entity e)
    {
        var aura = FindInstantCharge(e)!;
        if (--aura.AbsorbLeft == 0)
        {
            // The aura is removed by its index in the list, so it must still be in e.Auras.
            // FindInstantCharge has just found it there.
            RemoveAura(e, e.Auras!.IndexOf(aura));
        }
    }

    private static AbilityFailure? CheckRooted(Entity user, AbilityDef ability) =>
        ability.Move is not null && user.Rooted ? AbilityFailure.Rooted : null;

    private static AbilityFailure? CheckRemovable(AbilityDef ability, Entity? target)
    {
        foreach (var effect in ability.Effects)
        {
            // target is never null here for a dispel, because CheckTarget always sets one when it
            // succeeds. The check fails if the target has no helpful, non-lockout aura.
            if (effect is DispelEffect && NewestHelpful(target!) is null)
            {
                return AbilityFailure.NothingToRemove;
            }
        }

        return null;
    }

    private static Aura? NewestHelpful(Entity e)
    {
        Aura? newest = null;
        if (e.Auras is not null)
        {
            foreach (var aura in e.Auras)
            {
                // The comparison uses >=, so among auras with the same start tick the one later in
                // the list counts as newest.
                if (!aura.Harmful && aura.Kind != AuraKind.Lockout
                    && (newest is null || aura.StartTick >= newest.StartTick))
                {
                    newest = aura;
                }
            }
        }

        return newest;
    }

    private AbilityFailure? CheckUser(Entity player, AbilityDef? ability)
    {
        if (player.IsDead)
        {
            return AbilityFailure.Dead;
        }

        if (player.CantAct)
        {
            return AbilityFailure.Stunned;
        }

        if (player.IsSilenced)
        {
            return AbilityFailure.Silenced;
        }

        // Only abilities the player has reach of: on their class's career tracks, or carried along a
        // talent branch — and only at a rank the player holds (docs/01-core-spec.md, 5.1).
        return ability is null
            || (player.Class?.FindAbility(ability.Id) is null
                && !TalentRules.Unlocks(player.TalentTree, player.TalentRanks, ability.Id))
            || RankOf(player, Content.AbilityNumber(ability.Id)) <= 0
            ? AbilityFailure.NotKnown
            : null;
    }

    private AbilityFailure? CheckReady(Entity player, AbilityDef ability, int number)
    {
        if ((ability.TriggersGlobalCooldown && Now < player.GcdEndsTick)
            || (player.CooldownEnds is { } ends && number < ends.Length && Now < ends[number]))
        {
            return AbilityFailure.NotReady;
        }

        var cost = CostOf(player, ability);
        // An ability costing nothing passes even for an entity without a resource. Otherwise the
        // entity must have a resource and enough of it.
        return cost <= 0 || (player.ResourceDef is not null && player.Resource >= cost)
            ? null
            : AbilityFailure.NotEnoughResource;
    }

    private AbilityFailure? CheckTarget(Entity player, AbilityDef ability, int targetId, out Entity? target)
    {
        target = null;

        // Front and Around areas are centred on the caster, so they need no target at all.
        if (ability.Area is { Shape: AreaShape.FrontCone or AreaShape.CircleAroundCaster })
        {
            target = player;
            return null;
        }

        switch (ability.Target)
        {
            case AbilityTarget.Enemy:
                if (targetId == 0 || !_entities.TryGetValue(targetId, out var enemy))
                {
                    return AbilityFailure.InvalidTarget;
                }

                if (!CanAttack(player, enemy))
                {
                    return NotAttackableReason(player, enemy);
                }

                var ahead = GroundDistanceSquared(player.Position, enemy.Position);
                if (ahead > Square(ability.Range))
                {
                    return AbilityFailure.OutOfRange;
                }

                if (ahead < Square(ability.MinRange))
                {
                    return AbilityFailure.TooClose;
                }

                if (!FacingRule.InFront(player.Position, player.Facing, enemy.Position))
                {
                    return AbilityFailure.NotInFront;
                }

                if (!InSight(player, enemy))
                {
                    return AbilityFailure.NotInLineOfSight;
                }

                // An execute's window, as the player's own view of it declares (docs/01-core-spec.md,
                // 7.3, 11.3, 15.4) — the client shows the finish only when this passes, so the rule
                // the player sees is the rule the server holds them to.
                if (ability.TargetHealthBelowPercent > 0
                    && enemy.Health * ThreatPerPoint
                        >= enemy.Combat.MaxHealth * (long)ability.TargetHealthBelowPercent)
                {
                    return AbilityFailure.TargetHealthTooHigh;
                }

                target = enemy;
                return null;

            case AbilityTarget.OwnCompanion:
                if (player.Kind != EntityKind.Player)
                {
                    return AbilityFailure.InvalidTarget;
                }

                return CheckOwnCompanion(player, ability, out target);

            case AbilityTarget.DeadFriendly:
                if (targetId == 0 || !_entities.TryGetValue(targetId, out var dead))
                {
                    return AbilityFailure.InvalidTarget;
                }

                if (dead.Kind != EntityKind.Player || !dead.IsDead || dead.Id == player.Id
                    || !FactionRules.MayHelp(player.Faction, dead.Faction))
                {
                    return AbilityFailure.InvalidTarget;
                }

                if (GroundDistanceSquared(player.Position, dead.Position) > Square(ability.Range))
                {
                    return AbilityFailure.OutOfRange;
                }

                if (!InSight(player, dead))
                {
                    return AbilityFailure.NotInLineOfSight;
                }

                target = dead;
                return null;

            case AbilityTarget.Friendly:
                // Only a player aiming at a living player gets the friendly range and sight
                // checks. Every other case breaks out and the spell lands on the caster.
                if (player.Kind == EntityKind.Player && TryGetLiving(targetId, out var friend)
                    && friend.Kind == EntityKind.Player)
                {
                    if (!CanHelp(player, friend))
                    {
                        // A friendly spell named on someone the player may fight or is dueling lands
                        // on the player instead (docs/01-core-spec.md, 11.10).
                        if (!CanAttack(player, friend) && !AreDuelOpponents(player, friend))
                        {
                            return AbilityFailure.InvalidTarget;
                        }

                        // The caster becomes the target only when the named player could be
                        // attacked or is their duel opponent. A player who can be neither helped
                        // nor attacked gives NotFriendly.
                        target = player;
                        return null;
                    }

                    if (GroundDistanceSquared(player.Position, friend.Position) > Square(ability.Range))
                    {
                        return AbilityFailure.OutOfRange;
                    }

                    if (!InSight(player, friend))
                    {
                        return AbilityFailure.NotInLineOfSight;
                    }

                    target = friend;
                    return null;
                }

                break;
        }

        // Anything else lands on the player themselves (docs/01-core-spec.md, 3.3).
        target = player;
        return null;
    }

    private void Use(Entity player, AbilityDef ability, int number, Entity target, bool startGlobalCooldown = true)
    {
        var baseCost = CostOf(player, ability);
        // The extra cost takes as much of what remains after the base cost as ExtraCost allows,
        // never going below zero. With Resource 50, base 20 and ExtraCost 40, extra is 30, and 50
        // is spent.
        var extra = ability.ExtraCost > 0 ? Math.Clamp(player.Resource - baseCost, 0, ability.ExtraCost) : 0;
        player.Resource -= baseCost + extra;
        if (baseCost + extra > 0)
        {
            // The player is spending — and a spender is never counted as recovering (15.1).
            player.LastSpendTick = Now;
        }

        if (ability.TriggersGlobalCooldown && startGlobalCooldown)
        {
            player.GcdEndsTick = Now + GlobalCooldownTicks;
        }

        var cooldownEnd = 0L;
        if (ability.CooldownTicks > 0)
        {
            cooldownEnd = Now + ability.CooldownTicks;
            (player.CooldownEnds ??= new long[Content.Abilities.Count + 1])[number] = cooldownEnd;
        }

        // The cooldown end is clamped into an int for the event payload. It is 0 when the ability
        // has no cooldown.
        Emit(SimEventKind.AbilityUsed, player.Id, target.Id, (int)Math.Min(cooldownEnd, int.MaxValue), SimEventFlags.None, number);

        // A player's spell bounces off one that shields its bearer this cast: the player receives
        // the effects instead, and the giver is told (docs/01-core-spec.md).
        if (ability.IsSpell && target != player && !player.IsCompanion && TakeMirrorCharge(target) is not null)
        {
            Emit(SimEventKind.SpellMirrored, target.Id, player.Id, 0, SimEventFlags.None, number);
            PvpHarm(player, target);
            ApplyEffects(target, ability, number, player, ability.Effects, extra, false, player, true);
            return;
        }

        ApplyEffects(player, ability, number, target, ability.Effects, extra, false);
    }

    private Aura? TakeMirrorCharge(Entity bearer)
    {
        // The Totals count is checked first so that bearers with no reflect skip the aura search.
        var aura = bearer.Totals.SpellReflects != 0 ? FindAuraOfKind(bearer, AuraKind.SpellReflect) : null;
        if (aura is null)
        {
            return null;
        }

        // A charge is taken on each reflect, and the aura goes once none are left. AuraForTest
        // gives a reflect one charge, so it works once.
        if (--aura.AbsorbLeft <= 0)
        {
            RemoveAura(bearer, bearer.Auras!.IndexOf(aura));
        }

        return aura;
    }
}
