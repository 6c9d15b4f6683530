/*
 * Runs one simulation on a fixed 50 ms tick for offline play, turning variable frame time into
 * whole ticks and blending the last two entity snapshots for display. Calls from the UI, such as
 * ability presses, item moves, loot, vendor, quest and talent requests, only queue numbered
 * actions. Update hands those queues to Simulation.Step, and AfterStep feeds the tick's events
 * back into the bar and the loot, NPC, quest and talent trackers before swapping the snapshot
 * pair. Seats made by AddSeat share the host's simulation, and the host's Update steps every one
 * of them together. Reload starts a fresh simulation from the player's saved progress and resets
 * every per-session cache.
 */
using System.Numerics;
using Renvevik.Sim;
using Renvevik.WorldApi;

namespace Renvevik.World.Local;

/// <summary>
/// The offline world. It owns the simulation and a clock; frame time passes in,
/// whole ticks come out. Any number of <see cref="AddSeat"/> seats share the same
/// simulation and every one of them advances on the same tick.
/// </summary>
public sealed class LocalWorld :
    IWorld, IWorldClock, IEntityView, IPlayerControl, ITargeting, IWorldEvents, ICharacterSheet, IAbilities, ITargetInfo, IInventory, ILoot, IInteract, IVendor, ITrainer, IQuests, IDeath, ITalents, IDuels, IFactions, IChat, ICompanion,
    IDevCommands, ITimeControl, IWorldInspector, IContentReload
{
    /// <summary>
    /// One simulated tick, so twenty ticks make a second. The accumulator and the fractional part
    /// of AbilityClock are both measured against it.
    /// </summary>
    public static readonly TimeSpan TickLength = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// One long frame is five ticks at most: a hitch is finished rather
    /// than chased, and whatever is left over beyond that is dropped.
    /// </summary>
    public const int MaxCatchUpTicks = 5;

    /// <summary>
    /// Kept so that Reload can start its new simulation with the same seed, and so that seats copy
    /// the host's seed.
    /// </summary>
    private readonly ulong _seed;
    private Simulation _sim;
    private int _playerId;
    /// <summary>
    /// Null on the host and set on every seat. Update, AddSeat and Reload throw when it is set.
    /// </summary>
    private readonly LocalWorld? _host;
    /// <summary>
    /// Scaled frame time not yet turned into ticks. After each unpaused Update it is below
    /// TickLength, and before stepping it is capped at MaxCatchUpTicks ticks' worth.
    /// </summary>
    private TimeSpan _accumulated;
    /// <summary>
    /// Incremented once for each input this seat builds, so this seat's SimInputs carry rising
    /// sequence numbers starting at 1.
    /// </summary>
    private uint _sequence;
    /// <summary>
    /// The last quantized move direction. It is kept while standing still, and the Moving flag
    /// decides whether it counts.
    /// </summary>
    private byte _moveDir;
    private ushort _facing;
    private bool _moving;
    private int _targetId;
    private bool _autoAttack;
    /// <summary>
    /// Pre-incremented for each queued action, so the first action is number 1 and no two actions
    /// from this seat share a number.
    /// </summary>
    private uint _actionNumber;
    private AbilityBar _bar;
    private InventoryView? _inventory;
    /// <summary>
    /// Starting at -1 never matches a simulation version, so the first Inventory read always
    /// copies.
    /// </summary>
    private int _inventoryVersion = -1;
    /// <summary>
    /// Each refusal gets the previous serial plus one, so two identical failures in a row can still
    /// be told apart.
    /// </summary>
    private InventoryRefusal? _inventoryRefusal;
    private readonly LootTracker _loot = new();
    private readonly NpcTracker _npc = new();
    private readonly TalentTracker _talents = new();
    private readonly List<ChatMessage> _chatMessages = new();
    /// <summary>
    /// Lines said between frames. BeginUpdate moves them into _chatMessages, so each line is
    /// visible for exactly one Update.
    /// </summary>
    private readonly List<ChatMessage> _chatWaiting = new();
    private readonly SpeechRateLimit _speech = new();
    /// <summary>
    /// Scratch list that FollowCharacter reuses when copying known ranks.
    /// </summary>
    private readonly List<(int Ability, int Rank)> _known = new();
    /// <summary>
    /// Starting at -1 makes the first FollowCharacter push talents and known ranks to the bar.
    /// </summary>
    private int _knownSheetVersion = -1;
    private readonly List<BuybackEntry> _buyback = new();
    private readonly QuestTracker _quests = new();
    private QuestLogView _questLog = QuestLogView.Empty;
    private int _questVersion = -1;
    /// <summary>
    /// Built by Start. The SpawnPoints getter refreshes entity ids in place, and seats share this
    /// same array.
    /// </summary>
    private SpawnPointView[] _spawnPoints;
    private readonly List<LocalWorld> _seats = new();
    private bool? _pvpAsked;    // the last ask, until the snapshot agrees
    /// <summary>
    /// The previous and current snapshots are swapped after each tick rather than reallocated.
    /// BuildViews walks both lists together in id order.
    /// </summary>
    private List<EntitySnapshot> _previous = new();
    private List<EntitySnapshot> _current = new();
    private readonly List<EntityView> _views = new();
    private readonly List<SimEvent> _events = new();
    private readonly JumpInputLatch _jump = new();
    private readonly List<SimCommand> _pendingCommands = new();
    private readonly List<SimAction> _pendingActions = new();
    private readonly List<SimInput> _testInputs = new();
    private readonly List<SimAction> _testActions = new();
    private readonly List<AuraView> _targetAuras = new();
    private readonly List<AuraView> _ownAuras = new();
    private readonly List<SimCommandResult> _commandResults = new();
    /// <summary>
    /// Ids of entities teleported in the last simulated tick, so that BuildViews snaps them instead
    /// of sliding them across the map.
    /// </summary>
    private readonly HashSet<int> _teleported = new();
    private bool _paused;
    private float _timeScale = 1f;
    /// <summary>
    /// Set only by StepOneTick while paused, and consumed by the next Update.
    /// </summary>
    private bool _stepRequested;

    /// <summary>
    /// The host world. Only this constructor builds a new Simulation; seats borrow it.
    /// </summary>
    public LocalWorld(SimContent content, ulong seed = 1UL, string? classId = null, string? factionId = null, RealmType realmType = RealmType.PvE)
    {
        ArgumentNullException.ThrowIfNull(content);
        _seed = seed;
        // With a class id, the restore puts the character at the zone's player spawn. Without one,
        // restore stays null and is passed on as it is.
        var restore =
            classId is null ? null : new PlayerRestore(content.Zone.Id, content.Zone.PlayerSpawn, 0f, int.MaxValue, false, classId);
        (_sim, _playerId, _spawnPoints, Zone) = Start(content, seed, restore!, new WorldRules(realmType, true), factionId);
        // Facing is seeded from the spawned body so that the first input does not turn the
        // character.
        _facing = InputQuantizer.QuantizeFacing(_sim.GetEntity(_playerId).Facing);
        _bar = new AbilityBar(content);
        FollowCharacter();
        // Effects placed before the first frame belong to the tick they were placed
        // on, not to a made-up previous one; nothing here should ever move.
        ShowCurrentTickOnly();
    }

    /// <summary>Another body in the host's world, with its own character and its own seat.</summary>
    private LocalWorld(LocalWorld host, PlayerRestore restore, string? factionId)
    {
        _host = host;
        _seed = host._seed;
        _sim = host._sim;
        // The seat's character is spawned straight into the host's running simulation, with its
        // own entity id.
        _playerId = _sim.SpawnPlayer(restore, factionId);
        // This is the same array reference, so id refreshes done through either world's
        // SpawnPoints are seen by both.
        _spawnPoints = host._spawnPoints;
        Zone = host.Zone;
        _facing = InputQuantizer.QuantizeFacing(_sim.GetEntity(_playerId).Facing);
        _bar = new AbilityBar(_sim.Content);
        FollowCharacter();
        ShowCurrentTickOnly();
    }

    /// <summary>One more body, in the same world.</summary>
    public LocalWorld AddSeat(string classId, string? factionId = null, GroundPoint? at = null)
    {
        // Seats cannot add further seats, so every seat hangs directly off one host.
        if (_host is not null)
            throw new InvalidOperationException("Only the host world adds seats.");
        var restore = new PlayerRestore(_sim.Content.Zone.Id, at ?? _sim.Content.Zone.PlayerSpawn, 0, int.MaxValue, false, classId);
        var seat = new LocalWorld(this, restore, factionId);
        _seats.Add(seat);
        // a seat that missed its first frame has nothing to blend from
        ShowCurrentTickOnly();
        // The loop includes the new seat, which was just added, along with every earlier one.
        foreach (var other in _seats)
            other.ShowCurrentTickOnly();
        return seat;
    }

    /// <summary>
    /// Seats read pause state and the accumulator from the host, because only the host's clock
    /// runs.
    /// </summary>
    private LocalWorld Root => _host ?? this;

    public long Tick => _sim.Tick;
    public ZoneView Zone { get; private set; }
    public int ReloadCount { get; private set; }
    public int? LocalPlayerId => _playerId;
    public IReadOnlyList<EntityView> Entities => _views;
    public IReadOnlyList<SimEvent> Events => _events;
    /// <summary>
    /// Inside this class 0 means no target; callers see null instead.
    /// </summary>
    public int? TargetId => _targetId == 0 ? null : _targetId;

    internal Simulation Simulation => _sim;

    /// <summary>
    /// Stops the clock without stopping anything else: inputs still collect, so
    /// unpausing gets left movement and a spell that is still queued.
    /// </summary>
    public bool Paused
    {
        get => _paused;
        set
        {
            // leave the accumulator exactly one instant short of a tick, so
            // the first frame after unpausing gets a tick through
            if (_paused && !value)
                _accumulated = TickLength - TimeSpan.FromTicks(1);
            _paused = value;
        }
    }

    /// <summary>1x, the default; clamped between 0.1x and 4x.</summary>
    public float TimeScale
    {
        get => _timeScale;
        // NaN or an infinity resets the scale to 1. Otherwise, for example, 10 becomes 4 and 0
        // becomes 0.1.
        set => _timeScale = float.IsFinite(value) ? Math.Clamp(value, 0.1f, 4f) : 1f;
    }

    /// <summary>Commands sent and not yet simulated.</summary>
    public int PendingCommands => _pendingCommands.Count;

    /// <summary>What the most recent <see cref="Update"/> put through, in order.</summary>
    public IReadOnlyList<SimCommandResult> CommandResults => _commandResults;

    public IReadOnlyList<SpawnPointView> SpawnPoints
    {
        get
        {
            // Spawn index i maps to whatever entity currently fills that spawn. A record is
            // replaced only when its id has changed, so unchanged frames allocate nothing.
            for (int spawn = 0; spawn < _spawnPoints.Length; spawn++)
            {
                int id = _sim.SpawnEntityId(spawn);
                if (_spawnPoints[spawn].EntityId != id)
                    _spawnPoints[spawn] = _spawnPoints[spawn] with { EntityId = id };
            }
            return _spawnPoints;
        }
    }
    public GroundPoint PlayerSpawn => _sim.Content.Zone.PlayerSpawn;
    public IReadOnlyList<MobDef> Mobs => _sim.Content.Mobs;

    public CharacterSheet? Sheet =>
        _sim.TryGetCharacterSheet(_playerId, out var sheet) ? sheet : null;

    /// <summary>How hard a target <paramref name="level"/> fights the player, at their level now.</summary>
    public LevelDifficulty DifficultyOf(int level) =>
        _sim.Content.Progression.Difficulty(_sim.GetEntity(_playerId).Level, level);
    public IReadOnlyList<ActionSlot> ActionBar => _bar.Slots(AbilityClock);
    /// <summary>
    /// Null when there is no class or the class defines no resource. Current and maximum values
    /// come from the player's body.
    /// </summary>
    public ResourceView? Resource
    {
        get
        {
            var body = _sim.GetEntity(_playerId);
            var def = _bar.Class?.Resource;
            return def is null ? null : new ResourceView(def.Name, body.Resource, body.MaxResource);
        }
    }
    public Sweep GlobalCooldown => _bar.GlobalCooldown(AbilityClock);
    /// <summary>Ticks since the clock's own 0, fractional while a frame is running.</summary>
    public double AbilityClock => _sim.Tick + (Root.Paused ? 0 : Root._accumulated / TickLength);
    public AbilityRefusal? LastRefusal => _bar.LastRefusal;
    public IReadOnlyList<string> BarLayout => _bar.Layout;
    /// <summary>What the target is on; null when there is no target, or it has none.</summary>
    public int? TargetOfTargetId =>
        _targetId == 0 || !_sim.TryGetEntity(_targetId, out var them) || them.TargetId == 0 ? null : them.TargetId;
    public IReadOnlyList<AuraView> TargetAuras
    {
        get
        {
            // The list is reused. It is cleared when there is no target or when the simulation
            // cannot copy that target's auras.
            if (_targetId == 0 || !_sim.CopyAuras(_targetId, _targetAuras))
                _targetAuras.Clear();
            return _targetAuras;
        }
    }
    public IReadOnlyList<AuraView> OwnAuras
    {
        get
        {
            _sim.CopyAuras(_playerId, _ownAuras);
            return _ownAuras;
        }
    }

    public InventoryView? Inventory
    {
        get
        {
            // one copy per change, not one per frame: the UI asks every frame it draws
            int version = _sim.InventoryVersion(_playerId);
            // A null view is also refetched, so a failed lookup is retried on every read until it
            // succeeds.
            if (version != _inventoryVersion || _inventory is null)
            {
                _inventory = _sim.TryGetInventory(_playerId, out var view) ? view : null;
                _inventoryVersion = version;
            }
            return _inventory;
        }
    }
    public InventoryRefusal? LastInventoryRefusal => _inventoryRefusal;
    /// <summary>
    /// Like the other item, loot and NPC requests below, this takes effect only on the next
    /// simulated tick. Refusals come back later through events.
    /// </summary>
    public void MoveItem(ItemSlot from, ItemSlot to, int count) =>
        _pendingActions.Add(new MoveItemAction(_playerId, ++_actionNumber, from, to, count));
    public void DestroyItem(ItemSlot slot, int count) =>
        _pendingActions.Add(new DestroyItemAction(_playerId, ++_actionNumber, slot, count));

    // ILoot
    public IReadOnlyList<int> LootableCorpses => _loot.Corpses;
    public LootView? OpenLoot => _loot.Window;
    public LootRefusal? LastLootRefusal => _loot.LastRefusal;
    public void OpenCorpse(int corpseId) =>
        _pendingActions.Add(new OpenLootAction(_playerId, ++_actionNumber, corpseId));
    public void TakeLoot(int corpseId, int entry) =>
        _pendingActions.Add(new TakeLootAction(_playerId, ++_actionNumber, corpseId, entry));
    public void TakeAllLoot(int corpseId) =>
        _pendingActions.Add(new TakeAllLootAction(_playerId, ++_actionNumber, corpseId));
    /// <summary>
    /// Nothing goes to the simulation here; only the local loot window is closed.
    /// </summary>
    public void CloseLoot() => _loot.Close();

    // IInteract / IVendor / ITrainer
    public NpcWindow? OpenNpc =>
        _sim.TryGetEntity(_npc.Open, out var body)
            ? _npc.Window(_sim.Content, body.NpcId!)
            : null;
    public NpcRefusal? LastNpcRefusal => _npc.LastRefusal;
    public void TalkTo(int npcId) =>
        _pendingActions.Add(new TalkToNpcAction(_playerId, ++_actionNumber, npcId));
    public void CloseNpc() => _npc.Close();
    public VendorView? Vendor
    {
        get
        {
            _sim.CopyBuyback(_playerId, _buyback);
            // Buyback entries are copied fresh on each read and handed over as a new array,
            // together with the NPC currently open.
            return NpcTracker.VendorOf(_sim.Content, OpenNpc, _buyback.ToArray());
        }
    }
    /// <summary>
    /// The vendor is whichever NPC is open at the moment of the call, not when the tick runs.
    /// </summary>
    public void Buy(int entry, int count) =>
        _pendingActions.Add(new BuyAction(_playerId, ++_actionNumber, _npc.Open, entry, count));
    public void Sell(ItemSlot slot) =>
        _pendingActions.Add(new SellAction(_playerId, ++_actionNumber, _npc.Open, slot));
    public void BuyBack(int entry) =>
        _pendingActions.Add(new BuybackAction(_playerId, ++_actionNumber, _npc.Open, entry));

    public IReadOnlyList<TrainingRow> Training => _bar.Training;
    public TrainerView? Trainer =>
        NpcTracker.TrainerOf(OpenNpc, _bar.Class?.Id, _bar.Training);
    public void Learn(int ability, int rank) =>
        _pendingActions.Add(new LearnAbilityAction(_playerId, ++_actionNumber, _npc.Open, ability, rank));

    // IQuests
    public QuestLogView QuestLog
    {
        get
        {
            // the view is rebuilt only when the quest version changes
            int version = _sim.TryGetEntity(_playerId, out var body) ? body.QuestVersion : -1;
            // A missing body yields version -1. After the first rebuild that keeps matching, so
            // the cached log stays in place.
            if (version != _questVersion)
            {
                // If the simulation has no log for the player, the empty log is cached until the
                // version changes.
                _questLog = _sim.TryGetQuestLog(_playerId, out var log) ? log : QuestLogView.Empty;
                _questVersion = version;
            }
            return _questLog;
        }
    }
    public QuestRefusal? LastQuestRefusal => _quests.LastRefusal;
    public IReadOnlyList<NpcQuest> NpcQuests
    {
        get
        {
            var npc = OpenNpc;
            // With no NPC window open there are no quests to offer.
            return npc is null
                ? Array.Empty<NpcQuest>()
                : QuestTracker.AtNpc(_sim.Content, npc.Npc.Id, _sim.GetEntity(_playerId).Level, QuestLog, Inventory);
        }
    }
    /// <summary>
    /// An id that is no longer in the simulation shows no marker.
    /// </summary>
    public QuestMarker MarkerOf(int npcId) =>
        !_sim.TryGetEntity(npcId, out var npc)
            ? QuestMarker.None
            : QuestTracker.Marker(_sim.Content, npc.NpcId!, _sim.GetEntity(_playerId).Level, QuestLog, Inventory);
    public void AcceptQuest(int quest) =>
        _pendingActions.Add(new AcceptQuestAction(_playerId, ++_actionNumber, _npc.Open, quest));
    public void CompleteQuest(int quest, int choice) =>
        _pendingActions.Add(new CompleteQuestAction(_playerId, ++_actionNumber, _npc.Open, quest, choice));
    public void AbandonQuest(int quest) =>
        _pendingActions.Add(new AbandonQuestAction(_playerId, ++_actionNumber, quest));

    //=== A second body. It shares the one simulation, so cast, loot, quest and faction
    //    events come out the same way they do for the player: one pass, both pictures.
    internal int AddPlayerForTest(PlayerRestore restore) => _sim.SpawnPlayer(restore, null);
    internal void RemovePlayerForTest(int id) => _sim.RemovePlayer(id);
    /// <summary>
    /// Test inputs and actions join the next Step after the real ones, and are then cleared.
    /// </summary>
    internal void SendForTest(SimInput input, params SimAction[] actions)
    {
        _testInputs.Add(input);
        _testActions.AddRange(actions);
    }

    // IDeath
    public DeathView? Death
    {
        get
        {
            var body = _sim.GetEntity(_playerId);
            return DeathView.Of(in body);
        }
    }
    public void ReleaseSpirit() =>
        _pendingActions.Add(new ReleaseSpiritAction(_playerId, ++_actionNumber));
    public void AnswerRaise(bool accept) =>
        _pendingActions.Add(new AnswerRaiseAction(_playerId, ++_actionNumber, accept));

    // IDuels / IFactions
    public DuelView? Duel => _sim.TryGetDuel(_playerId, out var d) ? DuelView.Of(in d, _playerId, _sim.Tick) : null;
    public void ChallengeToDuel(int playerId) =>
        _pendingActions.Add(new ChallengeDuelAction(_playerId, ++_actionNumber, playerId));
    public void AnswerDuel(bool accept) =>
        _pendingActions.Add(new AnswerDuelAction(_playerId, ++_actionNumber, accept));
    public void YieldDuel() => _pendingActions.Add(new YieldDuelAction(_playerId, ++_actionNumber));
    public RealmType RealmType => _sim.Rules.RealmType;
    public int Faction => _sim.GetEntity(_playerId).Faction;
    /// <summary>
    /// Other entities are judged from the current views. The player is friendly to itself unless
    /// its faction is 0.
    /// </summary>
    public FactionRelation RelationOf(int entityId) =>
        entityId != _playerId
            ? FactionView.RelationOf(RealmType, Faction, _views, entityId)
            : Faction == 0 ? FactionRelation.Neutral : FactionRelation.Friendly;

    // ICompanion
    public int? CompanionId => _sim.TryGetCompanions(_playerId, out var c) && c.Followers.Count > 0 ? c.Followers[0] : null;
    /// <summary>
    /// No companion record means no stance, and a whistle tick of 0 below.
    /// </summary>
    public CompanionStance Stance => _sim.TryGetCompanions(_playerId, out var c) ? c.Stance : CompanionStance.None;
    public bool IsDown => CompanionId is int id && _sim.TryGetEntity(id, out var body) && body.IsDead;
    public long CanWhistleAtTick => _sim.TryGetCompanions(_playerId, out var c) ? c.LostUntilTick : 0;

    // PvP
    public bool PvpToggle => RealmType == RealmType.PvE ? _pvpAsked ?? _sim.GetEntity(_playerId).PvpToggle : false;
    public bool IsPvpFlagged => _sim.GetEntity(_playerId).PvpFlagged;
    public bool AutoAttack => _autoAttack;
    public bool InCombat => _sim.GetEntity(_playerId).InCombat;
    public int PvpFlagTicksLeft => _sim.GetEntity(_playerId).PvpFlagTicksLeft;
    public int PvpFlagSeconds => _sim.Content.Player.PvpFlagSeconds;
    public void SetPvp(bool on)
    {
        // Recorded so that PvpToggle shows the request at once, before any tick has confirmed it.
        _pvpAsked = on;
        _pendingActions.Add(new SetPvpAction(_playerId, ++_actionNumber, on));
    }

    // IChat
    public IReadOnlyList<ChatMessage> ChatMessages => _chatMessages;
    public void Say(string text, bool yell)
    {
        // Cleaned text must be between 1 and 120 characters. The rate limit is checked against the
        // current tick, and a refused line becomes an empty TooFast message instead.
        var line = FactionSpeech.Clean(text);
        if (line.Length == 0 || line.Length > 120) return;
        _chatWaiting.Add(_speech.TryTake(_sim.Tick)
            ? new ChatMessage(_playerId, null, yell ? ChatKind.Yell : ChatKind.Say, line)
            : new ChatMessage(_playerId, null, ChatKind.TooFast, string.Empty));
    }
    public void GmCommand(string text)
    {
        // offline there are no commands to carry out: anything that is a line
        // at all is answered with one uninformative line
        var line = FactionSpeech.Clean(text);
        // Commands allow up to 240 cleaned characters, twice the limit for speech.
        if (line.Length == 0 || line.Length > 240) return;
        _chatWaiting.Add(new ChatMessage(0, null, ChatKind.System, "Unknown command."));
    }

    // ITalents
    public TalentsView? Talents
    {
        get
        {
            // Null when any of the three is missing: the sheet, the class's talent tree or the
            // rank list.
            if (!_sim.TryGetCharacterSheet(_playerId, out var sheet) ||
                _sim.Content.FindTalentTree(sheet.ClassId) is not { } tree ||
                _sim.TalentRanksOf(_playerId) is not { } ranks)
                return null;
            return new TalentsView(tree, ranks, sheet.Level, sheet.TalentPoints,
                sheet.RespecPrice, sheet.RespecKind, _sim.Content.Progression);
        }
    }
    public TalentRefusal? LastTalentRefusal => _talents.LastRefusal;
    public TalentReset? LastTalentReset => _talents.LastReset;
    public void SpendTalent(int talent) =>
        _pendingActions.Add(new SpendTalentAction(_playerId, ++_actionNumber, talent));
    public void ResetTalents() =>
        _pendingActions.Add(new ResetTalentsAction(_playerId, ++_actionNumber, _npc.Open));

    // spellbook and bar layout
    public IReadOnlyList<SpellbookEntry> Spellbook => _bar.Spellbook;
    public bool PlaceAbility(int abilityNumber, int slot) => _bar.Place(abilityNumber, slot);
    public IReadOnlyList<UnplacedAbility> Unplaced => _bar.Unplaced;
    public bool MoveAbility(int from, int to) => _bar.Move(from, to);
    public void SetBarLayout(IReadOnlyList<string> layout) => _bar.SetLayout(layout);

    public void UseAbility(int key)
    {
        // The bar checks cooldowns and the global cooldown against the fractional clock. A result
        // of 0 or less means the press was refused and is recorded in LastRefusal.
        int number = _bar.Press(key, AbilityClock);
        // a press refused on the client never becomes an action: one refusal, here, not two
        if (number > 0)
            _pendingActions.Add(new UseAbilityAction(_playerId, ++_actionNumber, number));
    }

    /// <summary>
    /// Every frame runs BeginUpdate, then zero or more StepOnce calls, then EndUpdate. Events and
    /// results are gathered across all the ticks of one frame.
    /// </summary>
    public void Update(TimeSpan elapsed)
    {
        if (_host is not null)
            throw new InvalidOperationException("A seat follows its host's Update.");
        // Seats are reset before any step, so events a step adds to them are not wiped until the
        // next frame.
        BeginUpdate();
        foreach (var seat in _seats) seat.BeginUpdate();

        if (Paused)
        {
            // inputs still go out with a requested single step; only time stops
            if (_stepRequested) StepOnce();
            // The flag is consumed whether or not it was set, so a request never carries over into
            // unpausing.
            _stepRequested = false;
            // An alpha of 1 shows the latest snapshot in full, with nothing left to blend.
            EndUpdate(1f);
            return;
        }

        // Zero or negative elapsed time adds nothing. Time scale multiplies real frame time before
        // it reaches the accumulator.
        if (elapsed > TimeSpan.Zero)
            _accumulated += elapsed * (double)_timeScale;
        // The cap is 250 ms. For example, a 400 ms frame at 1x is cut to 250 ms, runs five ticks
        // and leaves 0; at 2x, a 100 ms frame banks 200 ms and runs four ticks.
        var ceiling = TickLength * MaxCatchUpTicks;
        if (_accumulated > ceiling)
            _accumulated = ceiling;
        // For example, 70 ms banked runs one tick and leaves 20 ms, which gives an alpha of 0.4.
        while (_accumulated >= TickLength)
        {
            StepOnce();
            _accumulated -= TickLength;
        }
        EndUpdate((float)(_accumulated / TickLength));    // the leftover part of a tick
    }

    private void BeginUpdate()
    {
        _events.Clear();     // per frame
        // Command results, like events, describe only the ticks run during this frame.
        _commandResults.Clear();
        _chatMessages.Clear();
        _chatMessages.AddRange(_chatWaiting);
        _chatWaiting.Clear();
    }

    /// <summary>
    /// Every seat uses the host's alpha, because they all share one clock.
    /// </summary>
    private void EndUpdate(float alpha)
    {
        BuildViews(alpha);
        _bar.Update(AbilityClock);
        foreach (var seat in _seats)
        {
            seat.BuildViews(alpha);
            seat._bar.Update(seat.AbilityClock);
        }
    }

    public void SetMoveIntent(Vector2 worldDirection, float facing)
    {
        // A direction that is non-finite or shorter than about 0.001 counts as standing still, and
        // the previous _moveDir is kept.
        bool moving = float.IsFinite(worldDirection.X) && float.IsFinite(worldDirection.Y)
            && worldDirection.LengthSquared() > 1e-6f;
        _moving = moving;
        if (moving)
            _moveDir = InputQuantizer.QuantizeMoveDir(InputQuantizer.YawFromDirection(worldDirection));
        // facing is held, not normalised away, so it stays where it was turned
        if (float.IsFinite(facing))
            _facing = InputQuantizer.QuantizeFacing(facing);
    }

    /// <summary>
    /// The latch decides what NextInput reports, so a brief press between ticks can still reach a
    /// tick.
    /// </summary>
    public void SetJumpHeld(bool held) => _jump.SetHeld(held);

    public void SelectTarget(int? id)
    {
        // Selecting oneself is ignored and leaves the current target in place.
        if (id == _playerId) return;
        _targetId = id ?? 0;
        if (_targetId == 0) _autoAttack = false;   // nothing to attack, so stop
    }

    public void CycleTarget()
    {
        // If TargetCycler offers nothing, the current target stays.
        if (TargetCycler.Next(_views, _playerId, TargetId, 40f) is int id)
            SelectTarget(id);
    }

    public void CycleFriendlyTarget()
    {
        if (TargetCycler.NextFriendly(_views, _playerId, TargetId, 40f) is int id)
            SelectTarget(id);
    }

    /// <summary>
    /// Auto-attack can be turned on only while there is a target. It is off otherwise, whatever its
    /// earlier state.
    /// </summary>
    public void ToggleAutoAttack() => _autoAttack = !_autoAttack && _targetId != 0;

    /// <summary>Turns auto-attack on whenever there is a target.</summary>
    public void StartAutoAttack() => _autoAttack = _targetId != 0;

    public void Send(SimCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Commands wait for the next simulated tick. A paused world keeps them until a step or an
        // unpause.
        _pendingCommands.Add(command);
    }

    public void StepOneTick()
    {
        // Outside pause this does nothing, because ticks already run with the clock.
        if (Paused) _stepRequested = true;
    }

    public bool CopyThreat(int mobId, List<(int Entity, long Damage)> into) =>
        _sim.CopyThreat(mobId, into);

    public bool TryInspect(int id, out EntityDetails? details)
    {
        if (!_sim.TryGetEntity(id, out var body))
        {
            details = null;
            return false;
        }
        var content = _sim.Content;
        // Mob definitions are looked up only for bodies that carry a mob id; every other body gets
        // a null definition.
        var def = body.MobId is null ? null : content.FindMob(body.MobId);
        details = new EntityDetails(body, def, _sim.SpawnIndexOf(id));
        return true;
    }

    public void Reload(SimContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Seats hold references to the old simulation, so a reload would leave them behind.
        if (_host is not null || _seats.Count > 0)
            throw new InvalidOperationException("A world with seats can't be reloaded.");
        // Body and sheet are read from the old simulation before Start replaces it. All progress
        // in the restore comes from them.
        var body = _sim.GetEntity(_playerId);
        _sim.TryGetCharacterSheet(_playerId, out var sheet);
        var progress = new PlayerRestore(content.Zone.Id, content.Zone.PlayerSpawn, 0f, int.MaxValue, false,
            sheet.ClassId, body.Level, body.Xp, _sim.ShakenTicksLeft(_playerId), _sim.SaveInventory(_playerId),
            _sim.SaveKnownAbilities(_playerId), _sim.SaveQuests(_playerId), _sim.SaveTalents(_playerId),
            _sim.Content.FactionByNumber(body.Faction)?.Id, body.PvpToggle, body.PvpFlagTicksLeft);
        // built whole first, then assigned: if Start throws, the old session stays intact
        var save = _bar.Layout;
        (_sim, _playerId, _spawnPoints, Zone) = Start(content, _seed, progress, _sim.Rules);
        _pvpAsked = null;
        _pendingCommands.Clear();
        _pendingActions.Clear();
        _bar = new AbilityBar(content);
        // The player's bar layout survives the reload even though the bar itself is rebuilt for
        // the new content.
        _bar.SetLayout(save);
        FollowCharacter();
        // Caches tied to the old simulation are dropped. The versions reset to -1 so that the next
        // reads fetch again.
        _inventory = null;
        _inventoryVersion = -1;
        _loot.Clear();
        _npc.Clear();
        _quests.Clear();
        _questVersion = -1;
        _knownSheetVersion = -1;
        _commandResults.Clear();
        _events.Clear();
        _targetId = 0;
        _autoAttack = false;
        // the old position comes back as a teleport on the next simulated tick
        if (!body.IsDead)
            _pendingCommands.Add(new TeleportCommand(_playerId, new GroundPoint(body.Position.X, body.Position.Z)));
        // Stale teleport ids would otherwise make BuildViews snap unrelated entities.
        _teleported.Clear();
        // Both snapshots are filled from the new world, so nothing blends from positions in the
        // old one.
        ShowCurrentTickOnly();
        ReloadCount++;
    }

    /// <summary>
    /// Builds a fresh simulation, spawns the player into it, and derives the spawn and zone views
    /// from the content.
    /// </summary>
    private static (Simulation Sim, int PlayerId, SpawnPointView[] SpawnPoints, ZoneView Zone) Start(
        SimContent content, ulong seed, PlayerRestore progress, WorldRules rules, string? factionId = null)
    {
        var sim = new Simulation(seed, content, rules);
        int player = sim.SpawnPlayer(progress, factionId);
        var zone = content.Zone;
        // There is one view per mob spawn in zone order, so each array index is the spawn index
        // that SpawnPoints later passes to SpawnEntityId.
        var spawns = zone.MobSpawns.Select((spawn, i) => new SpawnPointView(i, spawn.MobId, spawn.Position, i + 1, spawn.Id)).ToArray();
        return (sim, player, spawns, new ZoneView(zone.Id, zone.Name, zone.SizeX, zone.SizeZ, PropView.FromContent(content, sim.Ground), zone.SpiritPoints));
    }

    /// <summary>
    /// Copies class, level and the global cooldown to the bar; known ranks and talents
    /// only when the <see cref="CharacterSheet"/> version has changed.
    /// </summary>
    private void FollowCharacter()
    {
        // The lookup result is ignored. An empty or null class id reaches the bar as null, meaning
        // no class.
        _sim.TryGetCharacterSheet(_playerId, out var sheet);
        var body = _sim.GetEntity(_playerId);
        _bar.SetCharacter(string.IsNullOrEmpty(sheet.ClassId) ? null : sheet.ClassId, body.Level);
        _bar.SetGlobalCooldownEnd(body.GcdEndsTick);
        // Talents and known ranks are copied only when the sheet version moves. Level and the
        // global cooldown are copied on every call.
        if (body.SheetVersion != _knownSheetVersion)
        {
            _knownSheetVersion = body.SheetVersion;
            _bar.SetTalents(_sim.Content.FindTalentTree(sheet.ClassId), _sim.TalentRanksOf(_playerId) ?? Array.Empty<byte>());
            _sim.CopyKnownRanks(_playerId, _known);
            // Indexed by ability number minus one. For example, known ability 3 at rank 2 sets
            // ranks[2] to 2, and abilities not known stay at 0.
            var ranks = new byte[_sim.Content.Abilities.Count];
            foreach (var (ability, rank) in _known)
                ranks[ability - 1] = (byte)rank;
            _bar.SetKnown(ranks);
        }
    }

    /// <summary>One frame that has not really passed, so nothing visibly moves.</summary>
    private void ShowCurrentTickOnly()
    {
        // Previous and current hold the same snapshot, so the view at alpha 0 matches the
        // simulation exactly.
        _sim.CopyEntities(_current);
        _previous.Clear();
        _previous.AddRange(_current);
        BuildViews(0f);
    }

    private void StepOnce()
    {
        // Without seats, the host's queues go straight into Step. With seats, the host's input
        // comes first, followed by each seat's in the order seats were added.
        if (_seats.Count == 0)
        {
            _sim.Step(
                [NextInput(), .. _testInputs],
                _pendingCommands.ToArray(),
                [.. _pendingActions, .. _testActions]);
        }
        else
        {
            var inputs = new List<SimInput> { NextInput() };
            var commands = _pendingCommands.ToList();
            var actions = _pendingActions.ToList();
            foreach (var seat in _seats)
            {
                inputs.Add(seat.NextInput());
                commands.AddRange(seat._pendingCommands);
                actions.AddRange(seat._pendingActions);
                // Seat queues are emptied here once copied; the host's own queues are cleared
                // after Step below.
                seat._pendingCommands.Clear();
                seat._pendingActions.Clear();
            }
            _sim.Step([.. inputs, .. _testInputs], commands.ToArray(), [.. actions, .. _testActions]);
        }
        _pendingCommands.Clear();
        _pendingActions.Clear();
        _testInputs.Clear();
        _testActions.Clear();
        // Each seat reads the same tick's events from the shared simulation, but with its own
        // player id.
        AfterStep();
        foreach (var seat in _seats) seat.AfterStep();
    }

    /// <summary>What this seat sends for the next tick.</summary>
    private SimInput NextInput()
    {
        // Called once per tick for each seat, so the sequence number matches the count of ticks
        // this seat has sent.
        _sequence++;
        var flags = InputFlags.None;
        if (_moving) flags |= InputFlags.Moving;
        if (_autoAttack) flags |= InputFlags.AutoAttack;
        if (_jump.NextInput()) flags |= InputFlags.JumpHeld;
        return new SimInput(_playerId, _sequence, _moveDir, _facing, flags, _targetId);
    }

    private void AfterStep()
    {
        // Appended rather than replaced, so a frame that runs several ticks keeps the events of
        // all of them.
        _events.AddRange(_sim.Events);
        _commandResults.AddRange(_sim.CommandResults);
        foreach (var sim in _sim.Events)
        {
            var e = sim;
            _bar.OnEvent(in e, _playerId);
            if (e.Kind == SimEventKind.InventoryFailed && e.TargetId == _playerId)
                _inventoryRefusal = new((InventoryFailure)(byte)e.Amount, (_inventoryRefusal?.Serial ?? 0) + 1);
            int corpse = _loot.OnEvent(in e, _playerId);
            // A nonzero corpse id means the loot tracker wants a window. A failed loot lookup
            // shows null.
            if (corpse != 0)
                _loot.Show(_sim.TryGetLoot(corpse, _playerId, out var view) ? view : null);
            _npc.OnEvent(in e, _playerId);
            _quests.OnEvent(in e, _playerId);
            _talents.OnEvent(in e, _playerId);
        }
        FollowCharacter();
        // The pending ask is dropped once the simulation agrees with it. On a PvP realm PvpToggle
        // is always false, so the ask is dropped at once.
        if (_pvpAsked is bool asked && (_sim.GetEntity(_playerId).PvpToggle == asked || RealmType == RealmType.PvP))
            _pvpAsked = null;
        _teleported.Clear();
        foreach (var e in _sim.Events)
            if (e.Kind == SimEventKind.Teleported)
                _teleported.Add(e.TargetId);
        var me = _sim.GetEntity(_playerId);
        // The simulation's view of target and auto-attack replaces the local one, so local choices
        // it rejects are undone after the tick.
        _targetId = me.TargetId;
        _autoAttack = me.AutoAttacking;
        // the snapshot shown so far becomes the one to blend from
        (_previous, _current) = (_current, _previous);
        _sim.CopyEntities(_current);
    }

    private void BuildViews(float alpha)
    {
        _views.Clear();
        // Index into _previous. It only moves forward, so one pass over both lists is enough.
        int o = 0;
        foreach (var now in _current)
        {
            // current is ordered by id and previous may have lost things
            // in between, so walking the two together is enough
            while (o < _previous.Count && _previous[o].Id < now.Id) o++;
            // Entities missing from the previous snapshot fall to the else branch and appear
            // without blending.
            if (o < _previous.Count && _previous[o].Id == now.Id)
            {
                var was = _previous[o];
                // a body that just came back to life has nothing true to say about its
                // last frame, and a teleport isn't movement: in both cases snap
                bool snap = (was.IsDead && !now.IsDead) || _teleported.Contains(now.Id);
                // Position is blended linearly. Facing goes through LerpAngle so that it turns the
                // short way around.
                _views.Add(new EntityView(now.Id, now.Kind,
                    snap ? now.Position : Vector3.Lerp(was.Position, now.Position, alpha),
                    snap ? now.Facing : LerpAngle(was.Facing, now.Facing, alpha),
                    now.Health, now.MaxHealth, now.IsDead, now.IsGrounded, now.Level, NameOf(in now), now.CastAbility,
                    CastProgress(in now, alpha), now.Faction, now.PvpFlagged, IsCompanionMob(in now)));
            }
            else
            {
                // Entities that are new this tick are drawn at their current position and facing.
                _views.Add(new EntityView(now.Id, now.Kind, now.Position, now.Facing, now.Health, now.MaxHealth,
                    now.IsDead, now.IsGrounded, now.Level, NameOf(in now), now.CastAbility, CastProgress(in now, alpha), now.Faction, now.PvpFlagged,
                    IsCompanionMob(in now)));
            }
        }
    }

    // how far the cast has got, including the part of a tick that has passed
    private float CastProgress(in EntitySnapshot e, float alpha) =>
        e.CastAbility == 0 || e.CastEndTick <= e.CastStartTick ? 0f
            : Math.Clamp((float)(_sim.Tick - 1 + alpha - e.CastStartTick) / (e.CastEndTick - e.CastStartTick), 0f, 1f);

    /// <summary>
    /// True only when the mob's definition exists and is marked as a companion.
    /// </summary>
    private bool IsCompanionMob(in EntitySnapshot e) =>
        e.MobId is not null && _sim.Content.FindMob(e.MobId)?.IsCompanion == true;

    /// <summary>
    /// Mob names take priority. Bodies with neither a mob id nor an NPC id have no name.
    /// </summary>
    private string? NameOf(in EntitySnapshot e)
    {
        if (e.MobId is not null)
            return _sim.Content.FindMob(e.MobId)?.Name;
        return e.NpcId is null ? null : _sim.Content.FindNpc(e.NpcId)?.Name;
    }

    /// <summary>
    /// Blends two angles in radians along the shorter arc. For example, from 3.0 to -3.0, the raw
    /// difference is -6.0 and wraps to about 0.283, so halfway gives about 3.14 instead of 0.
    /// </summary>
    internal static float LerpAngle(float from, float to, float t)
    {
        float delta = to - from;
        // Subtracting the nearest whole number of full turns leaves a difference between -π and π.
        delta -= MathF.Round(delta / MathF.Tau) * MathF.Tau;
        return from + delta * t;
    }
}
