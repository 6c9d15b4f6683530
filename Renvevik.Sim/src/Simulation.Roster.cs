/*
 * Builds and runs one deterministic simulation: the constructor places one mob per zone spawn and
 * then the NPCs, and players join through SpawnPlayer, either fresh or restored from a saved
 * record. Step runs a fixed sequence of phases per tick, and every walk over _entities goes in
 * ascending id order so peers stay in lockstep. Summons and dismissals are queued and applied by
 * FlushCompanions between phases. Companions are mob entities whose stats, level and guard are
 * scaled from their owner, and their targets are picked by the owner's stance. ComputeStateHash
 * folds the counters, the entities and both event lists into one value for comparing peers.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;

namespace Renvevik.Sim;

// A single deterministic, headless simulation: it owns the roster, movement and combat,
// takes an ordered stream of inputs, commands and actions per tick, and hashes its state
// so peers can detect divergence.
public sealed partial class Simulation
{
    private readonly List<SimAction> _sortedActions = [];
    private readonly List<Entity> _useTargets = [];
    private readonly List<bool> _useEvaded = [];
    private readonly List<bool> _useLanded = [];
    private readonly List<Entity> _areaCandidates = [];

    // The spatial indexes: every living player and every living mob.
    private readonly SpatialGrid _playerGrid = new();
    private readonly SpatialGrid _mobGrid = new();

    private readonly List<SimCommandResult> _commandResults = [];

    // Summons and dismissals wait here until the next flush, so nothing joins or leaves
    // the roster in the middle of a pass that walks it.
    private readonly List<(int Owner, CompanionDef Def)> _summonQueue = [];
    /// <summary>
    /// Keyed by owner id, so several dismissals from one owner in a phase collapse into one, and
    /// owners are flushed in ascending id order.
    /// </summary>
    private readonly SortedSet<int> _dismissQueue = [];

    // Players and mobs together, sorted by id; movement order depends on nothing else.
    private readonly SortedDictionary<int, Entity> _entities = [];

    private readonly List<SimInput> _winningInputs = [];

    // Aligned one-to-one with _winningInputs.
    private long[] _inputOrder = [];

    /// <summary>
    /// Player ids queued by RemovePlayer. Queuing the same id twice leaves a single entry.
    /// </summary>
    private readonly SortedSet<int> _pendingRemovals = [];
    private readonly List<Entity> _removing = [];

    private readonly List<SimEvent> _events = [];

    /// <summary>
    /// Ids start at 1, so 0 can mean "none": SpawnEntityId returns it for a bad index, and an
    /// OwnerId of 0 means the entity has no owner.
    /// </summary>
    private int _nextEntityId = 1;

    private readonly List<Entity> _detaching = [];
    private readonly SortedDictionary<int, Duel> _duels = [];
    private readonly List<Duel> _duelOrder = [];
    private int _nextDuelId = 1;
    private readonly List<(Entity Entity, int Value)> _arrivals = [];
    private readonly List<Entity> _glowFriends = [];

    // Events raised between ticks are gathered here and handed over at the next Step,
    // after the per-step list clears, so they don't straddle a tick boundary.
    private readonly List<SimEvent> _pendingEvents = [];

    private readonly List<Entity> _aggroCandidates = [];
    private readonly List<(string Id, int Count)> _rolled = [];
    private readonly List<(int Player, int Item)> _questItemsTaken = [];
    private readonly List<QuestItemDef> _questRewards = [];
    private Vector2[] _pushes = [];
    private readonly List<Entity> _nearMobs = [];
    private readonly List<Entity> _mobs = [];

    /// <summary>
    /// Uses the PvE rules.
    /// </summary>
    public Simulation(ulong seed, SimContent content)
        : this(seed, content, WorldRules.PvE)
    {
    }

    /// <summary>
    /// Uses flat ground at height zero.
    /// </summary>
    public Simulation(ulong seed, SimContent content, WorldRules rules)
        : this(seed, content, FlatGround.Zero, rules)
    {
    }

    /// <summary>
    /// Takes a pluggable ground height, and null rules fall back to PvE. Both content and ground
    /// must be non-null.
    /// </summary>
    internal Simulation(ulong seed, SimContent content, IGroundHeight ground, WorldRules? rules = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(ground);

        Rng = new SimRng(seed);
        Content = content;
        Rules = rules ?? WorldRules.PvE;
        _ground = ground;
        _motion = new PlayerMotion(content, ground);
        // One slot per zone spawn, holding the id of the mob created for it.
        _spawnEntities = new int[content.Zone.MobSpawns.Count];

        // Mobs are created in spawn-list order, so with three spawns and a fresh counter they get
        // ids 1, 2 and 3. An unknown mob id aborts construction with an ArgumentException.
        for (var i = 0; i < content.Zone.MobSpawns.Count; i++)
        {
            var spawn = content.Zone.MobSpawns[i];
            var definition = content.FindMob(spawn.MobId)
                ?? throw new ArgumentException($"Mob spawn refers to unknown mob '{spawn.MobId}'.", nameof(content));
            _spawnEntities[i] = _nextEntityId;
            Add(new Entity(_nextEntityId++, EntityKind.Mob, definition.MoveSpeed, definition.Combat,
                OnGround(spawn.Position), definition) { SpawnIndex = i });
        }

        // NPCs come after the spawned mobs, so their ids follow the mobs' ids.
        SpawnNpcs();
    }

    public long Tick { get; private set; }

    public SimRng Rng { get; }

    public SimContent Content { get; }

    public WorldRules Rules { get; private set; }

    public IGroundHeight Ground => _ground;

    public int EntityCount => _entities.Count;

    public IReadOnlyList<SimEvent> Events => _events;

    public int SpawnEntityId(int spawnIndex)
    {
        // Out-of-range indexes, negative ones included, give 0 rather than throwing.
        if (spawnIndex < 0 || spawnIndex >= _spawnEntities.Length) return 0;
        return _spawnEntities[spawnIndex];
    }

    public int? SpawnIndexOf(int entityId)
    {
        // Null when the id is unknown or the entity has a negative SpawnIndex.
        if (!_entities.TryGetValue(entityId, out var entity) || entity.SpawnIndex < 0) return null;
        return entity.SpawnIndex;
    }

    private bool TryGetLivingOrReject(int id, [NotNullWhen(true)] out Entity? entity, [NotNullWhen(false)] out string? rejection)
    {
        if (!_entities.TryGetValue(id, out entity))
        {
            rejection = $"No entity {id}.";
            return false;
        }

        if (entity.IsDead)
        {
            rejection = $"Entity {id} is dead.";
            // Cleared so that a false return never hands out an entity, which keeps the
            // NotNullWhen(true) contract.
            entity = null;
            return false;
        }

        rejection = null;
        return true;
    }

    /// <summary>
    /// NaN and infinities fail the finiteness test before any bound is compared. Both bounds are
    /// inclusive, so a point exactly on an edge is inside.
    /// </summary>
    private bool InsideZone(GroundPoint point)
        => float.IsFinite(point.X) && float.IsFinite(point.Z)
            && point.X >= 0f && point.X <= Content.Zone.SizeX
            && point.Z >= 0f && point.Z <= Content.Zone.SizeZ;

    /// <summary>
    /// The invariant culture keeps the decimal separator the same on every machine.
    /// </summary>
    private string OutsideZone(GroundPoint point)
        => string.Create(CultureInfo.InvariantCulture,
            $"({point.X}, {point.Z}) is outside the zone (0..{Content.Zone.SizeX}, 0..{Content.Zone.SizeZ}).");

    // --- Players -----------------------------------------------------------

    public int SpawnPlayer(PlayerRestore? restore = null, string? factionId = null)
    {
        var player = Content.Player;
        // Counts every player spawned, restored ones included. The count picks the spawn offset,
        // so players who join together are spread apart.
        var joinIndex = _playersSpawned++;
        var faction = Content.FactionNumber(restore?.Faction ?? factionId);
        // A restore is used in place only when it is for this zone, its position lies in the zone
        // and its facing is finite. Anything else is treated as displaced.
        var restoresHere = restore is not null
            && restore.ZoneId == Content.Zone.Id
            && Content.Zone.Contains(restore.Position)
            && float.IsFinite(restore.Facing);

        // A faction start is used only for a displaced restore, and only when the rules allow
        // faction starts and that faction's start zone is this zone. A fresh player always uses
        // the zone's player spawn.
        var start = restore is not null && !restoresHere && Rules.FactionStarts
            && Content.FactionByNumber(faction) is { } factionDef && factionDef.StartZone == Content.Zone.Id
                ? factionDef
                : null;

        var spot = start is null
            ? PlayerSpawnPoint(Content.Zone, joinIndex)
            : SpreadAround(Content.Zone, start.StartPosition, joinIndex);

        var entity = new Entity(_nextEntityId++, EntityKind.Player, player.MoveSpeed, player.Combat, OnGround(spot), null)
        {
            Faction = faction,
            Facing = start?.StartFacing ?? 0f,
            PvpToggle = restore?.PvpToggle ?? false,
            PvpFlagUntilTick = restore is not null && restore.PvpFlagTicksLeft > 0 ? Now + restore.PvpFlagTicksLeft : 0,
            PvpDeath = restore is not null && restore.Dead && restore.PvpDeath,
        };

        var progression = Content.Progression;
        entity.Class = Content.FindClass(restore?.ClassId) ?? Content.FindClass(player.ClassId);
        // A missing restore starts at level 1. Saved values are clamped into range.
        entity.Level = Math.Clamp(restore?.Level ?? 1, 1, progression.MaxLevel);
        // Xp stays below what the level needs: if XpToNext gives 100, Xp is clamped to 0..99. The
        // outer Max keeps the upper bound at 0 when XpToNext is 0 or less.
        entity.Xp = Math.Clamp(restore?.Xp ?? 0, 0, Math.Max(0, progression.XpToNext(entity.Level) - 1));

        // What the set-up raises belongs to the next Step, not the one already handed out.
        var firstEvent = _events.Count;
        SetUpInventory(entity, restore?.Inventory);
        SetUpKnownAbilities(entity, restore);
        SetUpQuests(entity, restore?.Quests);
        SetUpTalents(entity, restore?.Talents);
        // Moves just the set-up events from _events to _pendingEvents, so the current Events list
        // is left as it was.
        _pendingEvents.AddRange(_events.GetRange(firstEvent, _events.Count - firstEvent));
        _events.RemoveRange(firstEvent, _events.Count - firstEvent);

        // Runs after talents and class are in place and before StartResource, which reads the
        // resulting stats.
        ApplyLevel(entity, true);
        entity.Resource = StartResource(entity);

        // A living restore in place keeps its position, facing and health, with health clamped to
        // at least 1 so it doesn't arrive dead.
        if (restoresHere && !restore!.Dead)
        {
            entity.Position = OnGround(restore.Position);
            entity.Facing = restore.Facing;
            entity.Health = Math.Clamp(restore.Health, 1, entity.Combat.MaxHealth);
        }
        else if (restoresHere && Content.Zone.NearestSpiritPoint(restore!.Position) is not null)
        {
            // A dead restore in place is moved to a spirit point only when the zone has one near
            // the saved position. Otherwise it stays at the spawn spot.
            entity.Position = SpiritPointFor(entity, restore.Position);
        }

        Add(entity);
        // A dead restore that was not a PvP death gets the full ShakenTicks. Any other restore
        // keeps its saved remaining ticks, and a fresh player gets 0.
        ApplyShaken(entity, restore is not null && restore.Dead && !restore.PvpDeath ? ShakenTicks : restore?.ShakenTicksLeft ?? 0);
        // The flag only matters while the player is being set up, and it is cleared once that is
        // done.
        entity.PvpDeath = false;
        return entity.Id;
    }

    public static GroundPoint SpreadAround(ZoneDef zone, GroundPoint center, int joinIndex)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // The uint cast keeps the index in the table even for negative joinIndex values. With
        // eight offsets, joinIndex 9 picks offset 1, and -1 becomes 4294967295, which picks offset
        // 7.
        var offset = SpawnOffsets[(int)((uint)joinIndex % (uint)SpawnOffsets.Length)];
        return new GroundPoint(
            Math.Clamp(center.X + offset.X, 0f, zone.SizeX),
            Math.Clamp(center.Z + offset.Z, 0f, zone.SizeZ));
    }

    public static GroundPoint PlayerSpawnPoint(ZoneDef zone, int joinIndex)
    {
        ArgumentNullException.ThrowIfNull(zone);
        return SpreadAround(zone, zone.PlayerSpawn, joinIndex);
    }

    // Takes effect at the start of the next tick.
    public bool RemovePlayer(int id)
    {
        // Only players can be removed here. A player already queued still returns true, and the
        // set keeps a single entry.
        if (!_entities.TryGetValue(id, out var entity) || entity.Kind != EntityKind.Player) return false;
        _pendingRemovals.Add(id);
        return true;
    }

    public bool TryGetEntity(int id, out EntitySnapshot snapshot)
    {
        if (_entities.TryGetValue(id, out var entity))
        {
            snapshot = entity.ToSnapshot(Rules.RealmType, Tick + 1);
            return true;
        }

        snapshot = default;
        return false;
    }

    public EntitySnapshot GetEntity(int id)
    {
        if (!TryGetEntity(id, out var snapshot))
            throw new KeyNotFoundException($"Entity {id} does not exist.");
        return snapshot;
    }

    public void CopyEntities(List<EntitySnapshot> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        // The caller's list is reused. Entries come out in ascending id order.
        into.Clear();
        foreach (var entity in _entities.Values)
            into.Add(entity.ToSnapshot(Rules.RealmType, Tick + 1));
    }

    // --- Tick ----------------------------------------------------------------

    public void Step(IReadOnlyList<SimInput> inputs)
        => Step(inputs, Array.Empty<SimCommand>(), Array.Empty<SimAction>());

    public void Step(IReadOnlyList<SimInput> inputs, IReadOnlyList<SimCommand> commands)
        => Step(inputs, commands, Array.Empty<SimAction>());

    public void Step(IReadOnlyList<SimInput> inputs, IReadOnlyList<SimCommand> commands, IReadOnlyList<SimAction> actions)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(commands);
        ArgumentNullException.ThrowIfNull(actions);

        // The previous Step's events are dropped first, then the events gathered since then are
        // added, so every event belongs to exactly one Step.
        _events.Clear();
        _commandResults.Clear();
        _events.AddRange(_pendingEvents);
        _pendingEvents.Clear();

        // Removals run before anything else, so a removed player takes no part in this tick.
        ApplyRemovals();
        ApplyCommands(commands);
        // Applied before respawns and inputs, so summons from commands exist by the time inputs
        // are applied.
        FlushCompanions();
        UpdateRespawns();
        SelectWinningInputs(inputs);
        SortActions(actions);
        MarkGridsStale(true, true);
        ApplyInputsAndActions();

        // Players move in ascending id order, which keeps collision and arrival results the same
        // on every peer.
        foreach (var entity in _entities.Values)
            if (entity.Kind == EntityKind.Player) MovePlayer(entity);

        LandArrivals();
        FlushCompanions();
        MarkGridsStale(true, true);

        // Mobs and companions update in ascending id order after all players have moved, so they
        // react to this tick's player positions.
        foreach (var entity in _entities.Values)
            if (entity.Kind == EntityKind.Mob) UpdateMob(entity);

        FlushCompanions();
        MarkGridsStale(false, true);
        SeparateMobs();

        // Every entity is included, players and mobs alike, so the loop has no Kind check.
        foreach (var entity in _entities.Values)
            UpdateSwing(entity);

        FlushCompanions();
        UpdateOverTime();
        FlushCompanions();
        UpdateDuels();
        // The tick counter advances only after every phase has run.
        Tick++;
    }

    /// <summary>
    /// Any state that can differ between peers has to be folded in here, or a divergence in it goes
    /// unnoticed. The order of the Add calls is part of the hash.
    /// </summary>
    public ulong ComputeStateHash()
    {
        var hasher = default(StateHasher);
        hasher.Add(Tick);
        Rng.HashInto(ref hasher);
        hasher.Add(_nextEntityId);
        hasher.Add(_playersSpawned);
        hasher.Add(_pendingRemovals.Count);
        hasher.Add(_entities.Count);
        foreach (var entity in _entities.Values)
            entity.HashInto(ref hasher);
        hasher.Add(MobsSeparated);
        HashDuels(ref hasher);
        hasher.Add((int)Rules.RealmType);
        hasher.Add(Rules.FactionStarts ? 1 : 0);
        // Both this Step's events and the ones waiting for the next Step are hashed, so peers must
        // also agree on events raised between ticks.
        HashEvents(ref hasher, _events);
        HashEvents(ref hasher, _pendingEvents);
        return hasher.Value;
    }

    // --- Companions ------------------------------------------------------------

    public bool TryGetCompanions(int ownerId, out CompanionState state)
    {
        if (_entities.TryGetValue(ownerId, out var owner) && owner.Kind == EntityKind.Player)
        {
            // A copy is handed out so the caller cannot change the owner's follower set.
            var ids = new List<int>(owner.Followers?.Count ?? 0);
            if (owner.Followers is not null)
                foreach (var id in owner.Followers) ids.Add(id);
            state = new CompanionState(ids, owner.Stance, owner.CommandTargetId, owner.LostUntilTick);
            return true;
        }

        state = default;
        return false;
    }

    private Entity? OwnerOf(Entity companion)
        => companion.OwnerId == 0 || !_entities.TryGetValue(companion.OwnerId, out var owner) ? null : owner;

    // Who is credited with what an entity does: a companion's owner, or the entity itself.
    private Entity ActorOf(Entity entity) => OwnerOf(entity) ?? entity;

    /// <summary>
    /// Widens to long so large values can't overflow, and truncates toward zero: Percent(250, 30)
    /// is 75, Percent(5, 30) is 1.
    /// </summary>
    private static int Percent(int value, int percent) => (int)((long)value * percent / 100);

    // What the owner has, scaled to what this companion is.
    private static CombatStats CompanionCombat(Entity owner, CompanionDef def)
    {
        var owned = owner.Combat;
        // Each stat is a percent of the owner's stat and is then adjusted by the owner's passives.
        // Health and minimum damage are floored at 1, and maximum damage never falls below the
        // minimum.
        var health = Math.Max(1, WithPercent(Percent(owned.MaxHealth, def.HealthPercent), owner.Passives.CompanionHealth));
        var damageMin = Math.Max(1, WithPercent(Percent(owned.DamageMin, def.DamagePercent), owner.Passives.CompanionDamage));
        var damageMax = Math.Max(damageMin, WithPercent(Percent(owned.DamageMax, def.DamagePercent), owner.Passives.CompanionDamage));
        return new CombatStats(health, def.AttackRange, def.SwingTimerTicks, damageMin, damageMax, 1);
    }

    // Everything a companion takes from its owner: its combat stats, level and guard.
    private static void RefreshCompanion(Entity companion, Entity owner, bool full)
    {
        var def = companion.Companion!;
        // The old maximum is kept as a long so the rescale below can't overflow.
        long previous = companion.Combat.MaxHealth;
        companion.Combat = CompanionCombat(owner, def);

        // On the way in it is at full; afterwards it keeps the fraction it had.
        if (full) companion.Health = companion.Combat.MaxHealth;
        else if (!companion.IsDead) companion.Health = (int)Math.Clamp(
            (long)companion.Health * companion.Combat.MaxHealth / Math.Max(1L, previous), 1, companion.Combat.MaxHealth);
        companion.Level = owner.Level;
        companion.Guard = Percent(owner.Guard, def.GuardPercent);
    }

    private void RefreshFollowers(Entity owner)
    {
        if (owner.Followers is null) return;
        // Ids that no longer match an entity are skipped.
        foreach (var id in owner.Followers)
            if (_entities.TryGetValue(id, out var companion))
                RefreshCompanion(companion, owner, full: false);
    }

    private GroundPoint CompanionSpot(Entity owner)
    {
        // With facing 0, forward is 0 and right is 1, so the spot is one offset toward +X and one
        // toward -Z of the owner. The spot is clamped into the zone.
        var forward = MathF.Sin(owner.Facing);
        var right = MathF.Cos(owner.Facing);
        var x = owner.Position.X + (right - forward) * CompanionSpotOffset;
        var z = owner.Position.Z + (-right - forward) * CompanionSpotOffset;
        return new GroundPoint(Math.Clamp(x, 0f, Content.Zone.SizeX), Math.Clamp(z, 0f, Content.Zone.SizeZ));
    }

    private Entity CreateCompanion(Entity owner, CompanionDef def)
    {
        // A player at his limit drops his oldest. A limit below one still leaves one.
        while (owner.Followers is { Count: > 0 } followers && followers.Count >= Math.Max(1, def.Limit))
            RemoveEntity(_entities[followers.Min]); // ascending yields lowest first

        // Zone content can give a mob definition under the companion's id. Without one, the
        // companion's own definition is converted.
        var definition = Content.FindMob(def.Id) ?? def.ToMobDef();
        var spot = CompanionSpot(owner);
        var companion = new Entity(
            _nextEntityId++, EntityKind.Mob, owner.MoveSpeed * def.MoveSpeedPercent / 100f,
            CompanionCombat(owner, def), OnGround(spot), definition)
        {
            OwnerId = owner.Id,
            Companion = def,
            LifetimeEndsTick = def.LifetimeTicks > 0 ? Now + def.LifetimeTicks : 0,
        };
        Add(companion);
        _companionCount++;

        companion.Faction = owner.Faction; // a companion of yours is yours
        // Runs after Add and after the faction is set, and gives the companion full health.
        RefreshCompanion(companion, owner, full: true);
        (owner.Followers ??= []).Add(companion.Id);
        // The first companion sets the stance to Guarding if none is set. An existing stance is
        // kept.
        if (owner.Stance == CompanionStance.None) owner.Stance = CompanionStance.Guarding;

        Emit(SimEventKind.Spawned, owner.Id, companion.Id);
        MarkGridsStale(false, true);
        return companion;
    }

    private static void ForgetFollower(Entity owner, int id)
    {
        // Owners without companions have no set at all, so there is nothing to remove.
        if (owner.Followers is null) return;
        owner.Followers.Remove(id);
        if (owner.Followers.Count == 0)
        {
            // Emptying the set resets it to null together with the stance and the commanded
            // target. Elsewhere a null Followers is what means "no companions".
            owner.Followers = null;
            owner.Stance = CompanionStance.None;
            owner.CommandTargetId = 0;
        }
    }

    private void DismissAll(Entity owner)
    {
        if (owner.Followers is null) return;
        // The ids are copied before removing, because each removal changes Followers while it
        // would still be iterated.
        var ids = new List<int>(owner.Followers.Count);
        foreach (var id in owner.Followers) ids.Add(id);
        foreach (var id in ids)
            if (_entities.TryGetValue(id, out var companion)) RemoveEntity(companion);
    }

    // After every phase that may queue summons or dismissals.
    private void FlushCompanions()
    {
        // Dismissals run before summons, so a dismiss and a summon from the same phase leave only
        // the new companion. Summons for owners that have died or left are dropped.
        if (_dismissQueue.Count == 0 && _summonQueue.Count == 0) return;
        foreach (var id in _dismissQueue)
            if (_entities.TryGetValue(id, out var owner)) DismissAll(owner);
        _dismissQueue.Clear();
        foreach (var (id, def) in _summonQueue)
            if (_entities.TryGetValue(id, out var owner) && !owner.IsDead) CreateCompanion(owner, def);
        _summonQueue.Clear();
        MarkGridsStale(false, true);
    }

    // A dead one after a while; a living one when its time is up or its owner is gone or dead.
    private bool CompanionExpired(Entity companion)
    {
        // A dead companion expires 1200 ticks after it died.
        if (companion.IsDead) return Now - companion.DiedTick >= 1200;
        var timeUp = companion.LifetimeEndsTick > 0 && Now >= companion.LifetimeEndsTick;
        // A missing owner counts the same as a dead one.
        var ownerGone = OwnerOf(companion) is not { IsDead: false };
        return timeUp || ownerGone;
    }

    private (int EntityId, string? Rejection) SpawnCompanion(SpawnCompanionCommand command)
    {
        if (!TryGetPlayerOrReject(command.OwnerId, out var owner, out var rejection))
            return (command.OwnerId, rejection);
        // Dead owners are rejected here even when the player lookup accepts them.
        if (owner.IsDead) return (owner.Id, $"Entity {owner.Id} is dead.");
        if (Content.FindCompanion(command.CompanionId) is not { } def)
            return (0, $"No companion '{command.CompanionId}'.");
        return (CreateCompanion(owner, def).Id, null);
    }

    private (int EntityId, string? Rejection) DismissCompanions(DismissCompanionsCommand command)
    {
        if (!TryGetPlayerOrReject(command.OwnerId, out var owner, out var rejection))
            return (command.OwnerId, rejection);
        // Dismissing what is not there is rejected rather than quietly accepted.
        if (owner.Followers is null) return (owner.Id, $"Player {owner.Id} has no companions.");
        DismissAll(owner);
        return (owner.Id, null);
    }

    private AbilityFailure? CheckCompanion(Entity user, AbilityDef ability)
    {
        foreach (var effect in ability.Effects)
        {
            switch (effect)
            {
                case SummonCompanionEffect summon:
                    if (Content.FindCompanion(summon.CompanionId) is null) return AbilityFailure.NotKnown;
                    // Summoning stays blocked until LostUntilTick has passed.
                    if (Now < user.LostUntilTick) return AbilityFailure.NotReady;
                    break;

                case DismissCompanionEffect or CompanionCommandEffect:
                    // An owner without companions has nothing to dismiss or command.
                    if (user.Followers is null) return AbilityFailure.NoTarget;
                    break;
            }
        }
        return null;
    }

    // The first of the user's companions that is dead for a revive, or alive otherwise,
    // within range and sight.
    private AbilityFailure? CheckOwnCompanion(Entity user, AbilityDef ability, out Entity? target)
    {
        target = null;
        var revives = false;
        foreach (var effect in ability.Effects)
            revives |= effect is ReviveCompanionEffect;

        Entity? companion = null;
        if (user.Followers is not null)
        {
            // Followers are visited in ascending id order, so the oldest match is taken. Only that
            // one is checked for range and sight, and later companions are not tried.
            foreach (var id in user.Followers)
            {
                if (_entities.TryGetValue(id, out var candidate) && candidate.IsDead == revives)
                {
                    companion = candidate;
                    break;
                }
            }
        }

        if (companion is null) return AbilityFailure.NoTarget;
        // Squared distances are compared, so no square root is needed.
        if (GroundDistanceSquared(user.Position, companion.Position) > Square(ability.Range)) return AbilityFailure.OutOfRange;
        if (!InSight(user, companion)) return AbilityFailure.NotInLineOfSight;
        target = companion;
        return null;
    }

    private void ApplyCompanionEffect(Entity user, AbilityEffect effect, Entity? target)
    {
        // Only players carry companions, so effects from other users are ignored.
        if (user.Kind != EntityKind.Player) return;

        switch (effect)
        {
            case SummonCompanionEffect summon:
                // Queued rather than created at once, so the roster doesn't change while a pass is
                // walking it. The companion appears at the next flush.
                if (Content.FindCompanion(summon.CompanionId) is { } def) _summonQueue.Add((user.Id, def));
                return;

            case DismissCompanionEffect:
                _dismissQueue.Add(user.Id);
                return;

            case CompanionCommandEffect command when user.Followers is not null:
                switch (command.Command)
                {
                    case CompanionCommandKind.Attack:
                        // An explicit target other than the user wins. Otherwise the user's
                        // current target is used, if it is alive. The order stands only if the
                        // user may attack the victim.
                        var victim = target != user ? target : TryGetLiving(user.TargetId, out var targeted) ? targeted : null;
                        if (victim is not null && CanAttack(user, victim)) user.CommandTargetId = victim.Id;
                        return;

                    case CompanionCommandKind.Recall:
                        user.CommandTargetId = 0;
                        user.Stance = CompanionStance.Guarding;
                        return;

                    case CompanionCommandKind.SetStance:
                        // A request for no stance is ignored, so a stance, once set, can't be
                        // cleared this way.
                        if (command.Stance != CompanionStance.None)
                        {
                            user.CommandTargetId = 0;
                            user.Stance = command.Stance;
                        }
                        return;
                }
                return;
        }
    }

    private void ReviveCompanion(Entity owner, Entity companion, int percent)
    {
        // Only a dead companion owned by this owner can be revived.
        if (!companion.IsDead || companion.OwnerId != owner.Id) return;

        companion.IsDead = false;
        // Revives at a percent of the maximum, at least 1: a maximum of 200 at 25 percent gives
        // 50, and 0 percent still gives 1.
        companion.Health = Math.Clamp(Percent(companion.Combat.MaxHealth, percent), 1, companion.Combat.MaxHealth);
        companion.State = MobState.Idle;
        companion.RespawnTicksLeft = 0;
        companion.DiedTick = 0;
        companion.TargetId = 0;
        companion.SwingTicksLeft = 0;
        companion.Velocity = Vector3.Zero;
        companion.CooldownEnds = null;
        // Combat timers, cooldowns and the target are all reset, so the companion starts again
        // from idle.
        companion.GcdEndsTick = 0;
        MarkGridsStale(false, true);
        Emit(SimEventKind.Raised, owner.Id, companion.Id, companion.Health);
    }

    private void UpdateCompanion(Entity companion)
    {
        // Velocity is cleared each tick before any early return, so a dead or ownerless companion
        // doesn't keep drifting.
        companion.Velocity = Vector3.Zero;
        if (companion.IsDead || OwnerOf(companion) is not { IsDead: false } owner) return;

        var def = companion.Companion!;

        // Too far from its owner: it is brought back beside him rather than walked.
        if (GroundDistanceSquared(companion.Position, owner.Position) > Square(def.LeashDistance))
        {
            // The target is dropped on a teleport, so the companion does not pull a fight back
            // with it.
            companion.Position = OnGround(CompanionSpot(owner));
            companion.TargetId = 0;
            companion.State = MobState.Idle;
            SnapToGround(companion);
            Emit(SimEventKind.Teleported, 0, companion.Id);
            return;
        }

        var target = ChooseCompanionTarget(companion, owner, def);
        if (target is null)
        {
            Follow(companion, owner, def);
            return;
        }

        // A holding companion may still move, but only toward a target its owner commanded.
        Engage(companion, target, owner.Stance != CompanionStance.Holding || owner.CommandTargetId == target.Id);
    }

    // A commanded target first, then what the stance allows: a holding companion only
    // answers what attacks it, a hunting one takes its owner's target, and a guarding one
    // takes its owner's duel opponent or the nearest mob after either of them.
    private Entity? ChooseCompanionTarget(Entity companion, Entity owner, CompanionDef def)
    {
        // Every leash check below is measured from the owner, not from the companion.
        var leash2 = Square(def.LeashDistance);

        if (owner.CommandTargetId != 0)
        {
            if (TryGetLiving(owner.CommandTargetId, out var commanded)
                && commanded.State != MobState.Evading
                && CanAttack(companion, commanded)
                && GroundDistanceSquared(owner.Position, commanded.Position) <= leash2)
                return commanded;
            // A commanded target that is no longer valid is cleared, so it isn't checked again on
            // later ticks.
            owner.CommandTargetId = 0;
        }

        switch (owner.Stance)
        {
            case CompanionStance.Hunting:
                // A hunting companion has no fallback: if the owner's target isn't valid, it just
                // follows.
                return TryGetLiving(owner.TargetId, out var hunted)
                    && hunted.State != MobState.Evading
                    && CanAttack(companion, hunted)
                    && GroundDistanceSquared(owner.Position, hunted.Position) <= leash2
                        ? hunted
                        : null;

            case CompanionStance.Holding:
                // Holding looks only at mobs attacking the companion itself, within its own attack
                // range.
                return NearestAttackerInReach(companion);
        }

        // Any other stance guards: first the owner's duel opponent, then its current target if
        // that still threatens, then the threatening mob nearest the owner.
        if (InDuelFight(owner) && _duels.TryGetValue(owner.DuelId, out var duel)
            && TryGetLiving(duel.OpponentOf(owner.Id), out var opponent) && CanAttack(companion, opponent))
            return opponent;

        if (TryGetLiving(companion.TargetId, out var current) && Threatens(companion, owner, current, leash2))
            return current;

        Entity? nearest = null;
        var nearestDistance = 0f;
        foreach (var mob in _mobs)
        {
            if (!Threatens(companion, owner, mob, leash2)) continue;
            var distance = GroundDistanceSquared(owner.Position, mob.Position);
            // Ties keep the mob found first, because the comparison is strict.
            if (nearest is null || distance < nearestDistance)
            {
                nearest = mob;
                nearestDistance = distance;
            }
        }
        return nearest;
    }

    // A living, hostile mob fighting the owner or the companion, within the leash.
    private bool Threatens(Entity companion, Entity owner, Entity mob, float leash2)
        => mob.Kind == EntityKind.Mob && !mob.IsCompanion && !mob.IsDead
            && mob.State is MobState.Chasing or MobState.Attacking
            && (mob.TargetId == owner.Id || mob.TargetId == companion.Id)
            && CanAttack(companion, mob)
            && GroundDistanceSquared(owner.Position, mob.Position) <= leash2;

    private Entity? NearestAttackerInReach(Entity companion)
    {
        Entity? nearest = null;
        var nearestDistance = 0f;
        var reach2 = Square(companion.Combat.AttackRange);
        foreach (var mob in _mobs)
        {
            if (mob.IsCompanion || mob.IsDead || mob.State is not (MobState.Chasing or MobState.Attacking)) continue;
            if (mob.TargetId != companion.Id || !CanAttack(companion, mob)) continue;
            var distance = GroundDistanceSquared(companion.Position, mob.Position);
            // Distance here is measured from the companion, not from its owner.
            if (distance > reach2) continue;
            if (nearest is null || distance < nearestDistance)
            {
                nearest = mob;
                nearestDistance = distance;
            }
        }
        return nearest;
    }

    private void Engage(Entity companion, Entity target, bool canMove)
    {
        companion.TargetId = target.Id;
        FaceToward(companion, target.Position);
        // A mob ability used this tick takes the place of moving or swinging.
        if (TryMobAbility(companion, target)) return;

        var range = companion.Combat.AttackRange;
        var inRange = GroundDistanceSquared(companion.Position, target.Position) <= Square(range);
        if (inRange && InSight(companion, target))
        {
            companion.State = MobState.Attacking;
            return;
        }

        companion.State = MobState.Chasing;
        // A rooted companion, or one not allowed to move, stays in Chasing where it stands.
        if (!canMove || companion.Rooted) return;

        // In range but out of sight, it closes all the way in.
        MoveToward(companion, target.Position, inRange ? 0f : range * ChaseStopFraction);
        // Checked again after the move, so a companion that closed in this tick starts attacking
        // at once.
        if (GroundDistanceSquared(companion.Position, target.Position) <= Square(range) && InSight(companion, target))
            companion.State = MobState.Attacking;
    }

    private void Follow(Entity companion, Entity owner, CompanionDef def)
    {
        companion.TargetId = 0;
        companion.State = MobState.Idle;
        // Holding companions stay put. The others move only once beyond FollowDistance and stop at
        // half of it, so a distance of 4 makes one that is 6 away close to 2.
        if (!companion.Rooted && owner.Stance != CompanionStance.Holding
            && GroundDistanceSquared(companion.Position, owner.Position) > Square(def.FollowDistance))
            MoveToward(companion, owner.Position, def.FollowDistance * 0.5f);
    }
}
