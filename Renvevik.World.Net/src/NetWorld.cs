/*
 * Runs the client side of a realm connection: it connects with a hello payload, then on each
 * Update polls the transport, validates and applies decoded packets, sends one input batch per 50
 * ms tick followed by any queued actions, advances a realm clock and rebuilds the entity views.
 * Snapshots feed a timeline that other entities are sampled from, and a prediction that places the
 * local player. Event batches wait in a pending list until the shown tick reaches them, but the
 * bar, loot, NPC, quest, talent and companion trackers read each event as soon as it arrives. UI
 * calls mostly queue numbered actions, which are dropped until a Welcome sets the state to
 * Connected and gives a player id. Local target and auto-attack choices override the snapshot
 * until the server acknowledges the input that carries them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Renvevik.Protocol;
using Renvevik.Sim;
using Renvevik.WorldApi;

namespace Renvevik.World.Net;

/// <summary>
/// An <see cref="IWorld"/> backed by a remote realm over an <see cref="IClientTransport"/>.
/// The local player's own position is predicted rather than interpolated; every other
/// entity is interpolated from the snapshots, shown <see cref="InterpolationDelayTicks"/>
/// behind the realm clock. Everything decoded from the wire is validated before it
/// touches client state.
/// </summary>
public sealed partial class NetWorld : IWorld, IWorldClock, IEntityView, IPlayerControl, ITargeting,
    IWorldEvents, ICharacterSheet, IAbilities, ITargetInfo, IInventory, ILoot, IInteract, IVendor,
    ITrainer, IQuests, IDeath, ITalents, IDuels, IFactions, IChat, ICompanion, IConnectionStatus,
    IPredictionStats, IDisposable
{
    /// <summary>
    /// RenderTick subtracts this from the realm clock, so a realm reading of 120.0 samples the
    /// timeline at 118.0.
    /// </summary>
    public const double InterpolationDelayTicks = 2.0;
    /// <summary>
    /// TimeSpan ticks are 100 ns, so 500000 of them make one 50 ms realm tick; the input clock
    /// sends one input per such tick.
    /// </summary>
    public static readonly TimeSpan TickLength = TimeSpan.FromTicks(500000);

    /// <summary>
    /// Caps how many observed events ReleaseEvents holds back. The value is also passed to every
    /// WireFormat.TryRead call in OnPacket.
    /// </summary>
    private const int MaxPendingEvents = 4096;
    /// <summary>
    /// Caps the input clock at five ticks (250 ms), so a long frame sends at most five inputs
    /// instead of a burst for the whole stall.
    /// </summary>
    private const int MaxInputTicksPerUpdate = 5;
    /// <summary>
    /// Fraction of the gap to a new snapshot's tick that the realm clock closes on each snapshot.
    /// </summary>
    private const double ClockFollow = 0.1;
    /// <summary>
    /// Gap in ticks beyond which the realm clock jumps straight to the snapshot's tick instead of
    /// easing toward it.
    /// </summary>
    private const double ClockSnapTicks = 10.0;

    private readonly IClientTransport _transport;
    private readonly JoinCredentials _join;
    private readonly string _contentHash;
    private readonly List<TransportEvent> _transportEvents = new();
    private readonly List<EntityView> _views = new();
    private readonly SnapshotTimeline _timeline;
    private readonly ProgressionDef _progression;
    private WireCharacterSheet? _sheet;
    private readonly Prediction _prediction;
    private readonly PlayerMotion _motion;

    // A dash predicted from an ability press rides the next input sent, then is cleared.
    private ForcedMotionState _pendingDash;
    /// <summary>
    /// Newest input first; SendInput shifts the entries down one place per send, and _recentCount
    /// says how many are filled (0 to 4).
    /// </summary>
    private readonly WireInput[] _recentInputs = new WireInput[4];
    private int _recentCount;
    private readonly JumpInputLatch _jump = new();
    /// <summary>
    /// Events decoded from batches and waiting for the shown tick; _events holds only what the last
    /// Update released.
    /// </summary>
    private readonly List<SimEvent> _pendingEvents = new();
    private readonly List<SimEvent> _events = new();
    /// <summary>
    /// Tick of the newest accepted event batch; an older batch is rejected, while one with the same
    /// tick is still accepted.
    /// </summary>
    private long _lastEventTick = -1;
    /// <summary>
    /// Timeline tick that BuildViews last drew, or -1 when the sample returned no snapshot.
    /// </summary>
    private long _shownTick = -1;
    private readonly CompanionTracker _companion = new();
    private RealmType _realmType = RealmType.PvE;

    // Actions are queued in order and sent after the next input batch, stamped with
    // that batch's sequence.
    private readonly List<WireAction> _unsentActions = new();
    private int? _playerId;
    private int _ownFaction;
    /// <summary>
    /// A PvP toggle the player asked for and the snapshot has not yet confirmed; null once the
    /// server agrees.
    /// </summary>
    private bool? _pvpAsked;
    /// <summary>
    /// Time accumulated toward the next input send. Whatever is left over also gives the alpha for
    /// blending predicted positions.
    /// </summary>
    private TimeSpan _inputClock;
    /// <summary>
    /// Realm clock in fractional ticks, advanced by frame time and pulled toward each snapshot's
    /// tick. It is meaningless until _haveClock is set.
    /// </summary>
    private double _realmTicks;
    private bool _haveClock;
    private SelfState? _self;
    private readonly List<AuraView> _ownAuras = new();
    private readonly List<AuraView> _targetAuras = new();
    /// <summary>
    /// Target id that _targetAuras and _targetOfTarget describe; the getters ignore them when this
    /// differs from the current target.
    /// </summary>
    private int _targetInfoFor;
    private int _targetOfTarget;
    private readonly ItemStack[] _backpack = new ItemStack[InventoryView.MaxSlots(InventoryArea.Backpack)];
    private readonly ItemStack[] _bagSlots = new ItemStack[InventoryView.MaxSlots(InventoryArea.BagSlots)];
    /// <summary>
    /// Four bag content arrays, each sized for the largest bag area. OnInventory exposes only as
    /// many slots as the bag in the matching bag slot holds.
    /// </summary>
    private readonly ItemStack[][] _bags = Enumerable.Range(0, 4).Select(_ => new ItemStack[InventoryView.MaxSlots(InventoryArea.Bag1)]).ToArray();
    private readonly ItemStack[] _equipment = new ItemStack[InventoryView.MaxSlots(InventoryArea.Equipment)];
    private readonly Dictionary<int, string> _names = new();
    private readonly List<ChatMessage> _chatMessages = new();
    private readonly LootTracker _loot = new();
    /// <summary>
    /// Loot contents by corpse id, kept from LootWindow messages until an event opens that corpse's
    /// window or reports its loot gone.
    /// </summary>
    private readonly Dictionary<int, LootView> _lootContents = new();
    private readonly NpcTracker _npc = new();
    private readonly TalentTracker _talents = new();
    /// <summary>
    /// Entity id to NPC number, filled from snapshots; OpenNpc and MarkerOf use it to find the
    /// NPC's content definition.
    /// </summary>
    private readonly Dictionary<int, int> _npcKinds = new();
    private BuybackEntry[] _buyback = Array.Empty<BuybackEntry>();
    private readonly QuestTracker _quests = new();
    private QuestLogView _questLog = QuestLogView.Empty;

    private readonly SimContent _content;
    private uint _sequence;
    private byte _moveDir;
    private ushort _facing;
    private bool _moving;
    private int _targetId;
    private bool _autoAttack;
    private int _resetCounter;
    /// <summary>
    /// Sequence number of the first input that carries the newest local target or auto-attack
    /// change; FollowRealm waits for the server to apply it.
    /// </summary>
    private uint _localChangeSequence;
    private readonly AbilityBar _bar;
    private uint _actionNumber;
    private InventoryView _inventory;
    private InventoryRefusal? _inventoryRefusal;

    /// <summary>
    /// Joins with development credentials built from the player name, then runs the full
    /// constructor below.
    /// </summary>
    public NetWorld(SimContent content, string contentHash, string playerName,
        IClientTransport transport)
        : this(content, contentHash, JoinCredentials.Dev(playerName), transport)
    {
    }

    /// <summary>
    /// Builds the views and motion on flat ground at height zero and sends the hello payload at
    /// once. State stays Connecting until a Welcome packet arrives.
    /// </summary>
    public NetWorld(SimContent content, string contentHash, JoinCredentials join,
        IClientTransport transport)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(join);
        ArgumentNullException.ThrowIfNull(transport);
        _contentHash = contentHash;
        _join = join;
        _transport = transport;
        ZoneDef zone = content.Zone;
        // The timeline resolves mob and NPC entries against the content lists it is given here.
        _timeline = new SnapshotTimeline(content.Mobs, content.Npcs);
        _progression = content.Progression;
        _content = content;
        _bar = new AbilityBar(content);
        Zone = new ZoneView(zone.Id, zone.Name, zone.SizeX, zone.SizeZ,
            PropView.FromContent(content, FlatGround.Zero), zone.SpiritPoints);
        _motion = new PlayerMotion(content, FlatGround.Zero);
        // The prediction gets RealmPositionOf as a callback, so it can read other entities'
        // positions from the newest snapshot.
        _prediction = new Prediction(_motion, RealmPositionOf);
        State = ConnectionState.Connecting;
        _transport.Connect(Handshake.WriteConnectPayload(new Hello
        {
            ContentHash = _contentHash, DevName = _join.DevName, JoinTicket = _join.Ticket,
            ClientBuild = "Renvevik.Client 4b", DevFaction = _join.DevName == null ? null : _join.DevFaction,
        }, 22));
    }

    /// <summary>
    /// Uses a LiteNet transport to the given host and port, with development credentials built from
    /// the name.
    /// </summary>
    public static NetWorld Connect(SimContent content, string contentHash, string playerName,
        string host, int port) =>
        new(content, contentHash, JoinCredentials.Dev(playerName), new LiteNetClientTransport(host, port));

    public static NetWorld Connect(SimContent content, string contentHash, JoinCredentials join,
        string host, int port) =>
        new(content, contentHash, join, new LiteNetClientTransport(host, port));

    /// <summary>
    /// Floor rather than truncation, so a render tick of 117.6 reads as tick 117.
    /// </summary>
    public long Tick => (long)Math.Floor(RenderTick);
    public double RenderTick => _realmTicks - InterpolationDelayTicks;
    public ZoneView Zone { get; }
    public int? LocalPlayerId => _playerId;
    public IReadOnlyList<EntityView> Entities => _views;
    public IReadOnlyList<SimEvent> Events => _events;
    public int? TargetId => _targetId == 0 ? null : _targetId;
    /// <summary>
    /// Experience from the snapshot is used only while its level matches the sheet's level; during
    /// a level mismatch the sheet shows 0 experience.
    /// </summary>
    public CharacterSheet? Sheet => _sheet is WireCharacterSheet sheet
        ? WireMapping.ToSim(sheet, _self != null && _self.Level == _sheet.Level ? _self.Xp : 0) : null;
    public LevelDifficulty DifficultyOf(int level) =>
        _progression.Difficulty(_sheet?.Level ?? _self?.Level ?? 1, level);

    public IReadOnlyList<ActionSlot> ActionBar => _bar.Slots(AbilityClock);
    public ResourceView? Resource => _self is { } self && _bar.Class?.Resource is { } resource
        ? new ResourceView(resource.Name, self.Resource, self.MaxResource) : null;
    public Sweep GlobalCooldown => _bar.GlobalCooldown(AbilityClock);

    /// <summary>The client clock the ability bar animates against. Not RenderTick,
    /// which is the interpolation clock of entities other than the player.</summary>
    public double AbilityClock => _realmTicks;
    public AbilityRefusal? LastRefusal => _bar.LastRefusal;

    /// <summary>The serializable layout: the one thing here that must survive a restart,
    /// since the server never learns that a key was bound to a spell.</summary>
    public IReadOnlyList<string> BarLayout => _bar.Layout;
    public bool MoveAbility(int from, int to) => _bar.Move(from, to);
    public void SetBarLayout(IReadOnlyList<string>? layout) => _bar.SetLayout(layout);

    public int? TargetOfTargetId =>
        _targetId == 0 || _targetInfoFor != _targetId || _targetOfTarget == 0 ? null : _targetOfTarget;
    public IReadOnlyList<AuraView> TargetAuras =>
        _targetId == 0 || _targetInfoFor != _targetId ? new List<AuraView>() : _targetAuras;
    public IReadOnlyList<AuraView> OwnAuras => _ownAuras;
    public int UnsentActions => _unsentActions.Count;

    /// <summary>
    /// The bar decides whether the press yields an ability. Only a positive ability number is
    /// queued as an action, and only then is a dash predicted for an ability with a move effect.
    /// </summary>
    public void UseAbility(int key)
    {
        // Presses before the Welcome, or while disconnected, are ignored entirely and do not reach
        // the bar.
        if (State != ConnectionState.Connected || _playerId == null) return;
        int ability = _bar.Press(key, AbilityClock);
        if (ability <= 0) return;
        _unsentActions.Add(new WireAction { Number = ++_actionNumber, Kind = ActionKind.UseAbility, Ability = ability });
        if (_bar.LastPressCouldWork && _bar.AbilityOn(key) is { Move: { } move } dash) PredictDash(dash, move);
    }

    /// <summary>
    /// True if any non-null aura of kind Root still has ticks left; a null aura list counts as no
    /// auras.
    /// </summary>
    public static bool IsRooted(in SelfState self)
    {
        foreach (WireAura aura in self.Auras ?? Array.Empty<WireAura>())
            if (aura != null && aura.Kind == AuraKind.Root && aura.TicksLeft > 0) return true;
        return false;
    }

    /// <summary>
    /// Predicts a dash only when nothing in the newest snapshot or the prediction would stop it.
    /// The conditions are: the player is not dead, stunned, casting, rooted or already dashing; an
    /// out-of-combat dash is not used in combat; and the target is a live, non-evading enemy mob.
    /// The stored dash then rides the next input.
    /// </summary>
    private void PredictDash(AbilityDef dash, MoveEffect move)
    {
        if (_self is not { } self || !_prediction.Active || _prediction.Dashing || _targetId == 0
            || (self.Flags & (EntityFlags.Dead | EntityFlags.Stunned)) != 0 || self.CastAbility != 0
            || _prediction.Current.Rooted || IsRooted(in self)
            || dash.OutOfCombatOnly && (self.Flags & EntityFlags.InCombat) != 0
            || RealmPositionOf(_targetId) is not { } target || !IsEnemy(_targetId)) return;
        // The player's melee reach sets how close to the target the dash stops.
        float reach = _content.Player.Combat.AttackRange;
        if (ForcedMotion.LooksPossible(_prediction.Current.Position, InputQuantizer.DequantizeFacing(_facing),
            target, dash, reach, _motion.Obstacles))
            _pendingDash = ForcedMotion.DashTo(_targetId, move, dash.Range, ForcedMotion.StopDistance(move, reach));
    }

    /// <summary>
    /// Reads the newest snapshot, not the interpolated one, so the result is the realm's current
    /// position; dead, evading and absent entities give null.
    /// </summary>
    private Vector3? RealmPositionOf(int id)
    {
        foreach (EntityState other in _timeline.Newest?.Others ?? Array.Empty<EntityState>())
        {
            if (other.Id != id) continue;
            return (other.Flags & EntityFlags.Dead) == 0 && other.MobState != MobState.Evading
                ? WireMapping.PositionOf(other) : null;
        }
        return null;
    }

    /// <summary>
    /// Only mobs count as enemies here, and a mob whose index is a companion mob is excluded.
    /// </summary>
    private bool IsEnemy(int id) => (_timeline.Newest?.Others ?? Array.Empty<EntityState>())
        .Any(o => o.Id == id && o.Kind == EntityKind.Mob && !_timeline.IsCompanionMob(o.MobIndex));

    /// <summary>
    /// Drops the action before the Welcome or after a disconnect; otherwise numbers it one past the
    /// last action, so numbers rise by one per queued action.
    /// </summary>
    private void QueueAction(WireAction action)
    {
        if (State != ConnectionState.Connected || _playerId == null) return;
        action.Number = ++_actionNumber;
        _unsentActions.Add(action);
    }

    public InventoryView Inventory => _inventory;
    public InventoryRefusal? LastInventoryRefusal => _inventoryRefusal;
    public void MoveItem(ItemSlot from, ItemSlot to, int count) => QueueAction(WireMapping.MoveItem(from, to, count));
    public void DestroyItem(ItemSlot slot, int count) => QueueAction(WireMapping.DestroyItem(slot, count));

    public IReadOnlyList<int> LootableCorpses => _loot.Corpses;
    public LootView? OpenLoot => _loot.Window;
    public LootRefusal? LastLootRefusal => _loot.LastRefusal;
    public void OpenCorpse(int corpseId) => QueueAction(WireMapping.OpenLoot(corpseId));
    public void TakeLoot(int corpseId, int entry) => QueueAction(WireMapping.TakeLoot(corpseId, entry));
    public void TakeAllLoot(int corpseId) => QueueAction(WireMapping.TakeAllLoot(corpseId));

    public void CloseLoot()
    {
        // Closes only the local window; no action is sent to the realm.
        _loot.Close();
    }

    public NpcWindow? OpenNpc =>
        _npcKinds.TryGetValue(_npc.Open, out int kind) && _content.NpcByNumber(kind) is { } npc
            ? _npc.Window(_content, npc.Id) : null;

    public NpcRefusal? LastNpcRefusal => _npc.LastRefusal;

    public void TalkTo(int npcId) => QueueAction(WireMapping.TalkToNpc(npcId));
    public void CloseNpc() => _npc.Close();

    public VendorView? Vendor => NpcTracker.VendorOf(_content, OpenNpc, _buyback);
    /// <summary>
    /// Vendor and trainer actions name the NPC whose window is currently open.
    /// </summary>
    public void Buy(int entry, int count) => QueueAction(WireMapping.Buy(_npc.Open, entry, count));
    public void Sell(ItemSlot slot) => QueueAction(WireMapping.Sell(_npc.Open, slot));
    public void BuyBack(int entry) => QueueAction(WireMapping.Buyback(_npc.Open, entry));
    public IReadOnlyList<TrainingRow> Training => _bar.Training;
    public TrainerView? Trainer => NpcTracker.TrainerOf(OpenNpc, _bar.Class?.Id, _bar.Training);
    public void Learn(int ability, int rank) => QueueAction(WireMapping.Learn(_npc.Open, ability, rank));

    public QuestLogView QuestLog => _questLog;
    public QuestRefusal? LastQuestRefusal => _quests.LastRefusal;
    public IReadOnlyList<NpcQuest> NpcQuests =>
        OpenNpc is { } npc ? QuestTracker.AtNpc(_content, npc.Npc.Id, OwnLevel, _questLog, _inventory) : Array.Empty<NpcQuest>();
    public QuestMarker MarkerOf(int npcId) =>
        _npcKinds.TryGetValue(npcId, out int kind) && _content.NpcByNumber(kind) is { } npc
            ? QuestTracker.Marker(_content, npc.Id, OwnLevel, _questLog, _inventory) : QuestMarker.None;
    public void AcceptQuest(int quest) => QueueAction(WireMapping.AcceptQuest(_npc.Open, quest));
    public void CompleteQuest(int quest, int choice) => QueueAction(WireMapping.CompleteQuest(_npc.Open, quest, choice));
    public void AbandonQuest(int quest) => QueueAction(WireMapping.AbandonQuest(quest));

    /// <summary>
    /// Present only while the newest snapshot flags the player as dead.
    /// </summary>
    public DeathView? Death => _self is { } self && (self.Flags & EntityFlags.Dead) != 0
        ? new DeathView(self.ReleaseTicksLeft, self.AutoReturnTicksLeft, self.RaiseFromId) : null;
    public void ReleaseSpirit() => QueueAction(WireMapping.ReleaseSpirit());
    public void AnswerRaise(bool accept) => QueueAction(WireMapping.AnswerRaise(accept));

    public DuelView? Duel => _self?.Duel is { } w
        ? new DuelView(w.Phase, w.OpponentId, w.YouChallenged,
            new GroundPoint(w.FlagX, w.FlagZ), w.PhaseTicksLeft, w.OutOfBoundsTicksLeft) : null;

    public void ChallengeToDuel(int playerId)
    {
        // Ids of zero or below are ignored rather than sent.
        if (playerId > 0) QueueAction(WireMapping.ChallengeDuel(playerId));
    }
    public void AnswerDuel(bool accept) => QueueAction(WireMapping.AnswerDuel(accept));
    public void YieldDuel() => QueueAction(WireMapping.YieldDuel());

    public RealmType RealmType => _realmType;
    public int Faction => _ownFaction;
    /// <summary>
    /// The player's own id counts as neutral without a faction and friendly with one; every other
    /// id is judged by the faction view from realm type, own faction and the current views.
    /// </summary>
    public FactionRelation RelationOf(int entityId) => entityId == _playerId
        ? _ownFaction == 0 ? FactionRelation.Neutral : FactionRelation.Friendly
        : FactionView.RelationOf(_realmType, _ownFaction, _views, entityId);

    public int? CompanionId => _companion.Id;
    public CompanionStance Stance => _companion.Stance;
    public bool IsDown => _companion.TryFind(_views, out EntityView? companion) && companion.Value.IsDead;
    public long CanWhistleAtTick => _companion.LostUntilTick;

    /// <summary>The local player's own PvP toggle: the pending request if there is one,
    /// else what the newest snapshot says.</summary>
    public bool PvpToggle => _realmType == RealmType.PvE
        ? _pvpAsked ?? _self?.PvpToggle ?? false : false;

    /// <summary>Whether the local player is flagged at all.</summary>
    public bool IsPvpFlagged => _self is { } self && (self.Flags & EntityFlags.PvpFlagged) != 0;

    /// <summary>Whether the local player is in combat.</summary>
    public bool InCombat => _self is { } self && (self.Flags & EntityFlags.InCombat) != 0;

    public int PvpFlagTicksLeft => _self?.PvpFlagTicksLeft ?? 0;
    public int PvpFlagSeconds => _content.Player.PvpFlagSeconds;

    /// <summary>
    /// The requested state shows at once through PvpToggle, even when the action is dropped for
    /// lack of a connection.
    /// </summary>
    public void SetPvp(bool on)
    {
        _pvpAsked = on;
        QueueAction(WireMapping.SetPvp(on));
    }

    public IReadOnlyList<ChatMessage> ChatMessages => _chatMessages;

    public void Say(string text, bool yell)
    {
        // Length limits apply after cleaning: 1 to 120 characters are sent, anything else is
        // dropped.
        string clean = FactionSpeech.Clean(text);
        if (State != ConnectionState.Connected || clean.Length == 0 || clean.Length > 120) return;
        // Ordered: a chat line must not be the unreliable channel's casualty.
        _transport.Send(Protocol.WireFormat.Write(MessageType.Say, new WireSay
        {
            Text = clean, Yell = yell,
        }), Delivery.Chat);
    }

    /// <summary>Sent raw: the server decides what the command means and whether it
    /// is allowed.</summary>
    public void GmCommand(string text)
    {
        string clean = FactionSpeech.Clean(text);
        // Same cleaning as Say, but up to 240 characters.
        if (State != ConnectionState.Connected || clean.Length == 0 || clean.Length > 240) return;
        _transport.Send(Protocol.WireFormat.Write(MessageType.GmCommand, new WireGmCommand
        {
            Text = clean,
        }), Delivery.Chat);
    }

    public TalentsView? Talents
    {
        get
        {
            WireCharacterSheet? sheet = _sheet;
            if (sheet == null) return null;
            TalentTreeDef? tree = _content.FindTalentTree(sheet.ClassId);
            // Gives no view when the class has no tree or the sheet lists more ranks than the tree
            // has talents.
            if (tree == null || sheet.TalentRanks == null || tree.All.Count < sheet.TalentRanks.Length) return null;
            // A leading zero, then the wire ranks, then zeros for talents the sheet did not send.
            // For 5 talents and 3 sent ranks this gives [0, r1, r2, r3, 0, 0], six entries.
            byte[] ranks = [0, .. sheet.TalentRanks, .. new byte[tree.All.Count - sheet.TalentRanks.Length]];
            return new TalentsView(tree, ranks,
                sheet.Level, sheet.TalentPoints, sheet.RespecPrice, sheet.RespecKind, _progression);
        }
    }

    public TalentRefusal? LastTalentRefusal => _talents.LastRefusal;

    public TalentReset? LastTalentReset => _talents.LastReset;

    public void SpendTalent(int talent) => QueueAction(WireMapping.SpendTalent(talent));
    /// <summary>
    /// Resets through the NPC whose window is open.
    /// </summary>
    public void ResetTalents() => QueueAction(WireMapping.ResetTalents(_npc.Open));

    private int OwnLevel => _sheet?.Level ?? _self?.Level ?? 1;

    public IReadOnlyList<SpellbookEntry> Spellbook => _bar.Spellbook;
    public bool PlaceAbility(int abilityNumber, int slot) => _bar.Place(abilityNumber, slot);
    public IReadOnlyList<UnplacedAbility> Unplaced => _bar.Unplaced;

    public string? NameOf(int entityId) => _names.GetValueOrDefault(entityId);

    /// <summary>
    /// Counts of accepted name and inventory messages, plus the slot count and Full flag of the
    /// last inventory.
    /// </summary>
    internal (int NameResponses, int InventoryResponses, int LastInventoryItems, bool LastWasFull) Received { get; private set; }
    public bool AutoAttack => _autoAttack;
    public int ResetCounter => _resetCounter;

    /// <summary>The timeline tick the last builder pass actually drew.</summary>
    public long ShownTick => _shownTick;
    /// <summary>Observed events still held back.</summary>
    public int PendingEvents => _pendingEvents.Count;
    public ConnectionState State { get; private set; }
    public string? DisconnectReason { get; private set; }
    public ConnectionEnd End { get; private set; }
    public string? RealmName { get; private set; }
    public string? CharacterName { get; private set; }
    public int RoundTripMs => _transport.RoundTripMs;
    public long NewestSnapshotTick => _timeline.Newest?.Tick ?? 0;
    public uint LastAppliedSequence => _timeline.Newest?.LastAppliedSequence ?? 0;
    public uint SentSequence => _sequence;
    public int Corrections => _prediction.Corrections;
    public int Snaps => _prediction.Snaps;
    public float LastCorrectionMeters => _prediction.LastCorrection;
    public float LargestCorrectionMeters => _prediction.LargestCorrection;
    public int UnconfirmedInputs => _prediction.Unconfirmed;
    internal Prediction Prediction => _prediction;

    /// <summary>
    /// Share of the current input tick already elapsed, clamped to 0..1; 30 ms into a 50 ms tick
    /// gives 0.6.
    /// </summary>
    private float Alpha => (float)Math.Clamp(_inputClock / TickLength, 0, 1);

    /// <summary>
    /// Order matters: packets are applied before inputs go out, the clock moves before views are
    /// sampled, and events are released after BuildViews so that _shownTick is current.
    /// </summary>
    public void Update(TimeSpan elapsed)
    {
        // Negative frame times are treated as zero, so neither clock can run backward.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        // Chat lines last one Update: they are cleared here and refilled by the packets this Poll
        // reads.
        _chatMessages.Clear();
        Poll();
        if (State == ConnectionState.Connected && _playerId != null) RunInputClock(elapsed);
        // The realm clock starts only with the first snapshot.
        if (_haveClock) _realmTicks += elapsed / TickLength;
        _prediction.Update(elapsed);
        BuildViews();
        ReleaseEvents();
        _bar.Update(AbilityClock);
    }

    public void SetMoveIntent(Vector2 worldDirection, float facing)
    {
        // A non-finite or near-zero direction (length below 0.001) means standing still, and the
        // last quantized direction is kept.
        bool moving = float.IsFinite(worldDirection.X) && float.IsFinite(worldDirection.Y)
            && worldDirection.LengthSquared() > 1e-6f;
        _moving = moving;
        if (moving)
            _moveDir = InputQuantizer.QuantizeMoveDir(InputQuantizer.YawFromDirection(worldDirection));
        // A non-finite facing leaves the previous quantized facing in place.
        if (float.IsFinite(facing))
            _facing = InputQuantizer.QuantizeFacing(facing);
    }

    public void SetJumpHeld(bool held) => _jump.SetHeld(held);
    /// <summary>
    /// Selecting oneself is refused. Clearing the target also ends auto-attack. Every accepted
    /// change is marked so the snapshot cannot undo it before the server sees it.
    /// </summary>
    public void SelectTarget(int? id)
    {
        if (id == _playerId) return;
        _targetId = id ?? 0;
        if (_targetId == 0) _autoAttack = false;
        MarkLocalChange();
    }

    public void CycleTarget()
    {
        // TargetCycler picks the next candidate from the current views; when none qualifies, the
        // target stays as it is.
        int? candidate = TargetCycler.Next(_views, _playerId, TargetId, 40f);
        if (candidate != null) SelectTarget(candidate);
    }

    public void CycleFriendlyTarget()
    {
        int? candidate = TargetCycler.NextFriendly(_views, _playerId, TargetId, 40f);
        if (candidate != null) SelectTarget(candidate);
    }

    public void ToggleAutoAttack()
    {
        // Toggling on needs a target; toggling off always works.
        _autoAttack = !_autoAttack && _targetId != 0;
        MarkLocalChange();
    }

    public void StartAutoAttack()
    {
        _autoAttack = _targetId != 0;
        MarkLocalChange();
    }

    public void Disconnect()
    {
        // A second call does nothing, and an earlier reason is kept over the default message.
        if (State == ConnectionState.Disconnected) return;
        _transport.Disconnect();
        State = ConnectionState.Disconnected;
        DisconnectReason ??= "You left the realm.";
        End = ConnectionEnd.Left;
    }

    /// <summary>
    /// Prefers a non-empty message from a notice in the event data, then the transport's local
    /// reason; a reason set earlier is never overwritten.
    /// </summary>
    private void OnDisconnected(TransportEvent item)
    {
        if (State == ConnectionState.Disconnected) return;
        State = ConnectionState.Disconnected;
        // A realm that refuses or closes the connection says why in a notice; its words come first.
        DisconnectReason ??= item.Data is { } data && Notice.TryRead(data) is { Message.Length: > 0 } notice
            ? notice.Message
            : item.LocalReason;
        End = item.End;
    }

    public void Dispose()
    {
        Disconnect();
        _transport.Dispose();
    }

    /// <summary>
    /// Drains every transport event once per Update; received events without data are skipped.
    /// </summary>
    private void Poll()
    {
        _transportEvents.Clear();
        _transport.Poll(_transportEvents);
        foreach (TransportEvent item in _transportEvents)
        {
            switch (item.Kind)
            {
                case TransportEventKind.Received when item.Data != null:
                    OnPacket(item.Data);
                    break;
                case TransportEventKind.Disconnected:
                    OnDisconnected(item);
                    break;
            }
        }
    }

    /// <summary>
    /// Unknown types and messages that fail to read are dropped silently, so a bad packet changes
    /// nothing.
    /// </summary>
    private void OnPacket(byte[] packet)
    {
        MessageType type = default;
        if (!WireFormat.TryPeekType(packet, out type)) return;
        switch (type)
        {
            case MessageType.Welcome when WireFormat.TryRead<Welcome>(packet, MessageType.Welcome, MaxPendingEvents, out Welcome welcome, out _):
                // Until this sets Connected and the player id, inputs are not sent and actions are
                // not queued.
                _playerId = welcome.EntityId;
                RealmName = welcome.RealmName;
                _realmType = welcome.RealmType;
                _ownFaction = welcome.Faction;
                CharacterName = welcome.CharacterName;
                State = ConnectionState.Connected;
                break;
            case MessageType.Snapshot when WireFormat.TryRead<Snapshot>(packet, MessageType.Snapshot, MaxPendingEvents, out Snapshot snapshot, out _):
                OnSnapshot(snapshot);
                break;
            case MessageType.EventBatch when WireFormat.TryRead<EventBatch>(packet, MessageType.EventBatch, MaxPendingEvents, out EventBatch batch, out _):
                OnEvents(batch);
                break;
            case MessageType.CharacterSheet when WireFormat.TryRead<WireCharacterSheet>(packet, MessageType.CharacterSheet, MaxPendingEvents, out WireCharacterSheet sheet, out _):
                _sheet = sheet;
                // The snapshot's level is preferred when a snapshot has arrived; an empty class id
                // is passed as null.
                _bar.SetCharacter(sheet.ClassId.Length > 0 ? sheet.ClassId : null, _self?.Level ?? sheet.Level);
                // Talent ranks get the same zero-led padding as the Talents view and are skipped
                // when the tree has fewer talents than the sheet sent.
                if (_content.FindTalentTree(sheet.ClassId) is { } treeDef &&
                    sheet.TalentRanks is { } defRanks && defRanks.Length <= treeDef.All.Count)
                    _bar.SetTalents(treeDef, [0, .. defRanks, .. new byte[treeDef.All.Count - defRanks.Length]]);
                // Known ability ranks are copied into an array covering every ability, zero-filled
                // past the sheet's list; a list longer than the content is ignored.
                if (sheet.AbilityRanks is { } ranks && ranks.Length <= _content.Abilities.Count)
                {
                    byte[] known = new byte[_content.Abilities.Count];
                    ranks.CopyTo(known, 0);
                    _bar.SetKnown(known);
                }
                break;
            case MessageType.InventoryState when WireFormat.TryRead<WireInventory>(packet, MessageType.InventoryState, MaxPendingEvents, out WireInventory wireInventory, out _):
                OnInventory(wireInventory);
                break;
            case MessageType.EntityNames when WireFormat.TryRead<WireEntityNames>(packet, MessageType.EntityNames, MaxPendingEvents, out WireEntityNames wireNames, out _):
                OnNames(wireNames);
                break;
            case MessageType.LootWindow when WireFormat.TryRead<WireLootWindow>(packet, MessageType.LootWindow, MaxPendingEvents, out WireLootWindow wireWindow, out _):
                OnLootWindow(wireWindow);
                break;
            case MessageType.VendorWindow when WireFormat.TryRead<WireVendorWindow>(packet, MessageType.VendorWindow, MaxPendingEvents, out WireVendorWindow wireVendor, out _):
                OnVendorWindow(wireVendor);
                break;
            case MessageType.QuestLog when WireFormat.TryRead<WireQuestLog>(packet, MessageType.QuestLog, MaxPendingEvents, out WireQuestLog wireLog, out _):
                OnQuestLog(wireLog);
                break;
            case MessageType.ChatLine when WireFormat.TryRead<WireChatLine>(packet, MessageType.ChatLine, MaxPendingEvents, out WireChatLine wireLine, out _):
                OnChatLine(wireLine);
                break;
        }
    }

    private void OnChatLine(WireChatLine line)
    {
        // Rejects unknown kinds, a system line with a speaker or another line without a positive
        // one, text longer than 240, a too-fast notice with text, and any other line that is blank
        // or contains control characters.
        if (!Enum.IsDefined(line.Kind) || (line.Kind == ChatKind.System ? line.SpeakerId != 0 : line.SpeakerId <= 0)
            || line.Text is not { Length: <= 240 } || (line.Kind == ChatKind.TooFast
                ? line.Text.Length != 0 : string.IsNullOrWhiteSpace(line.Text) || line.Text.Any(char.IsControl)))
            return;
        if (line.Kind == ChatKind.System)
        {
            _chatMessages.Add(new ChatMessage(0, null, ChatKind.System, line.Text));
            return;
        }
        int speaker = line.SpeakerId;
        int? local = _playerId;
        // The local player's lines use the Welcome's character name; other speakers use the name
        // cache, which may give null.
        string? name = speaker == local ? CharacterName : _names.GetValueOrDefault(line.SpeakerId);
        _chatMessages.Add(new ChatMessage(line.SpeakerId, name, line.Kind, line.Text));
    }

    private void OnQuestLog(WireQuestLog message)
    {
        // A malformed log is rejected whole: a half-applied book is the one state
        // the panel must never show.
        if (message.Removed == null || message.Entries == null || message.Completed == null
            || message.Completed.Length > 512 || message.Entries.Length > 25 || message.Removed.Length > 25
            || !message.Removed.All(Holds)
            || !message.Completed.All(Holds)
            || message.Entries.Any(entry => entry == null || !Holds(entry.Quest) || entry.Counts == null
                || entry.Counts.Length != _content.QuestByNumber(entry.Quest).Objectives.Count
                || entry.Counts.Any(count => count < 0))) return;
        _questLog = WireMapping.Apply(_questLog, message);
    }

    private bool Holds(int quest) => quest >= 1 && quest <= _content.Quests.Count;

    // A null buyback entry is rejected here, before WireMapping reads it.
    private void OnVendorWindow(WireVendorWindow message)
    {
        // At most 12 buyback entries; a missing list or a non-positive NPC id drops the message.
        if (message.Npc <= 0 || message.Buyback is not { Length: <= 12 }) return;
        if (message.Buyback.Any(b => b == null
            || b.Count < 1 || b.Price < 0 || b.Item < 1 || b.Item > _content.Items.Count)) return;
        _buyback = WireMapping.ToSim(message);
    }

    private void OnLootWindow(WireLootWindow message)
    {
        if (message.Corpse <= 0 || message.Money < 0) return;
        // At most 64 entries, each with a non-negative index, a positive count and an item number
        // within the content.
        if (message.Items is not { Length: <= 64 } || message.Items.Any(item => item == null
            || item.Index < 0 || item.Count < 1 || item.Item < 1
            || item.Item > _content.Items.Count)) return;
        _lootContents[message.Corpse] = WireMapping.ToSim(message);
    }

    private void OnInventory(WireInventory message)
    {
        // A decode is not a validation: every slot is checked before any is applied.
        if (message.Slots is not { } slots || slots.Length > 126 || message.Money < 0
            || slots.Any(slot => slot == null || !Enum.IsDefined(slot.Area)
                || slot.Index < 0 || slot.Index >= InventoryView.MaxSlots(slot.Area)
                || slot.Count < 0 || slot.Item < 0 || slot.Item > _content.Items.Count
                || (slot.Item == 0) != (slot.Count == 0))) return;
        // A full update clears every area first, so slots it leaves out become empty; a partial
        // update touches only the slots it lists.
        if (message.Full)
        {
            Array.Clear(_backpack);
            Array.Clear(_bagSlots);
            Array.Clear(_equipment);
            foreach (ItemStack[] bag in _bags) Array.Clear(bag);
        }
        foreach (WireItemSlot slot in slots)
        {
            // Areas other than backpack, bag slots and equipment index _bags by their distance
            // from Bag1.
            ItemStack[] area = slot.Area switch
            {
                InventoryArea.Backpack => _backpack,
                InventoryArea.BagSlots => _bagSlots,
                InventoryArea.Equipment => _equipment,
                _ => _bags[slot.Area - InventoryArea.Bag1],
            };
            area[slot.Index] = new ItemStack(slot.Item, slot.Count);
        }
        // A bag's contents live only while the bag occupies a slot.
        var bagContents = new IReadOnlyList<ItemStack>[_bags.Length];
        for (int bag = 0; bag < _bags.Length; bag++)
        {
            // Bag slot n holds the bag for _bags[n]; an empty or unknown item gives size 0. A bag
            // item of size 10 exposes the first 10 entries.
            int size = _content.ItemByNumber(_bagSlots[bag].Item)?.BagSize ?? 0;
            bagContents[bag] = _bags[bag][..Math.Min(size, _bags[bag].Length)];
        }
        _inventory = new InventoryView(_backpack, _bagSlots, bagContents, _equipment, message.Money);
        // Only the inventory counter and last-message fields change; the name count is carried
        // over.
        Received = (Received.NameResponses, Received.InventoryResponses + 1,
            slots.Length, message.Full);
    }

    private void OnNames(WireEntityNames message)
    {
        // At most 32 names, each with a positive id and a non-empty name; later messages overwrite
        // earlier names for the same id.
        if (message.Names is not { Length: <= 32 } || message.Names.Any(name => name == null
            || name.Id <= 0 || string.IsNullOrEmpty(name.Name))) return;
        foreach (WireEntityName name in message.Names) _names[name.Id] = name.Name;
        Received = (Received.NameResponses + 1, Received.InventoryResponses,
            Received.LastInventoryItems, Received.LastWasFull);
    }

    /// <summary>
    /// Mob indexes are 1-based into the content's mob list, so index 3 looks up Mobs[2]; an
    /// out-of-range index gives null.
    /// </summary>
    private CompanionDef? CompanionKindOf(int id)
    {
        foreach (EntityState state in _timeline.Newest?.Others ?? Array.Empty<EntityState>())
        {
            if (state.Id != id) continue;
            if (state.MobIndex < 1 || state.MobIndex > _content.Mobs.Count) return null;
            return _content.FindCompanion(_content.Mobs[state.MobIndex - 1].Id);
        }
        return null;
    }

    private void OnEvents(EventBatch batch)
    {
        // The whole batch is validated before any of it touches client state.
        if (batch.Tick < _lastEventTick || batch.Tick < 0 || batch.Events is not { Length: <= 128 }
            || batch.Events.Any(e => e == null || !Enum.IsDefined(e.Kind))) return;
        _lastEventTick = batch.Tick;
        foreach (WireEvent wire in batch.Events)
        {
            SimEvent simEvent = WireMapping.ToSim(wire, batch.Tick);
            // Queued for later display, while the trackers below react to the event right away.
            _pendingEvents.Add(simEvent);
            // Without a player id the trackers are skipped; the event still waits for display.
            if (_playerId is not { } self) continue;
            _bar.OnEvent(ref simEvent, self);
            if (simEvent.Kind == SimEventKind.InventoryFailed && simEvent.TargetId == self)
            {
                // The serial grows by one per refusal, so two identical refusals in a row still
                // differ.
                _inventoryRefusal = new((InventoryFailure)(byte)simEvent.Amount,
                    (_inventoryRefusal?.Serial ?? 0) + 1);
            }
            int opened = _loot.OnEvent(ref simEvent, self);
            // Opening a corpse shows the contents cached from its LootWindow message, or the
            // default when none arrived.
            if (opened != 0) _loot.Show(_lootContents.GetValueOrDefault(opened));
            if (simEvent.Kind == SimEventKind.LootGone && simEvent.TargetId == self)
                _lootContents.Remove(simEvent.SourceId);
            _npc.OnEvent(ref simEvent, self);
            _quests.OnEvent(ref simEvent, self);
            _talents.OnEvent(ref simEvent, self);
            _companion.OnEvent(ref simEvent, self, _content, CompanionKindOf);
        }
    }

    /// <summary>Observed events are released once the shown tick reaches them, or
    /// early when more than <see cref="MaxPendingEvents"/> are held back.</summary>
    private void ReleaseEvents()
    {
        // Since batches arrive in non-decreasing tick order, the due events form a prefix, and one
        // forward scan releases them.
        _events.Clear();
        long shownUpTo = Math.Max(_shownTick, (long)Math.Floor(RenderTick));
        int released = 0;
        // With 4100 pending and none due, the scan releases the oldest 4, leaving exactly 4096
        // held.
        while (released < _pendingEvents.Count
            && (_pendingEvents[released].Tick <= shownUpTo || _pendingEvents.Count - released > MaxPendingEvents))
            _events.Add(_pendingEvents[released++]);
        _pendingEvents.RemoveRange(0, released);
    }

    private void OnSnapshot(Snapshot snapshot)
    {
        if (snapshot.Self == null || snapshot.Others == null) return;
        // A null entity in Others is rejected before the timeline sees it.
        if (snapshot.Others.Any(o => o == null)) return;
        // A snapshot the timeline refuses leaves the clock, self state and prediction untouched.
        if (!_timeline.Add(snapshot)) return;
        // A snapshot far from the current reading resets the clock; otherwise the
        // clock follows it gradually.
        if (!_haveClock || Math.Abs(snapshot.Tick - _realmTicks) > ClockSnapTicks)
        {
            _realmTicks = snapshot.Tick;
            _haveClock = true;
        }
        else _realmTicks += (snapshot.Tick - _realmTicks) * ClockFollow;
        foreach (EntityState other in snapshot.Others)
            if (other.Kind == EntityKind.Npc && other.NpcIndex > 0) _npcKinds[other.Id] = other.NpcIndex;
        _self = snapshot.Self;
        // On a PvP realm the pending request is dropped at once, since PvpToggle reports false
        // there anyway.
        if (_pvpAsked is { } asked && (_self.PvpToggle == asked || _realmType == RealmType.PvP))
            _pvpAsked = null;                        // the server agrees; nothing left to ask
        _bar.SetGlobalCooldownEnd(snapshot.Self.GcdEndsTick);
        _bar.SetCharacter(_sheet?.ClassId is { Length: > 0 } id ? id : null, snapshot.Self.Level);
        FollowAuras(snapshot);
        FollowRealm(snapshot);
        // The current alpha lets the prediction compare at the same point within the input tick
        // that rendering uses.
        _prediction.OnSnapshot(WireMapping.MotionOf(snapshot.Self), snapshot.Self.Facing,
            snapshot.LastAppliedSequence, (float)Alpha);
    }

    /// <summary>The target, the auto-attack toggle and the reset counter follow the
    /// server once it has applied every local change.</summary>
    private void FollowRealm(Snapshot snapshot)
    {
        // Until the input numbered _localChangeSequence is applied, the local target, auto-attack
        // and reset counter stand. With _sequence at 40, a target change waits for a snapshot that
        // has applied input 41.
        if (snapshot.LastAppliedSequence < _localChangeSequence) return;
        _targetId = snapshot.Self.TargetId;
        _autoAttack = (snapshot.Self.Flags & EntityFlags.AutoAttacking) != 0;
        _resetCounter = snapshot.Self.ResetCounter;
    }

    private void FollowAuras(Snapshot snapshot)
    {
        _ownAuras.Clear();
        foreach (WireAura aura in snapshot.Self.Auras ?? Array.Empty<WireAura>())
            if (aura != null) _ownAuras.Add(WireMapping.ToSim(aura, snapshot.Tick));
        _targetAuras.Clear();
        // Target auras are tagged with the snapshot's target id; without a target block they
        // describe no one.
        _targetInfoFor = snapshot.Target == null ? 0 : snapshot.Self.TargetId;
        _targetOfTarget = snapshot.Target?.TargetOfTarget ?? 0;
        foreach (WireAura aura in snapshot.Target?.Auras ?? Array.Empty<WireAura>())
            if (aura != null) _targetAuras.Add(WireMapping.ToSim(aura, snapshot.Tick));
    }

    /// <summary>
    /// The next input sent carries the change, so its sequence is the one the server must
    /// acknowledge.
    /// </summary>
    private void MarkLocalChange() => _localChangeSequence = _sequence + 1;

    private void RunInputClock(TimeSpan elapsed)
    {
        _inputClock += elapsed;
        // Capping before the loop bounds the sends per Update. With 10 ms held and a 120 ms frame,
        // 130 ms sends two inputs and leaves 30 ms.
        if (_inputClock > TickLength * MaxInputTicksPerUpdate)
            _inputClock = TickLength * MaxInputTicksPerUpdate;
        while (_inputClock >= TickLength)
        {
            _inputClock -= TickLength;
            SendInput();
        }
    }

    private void SendInput()
    {
        _sequence++;
        InputFlags flags = InputFlags.None;
        if (_moving) flags |= InputFlags.Moving;
        if (_jump.NextInput()) flags |= InputFlags.JumpHeld;
        if (_autoAttack) flags |= InputFlags.AutoAttack;
        // Every input restates the full movement, facing, flags and target rather than a
        // difference, so any single input that arrives is enough.
        var input = new WireInput { Sequence = _sequence, MoveDir = _moveDir, Facing = _facing,
            Flags = flags, TargetId = _targetId };

        // Redundancy: the four newest inputs in every batch, so a dropped frame
        // is closed by the next one rather than by a resend it never gets.
        for (int index = Math.Min(_recentCount, _recentInputs.Length - 1); index > 0; index--)
            _recentInputs[index] = _recentInputs[index - 1];
        _recentInputs[0] = input;
        _recentCount = Math.Min(_recentCount + 1, _recentInputs.Length);
        var batch = new InputBatch { LastSnapshotTick = NewestSnapshotTick,
            ResetCounter = _resetCounter, Inputs = _recentInputs[.._recentCount] };
        _transport.Send(Protocol.WireFormat.Write(MessageType.InputBatch, batch), Delivery.Sequenced);
        // Actions go after their input batch so they can be stamped with the sequence just sent.
        SendActions();
        // The prediction sees each input only once it has gone out, with any pending dash
        // attached; the dash is then cleared, so it rides one input only.
        _prediction.OnInputSent(WireMapping.ToSim(input, _playerId!.Value), _pendingDash);
        _pendingDash = default;
    }

    private void SendActions()
    {
        const int perBatch = 8;
        // Splits into messages of at most 8 actions, so 19 queued actions go out as 8, 8 and 3,
        // all stamped with the same input sequence.
        for (int start = 0; start < _unsentActions.Count; start += perBatch)
        {
            WireAction[] batch = _unsentActions.Skip(start).Take(perBatch).ToArray();
            foreach (WireAction action in batch) action.AfterInput = _sequence;
            _transport.Send(Protocol.WireFormat.Write(MessageType.ActionBatch,
                new ActionBatch { Actions = batch }), Delivery.ReliableOrdered);
        }
        _unsentActions.Clear();
    }

    /// <summary>
    /// Cast progress on the ability clock: a cast from tick 100 to 110 read at 104 gives 0.4; no
    /// cast, or an end not after the start, gives 0.
    /// </summary>
    private float OwnCastProgress(SelfState self) => self.CastAbility != 0 && self.CastEndTick > self.CastStartTick
        ? (float)Math.Clamp((AbilityClock - self.CastStartTick) / (self.CastEndTick - self.CastStartTick), 0, 1)
        : 0;

    /// <summary>The local player's own view takes health, level and flags from the
    /// sampled snapshot and position and facing from the prediction.</summary>
    private void BuildViews()
    {
        _views.Clear();
        // Sampling fills _views with other entities at the render tick and returns the snapshot it
        // drew from, if any.
        Snapshot? snapshot = _timeline.Sample(RenderTick, _views);
        _shownTick = snapshot?.Tick ?? -1;
        for (int index = 0; index < _views.Count; index++)
        {
            EntityView view = _views[index];
            // Player views without a name take one from the name cache when it holds one.
            if (view.Kind == EntityKind.Player && view.Name == null && _names.TryGetValue(view.Id, out string? name))
                _views[index] = view with { Name = name };
        }
        // The player's view is added only once a snapshot and prediction state exist, with
        // predicted position, facing and grounding at the current alpha.
        if (_self != null && _prediction.HasState)
        {
            SelfState self = snapshot?.Self ?? _self;
            if (self != null)
            {
                float alpha = Alpha;
                _views.Add(new EntityView(self.Id, EntityKind.Player, _prediction.Position(alpha),
                    _prediction.Facing(alpha), self.Health, self.MaxHealth, (self.Flags & EntityFlags.Dead) != 0,
                    _prediction.Grounded, self.Level, null, _self.CastAbility, OwnCastProgress(_self),
                    _ownFaction, (self.Flags & EntityFlags.PvpFlagged) != 0, false));
                // Sorting by id keeps the list in the same order whether or not the player's view
                // was added.
                _views.Sort(static (a, b) => a.Id.CompareTo(b.Id));
            }
        }
        // A target that is no longer shown is dropped.
        if (_targetId != 0 && !_views.Any(v => v.Id == _targetId)) SelectTarget(null);
    }
}
