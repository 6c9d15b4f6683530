/*
 * Runs the combat side of each simulation step: folding an entity's auras into totals, ticking
 * periodic auras, healing and damage, death, corpses and respawns, mob behaviour, auto-attack
 * swings and GM commands. Damage flows through ApplyDamage, which calls Kill at zero health. Kill
 * sets RespawnTicksLeft, and UpdateRespawns counts it down until Respawn or a lingering corpse.
 * The scratch list _detaching is shared by UpdateCorpses and UpdateRespawns, and each clears it
 * before use. Every event is stamped with the next tick, and the spatial grids are rebuilt only
 * after MarkGridsStale clears their ready flags.
 */
using System.Numerics;

namespace Renvevik.Sim;

public sealed partial class Simulation
{
    // Helpful and harmful auras are summed apart, then put together.
    internal static AuraTotals SumAuras(List<Aura>? auras)
    {
        // Both sides start at all zeros. Because harmful stat, damage-dealt and healing values
        // combine with Math.Min against that zero, only harmful values below zero change those
        // totals.
        var helpful = default(AuraTotals);
        var harmful = default(AuraTotals);
        // A null list yields all-zero totals.
        if (auras != null)
        {
            foreach (var aura in auras)
            {
                if (aura.Harmful)
                {
                    AddStrongest(ref harmful, aura);
                }
                else
                {
                    AddUp(ref helpful, aura);
                }
            }
        }
        // Most fields add the two sides, e.g. helpful Brawn +10 and harmful Brawn -25 give -15.
        // Slow and Reflect take the larger side instead.
        return new AuraTotals
        {
            Brawn = helpful.Brawn + harmful.Brawn,
            Grace = helpful.Grace + harmful.Grace,
            Heart = helpful.Heart + harmful.Heart,
            Wits = helpful.Wits + harmful.Wits,
            MaxHealth = helpful.MaxHealth + harmful.MaxHealth,
            DamageTaken = helpful.DamageTaken + harmful.DamageTaken,
            DamageReduction = helpful.DamageTaken,
            DamageDealt = helpful.DamageDealt + harmful.DamageDealt,
            HealingTaken = helpful.HealingTaken + harmful.HealingTaken,
            Slow = Math.Max(helpful.Slow, harmful.Slow),
            Stuns = helpful.Stuns + harmful.Stuns,
            Incapacitates = helpful.Incapacitates + harmful.Incapacitates,
            Silences = helpful.Silences + harmful.Silences,
            Roots = helpful.Roots + harmful.Roots,
            ControlImmunities = helpful.ControlImmunities + harmful.ControlImmunities,
            Reflect = Math.Max(helpful.Reflect, harmful.Reflect),
            CheatDeaths = helpful.CheatDeaths + harmful.CheatDeaths,
            SpellReflects = helpful.SpellReflects + harmful.SpellReflects,
        };
    }

    // A helpful aura: stats add up, the best damage change wins.
    private static void AddUp(ref AuraTotals t, Aura a)
    {
        switch (a.Kind)
        {
            case AuraKind.StatPercent:
                // Helpful stat percents sum, so Grace +10 and Grace +15 give +25.
                ForStats(ref t, a, (current, percent) => current + percent);
                break;
            case AuraKind.DamageTakenPercent:
                // Lower damage taken is better, so the most negative percent wins: -10 and -30
                // give -30.
                t.DamageTaken = Math.Min(t.DamageTaken, a.Percent);
                break;
            case AuraKind.DamageDealtPercent:
                t.DamageDealt = Math.Max(t.DamageDealt, a.Percent);
                break;
            case AuraKind.HealingTakenPercent:
                // Helpful healing changes stack by addition, unlike the harmful side, which keeps
                // only the lowest.
                t.HealingTaken += a.Percent;
                break;
            case AuraKind.Slow:
                t.Slow = Math.Max(t.Slow, a.Percent);
                break;
            case AuraKind.Stun:
                t.Stuns++;
                break;
            case AuraKind.Incapacitate:
                t.Incapacitates++;
                break;
            case AuraKind.Silence:
                t.Silences++;
                break;
            default:
                // Control, reflect and cheat-death kinds are counted the same way for helpful and
                // harmful auras.
                CountDefensive(ref t, a);
                break;
        }
    }

    // A harmful aura: only the strongest of each kind counts.
    private static void AddStrongest(ref AuraTotals t, Aura a)
    {
        switch (a.Kind)
        {
            case AuraKind.StatPercent:
                // Math.Min keeps the most negative harmful percent per stat rather than summing:
                // -10 and -25 on Brawn give -25.
                ForStats(ref t, a, Math.Min);
                break;
            case AuraKind.DamageTakenPercent:
                // Higher damage taken hurts more, so the largest harmful percent wins: +20 and +35
                // give +35.
                t.DamageTaken = Math.Max(t.DamageTaken, a.Percent);
                break;
            case AuraKind.DamageDealtPercent:
                t.DamageDealt = Math.Min(t.DamageDealt, a.Percent);
                break;
            case AuraKind.HealingTakenPercent:
                t.HealingTaken = Math.Min(t.HealingTaken, a.Percent);
                break;
            case AuraKind.Slow:
                t.Slow = Math.Max(t.Slow, a.Percent);
                break;
            case AuraKind.Stun:
                t.Stuns++;
                break;
            case AuraKind.Incapacitate:
                t.Incapacitates++;
                break;
            case AuraKind.Silence:
                t.Silences++;
                break;
            default:
                CountDefensive(ref t, a);
                break;
        }
    }

    /// <summary>
    /// Each control or cheat-death aura adds one to its count, so overlapping stuns or roots add
    /// up. Reflect keeps the largest percent. Kinds not listed here, such as the over-time kinds,
    /// add nothing to the totals.
    /// </summary>
    private static void CountDefensive(ref AuraTotals t, Aura a)
    {
        switch (a.Kind)
        {
            case AuraKind.Root:
                t.Roots++;
                break;
            case AuraKind.ControlImmune:
                t.ControlImmunities++;
                break;
            case AuraKind.Reflect:
                t.Reflect = Math.Max(t.Reflect, a.Percent);
                break;
            case AuraKind.CheatDeath:
                t.CheatDeaths++;
                break;
            case AuraKind.SpellReflect:
                t.SpellReflects++;
                break;
        }
    }

    /// <summary>
    /// Applies combine to the stat the aura names. AuraStat.All covers the four attributes but
    /// leaves MaxHealth alone.
    /// </summary>
    private static void ForStats(ref AuraTotals t, Aura a, Func<int, int, int> combine)
    {
        switch (a.Stat)
        {
            case AuraStat.Brawn:
                t.Brawn = combine(t.Brawn, a.Percent);
                break;
            case AuraStat.Grace:
                t.Grace = combine(t.Grace, a.Percent);
                break;
            case AuraStat.Heart:
                t.Heart = combine(t.Heart, a.Percent);
                break;
            case AuraStat.Wits:
                t.Wits = combine(t.Wits, a.Percent);
                break;
            case AuraStat.MaxHealth:
                t.MaxHealth = combine(t.MaxHealth, a.Percent);
                break;
            case AuraStat.All:
                t.Brawn = combine(t.Brawn, a.Percent);
                t.Grace = combine(t.Grace, a.Percent);
                t.Heart = combine(t.Heart, a.Percent);
                t.Wits = combine(t.Wits, a.Percent);
                break;
        }
    }

    /// <summary>
    /// The index advances only when the current aura stays, because RemoveAura shifts the next aura
    /// into the same slot. The list is re-read after each tick because the tick's effects can
    /// replace or edit it.
    /// </summary>
    private void UpdateAuras(Entity e)
    {
        var auras = e.Auras;
        for (var index = 0; auras != null && index < auras.Count;)
        {
            var aura = auras[index];
            // A periodic aura fires when (Now - StartTick + 1) is a multiple of PeriodTicks. With
            // StartTick 100 and period 3 it fires at Now 102, 105 and 108, until TicksDone reaches
            // TicksTotal.
            if (aura.PeriodTicks > 0 && aura.TicksDone < aura.TicksTotal
                && (Now - aura.StartTick + 1) % aura.PeriodTicks == 0)
            {
                aura.TicksDone++;
                var amount = aura.AmountOfTick(aura.TicksDone);
                // The source may have left the world, and then it is null. A damage tick then
                // deals nothing, while heals and resource gains still apply.
                Entity? source = _entities.TryGetValue(aura.SourceId, out var found) ? found : null;
                if (aura.Kind == AuraKind.DamageOverTime && !e.IsDead)
                {
                    DealAuraDamage(source, e, amount, aura.Ability);
                }
                else if (aura.Kind == AuraKind.HealOverTime && !e.IsDead)
                {
                    Heal(source, e, amount, aura.Ability);
                }
                else if (aura.Kind == AuraKind.ResourceOverTime && !e.IsDead)
                {
                    GainResource(e, amount);
                }
                // The entity died from this tick. Kill has already stripped its auras, so the loop
                // stops instead of touching the list.
                if (e.IsDead)
                {
                    return;
                }
                // Finds the aura again by reference if the list object, its length or the slot
                // changed during the tick.
                if (!ReferenceEquals(e.Auras, auras) || index >= auras.Count || !ReferenceEquals(auras[index], aura))
                {
                    // the tick changed the list (cheat death used up the last one, or a handler applied or dropped one)
                    auras = e.Auras;
                    var again = auras?.IndexOf(aura) ?? -1;
                    if (again < 0)
                    {
                        // The aura is gone. The loop goes on at the same index on the current
                        // list, which now holds whatever followed.
                        continue;
                    }
                    index = again;
                }
            }
            // Checked after the periodic tick, so the last tick lands before removal. An aura with
            // EndsTick T is removed in the step where Now is T - 1.
            if (Now + 1 >= aura.EndsTick)
            {
                RemoveAura(e, index);
            }
            else
            {
                index++;
            }
        }
    }

    /// <summary>
    /// The passive percent is applied first, then the aura total, e.g. 100 with +20 and -50 gives
    /// 120 and then 60. The result is clamped to the missing health, and a negative amount heals 0.
    /// The Healed event is sent even when 0 was healed, but threat is added only for a positive
    /// heal with a source.
    /// </summary>
    private void Heal(Entity? source, Entity target, int amount, int ability)
    {
        PvpHelp(source, target);
        amount = WithPercent(amount, target.Passives.HealingReceived);
        amount = WithPercent(amount, target.Totals.HealingTaken);
        // no overheal: clipped here
        var healed = Math.Clamp(target.Combat.MaxHealth - target.Health, 0, Math.Max(0, amount));
        target.Health += healed;
        Emit(SimEventKind.Healed, source?.Id ?? 0, target.Id, healed,
            ability: ability);
        if (source != null && healed > 0)
        {
            AddHealThreat(source, target, healed);
        }
    }

    private void DealAuraDamage(Entity? source, Entity victim, int damage, int ability)
    {
        // A periodic damage aura whose source is gone deals no damage.
        if (source == null)
        {
            return;
        }
        LandDamage(source, victim, damage, SimEventFlags.None, ability, 0, false);
    }

    // Death drops every aura but the shaken one.
    private void AurasOnDeath(Entity victim)
    {
        // The list is re-read each pass because RemoveAura can change it. The index advances only
        // past the aura keyed -1, which ApplyShaken creates.
        var i = 0;
        while (victim.Auras != null && i < victim.Auras.Count)
        {
            if (victim.Auras[i].Key == -1)
            {
                i++; // the shaken aura outlives the death
                continue;
            }
            RemoveAura(victim, i);
        }
    }

    // Lowers every stat by ShakenPercent for the given time.
    private void ApplyShaken(Entity player, int ticks)
    {
        // A zero or negative duration applies nothing.
        if (ticks <= 0)
        {
            return;
        }
        // Key -1 is what AurasOnDeath looks for to spare this aura. As a harmful StatPercent aura
        // on all four attributes, it is combined by Math.Min with other harmful stat auras rather
        // than added to them.
        var aura = new Aura
        {
            Key = -1,
            Kind = AuraKind.StatPercent, Stat = AuraStat.All,
            Percent = ShakenPercent, Harmful = true,
        };
        PutAura(player, aura, ticks, false);
    }

    // Scales a value by a percent change, never below zero.
    private static int WithPercent(int value, int percent)
    {
        // Uses long so value * (100 + percent) cannot overflow int before dividing. Division
        // truncates, so 7 at +50% gives 10, and -100% or lower gives 0.
        return percent == 0 ? value : Math.Max(0, (int)((long)value * (100 + percent) / 100));
    }

    // Counts down the dead. A mob corpse that still holds loot lingers, and a fresh copy
    // spawns at its home in its place.
    private void UpdateRespawns()
    {
        // UpdateCorpses runs first and uses _detaching itself, so the list is cleared again here
        // before reuse.
        UpdateCorpses();
        _detaching.Clear();
        // Mobs to detach are collected here and handled after the loop, because Add would change
        // _entities while it is being enumerated.
        foreach (var entity in _entities.Values)
        {
            // Lingering corpses and companions are skipped; corpses are handled in UpdateCorpses.
            if (entity.IsDead && !entity.Lingering && !entity.IsCompanion)
            {
                if (entity.ReleaseTicksLeft > 0)
                {
                    entity.ReleaseTicksLeft--;
                }
                if (entity.RaiseFromId != 0 && Now >= entity.RaiseEndsTick)
                {
                    ClearRaiseOffer(entity);
                }
                if (--entity.RespawnTicksLeft <= 0)
                {
                    // A mob corpse with loot is not reset. It stays as a lingering corpse, and a
                    // new entity takes over its spawn slot.
                    if (entity.Kind == EntityKind.Mob && entity.Loot is { Count: > 0 })
                    {
                        _detaching.Add(entity);
                    }
                    else
                    {
                        Respawn(entity);
                    }
                }
            }
        }
        foreach (var entity in _detaching)
        {
            entity.Lingering = true;
            // RespawnTicksLeft is set to 0 and Lingering to true so this corpse is never counted
            // down or respawned again.
            entity.RespawnTicksLeft = 0;
            // The fresh mob is built from the corpse's definition at its Home and takes over the
            // corpse's SpawnIndex.
            var fresh = new Entity(_nextEntityId++, EntityKind.Mob, entity.Mob!.MoveSpeed, entity.Mob.Combat, entity.Home, entity.Mob)
            {
                SpawnIndex = entity.SpawnIndex,
            };
            // The corpse gives up the spawn slot so only the fresh copy claims it.
            entity.SpawnIndex = -1;
            SnapToGround(fresh);
            Add(fresh);
            if (fresh.SpawnIndex >= 0)
            {
                // Points the spawn slot at the new entity id.
                _spawnEntities[fresh.SpawnIndex] = fresh.Id;
            }
            Emit(SimEventKind.Spawned, 0, fresh.Id);
        }
    }

    // Removes expired companions and lingering corpses that are empty. Loot on a corpse
    // older than CorpseMaxTicks is cleared.
    private void UpdateCorpses()
    {
        // Removal is deferred to a second loop so _mobs is not changed while it is enumerated.
        _detaching.Clear();
        foreach (var entity in _mobs)
        {
            if (entity.IsCompanion)
            {
                if (CompanionExpired(entity))
                {
                    _detaching.Add(entity);
                }
                continue;
            }
            if (!entity.IsDead)
            {
                continue;
            }
            var sinceDied = Now - entity.DiedTick;
            // Loot is cleared first, so a lingering corpse past CorpseMaxTicks is also removed in
            // this same step.
            if (sinceDied >= Content.Progression.CorpseMaxTicks)
            {
                ClearLoot(entity);
            }
            // Non-lingering dead mobs only lose old loot here; their respawn is counted in
            // UpdateRespawns.
            if (entity.Lingering && sinceDied >= Content.Progression.CorpseMinTicks
                && entity.Loot is not { Count: > 0 })
            {
                _detaching.Add(entity);
            }
        }
        foreach (var entity in _detaching)
        {
            RemoveEntity(entity);
        }
    }

    // Back at full health: a player at its respawn point, a mob at home, untagged and without threat or loot.
    // A player that did not die in PvP comes back shaken.
    private void Respawn(Entity e)
    {
        // Players return to RespawnPoint, which Kill set to a spirit point, and mobs return to
        // Home. SnapToGround then sets the height.
        e.IsDead = false;
        e.RespawnTicksLeft = 0;
        e.Health = e.Combat.MaxHealth;
        e.Position = e.Kind == EntityKind.Player ? e.RespawnPoint : e.Home;
        e.CombatTicksLeft = 0;
        e.Credit?.Clear();
        e.Velocity = Vector3.Zero;
        SnapToGround(e);
        e.SwingTicksLeft = 0;
        e.Resource = StartResource(e);
        e.ReleaseTicksLeft = 0;
        ClearRaiseOffer(e);
        // Only mobs lose cooldowns, GCD, facing, threat and loot, and go back to Idle.
        if (e.Kind == EntityKind.Mob)
        {
            e.CooldownEnds = null;
            e.GcdEndsTick = 0;
            e.Facing = 0f;
            e.State = MobState.Idle;
            ForgetThreat(e);
            ClearLoot(e);
        }
        Emit(SimEventKind.Respawned, 0, e.Id);
        if (e.Kind == EntityKind.Player)
        {
            // Shaken is applied after the Respawned event. PvpDeath is reset so it covers only one
            // death.
            if (!e.PvpDeath)
            {
                ApplyShaken(e, ShakenTicks);
            }
            e.PvpDeath = false;
        }
    }

    // One step of a mob.
    private void UpdateMob(Entity mob)
    {
        // Checks run in order: unable to act, then casting, then companion behaviour, then the
        // state machine. An earlier match ends the step.
        if (mob.CantAct)
        {
            mob.Velocity = Vector3.Zero;
            return;
        }
        if (mob.IsCasting)
        {
            mob.Velocity = Vector3.Zero;
            // A cast finishes once its end tick is reached. Until then the mob stands still and
            // keeps facing a living target other than itself.
            if (Now >= mob.CastEndTick)
            {
                FinishCast(mob);
            }
            else if (TryGetLiving(mob.CastTargetId, out var target) && !ReferenceEquals(target, mob))
            {
                FaceToward(mob, target.Position);
            }
            return;
        }
        if (mob.IsCompanion)
        {
            UpdateCompanion(mob);
            return;
        }
        switch (mob.State)
        {
            case MobState.Idle:
                var foundId = FindAggroTarget(mob);
                if (foundId == 0)
                {
                    mob.Velocity = Vector3.Zero;
                    break;
                }
                // A newly found target gets a seed of ThreatPerPoint so the threat list holds it,
                // and the mob starts pursuing in the same step.
                StartFighting(mob, foundId);
                AddThreat(mob, _entities[foundId], ThreatPerPoint);
                Pursue(mob);
                break;
            case MobState.Chasing:
            case MobState.Attacking:
                Pursue(mob);
                break;
            case MobState.Evading:
                ReturnHome(mob);
                break;
            default:
                mob.Velocity = Vector3.Zero;
                break;
        }
    }

    // Straight from the grid when there are no obstacles and the mob has no faction, else a
    // scan over the candidates in aggro range: nearest attackable one in sight, ties to the lower id.
    private int FindAggroTarget(Entity mob)
    {
        // FindAggroTarget returns a player id, or 0 when no player qualifies. Distances are
        // measured on the ground plane only.
        var grid = GridOf(EntityKind.Player);
        if (_motion.Obstacles.Count == 0 && mob.Faction == 0)
        {
            // The fast path asks the grid directly, with no faction or sight checks.
            return grid.Nearest(mob.Position, mob.Mob!.AggroRadius);
        }
        _aggroCandidates.Clear();
        grid.Within(mob.Position, mob.Mob!.AggroRadius, _aggroCandidates);
        Entity? best = null;
        var bestDistance = 0f;
        foreach (var player in _aggroCandidates)
        {
            var distance = GroundDistanceSquared(mob.Position, player.Position);
            // The cheap distance test comes first, and the attackability and sight checks run only
            // for a closer candidate or a tie with a lower id.
            if (best == null || distance < bestDistance || (distance == bestDistance && player.Id < best.Id))
            {
                if (mob.Faction == 0 || CanAttack(mob, player))
                {
                    if (InSight(mob, player))
                    {
                        best = player;
                        bestDistance = distance;
                    }
                }
            }
        }
        return best?.Id ?? 0;
    }

    // Read-side grids, rebuilt on first use and after an edit.
    private SpatialGrid GridOf(EntityKind kind)
    {
        // The player grid is built from all entities filtered by kind, and the mob grid from
        // _mobs. Each is rebuilt at most once until MarkGridsStale clears its flag.
        if (kind == EntityKind.Player)
        {
            if (!_playerGridReady)
            {
                _playerGrid.Build(_entities.Values, EntityKind.Player);
                _playerGridReady = true;
            }
            return _playerGrid;
        }
        if (!_mobGridReady)
        {
            _mobGrid.Build(_mobs, EntityKind.Mob);
            _mobGridReady = true;
        }
        return _mobGrid;
    }

    // Every place that edits a player marks the player grids, every place that edits a mob
    // marks the mob grids.
    private void MarkGridsStale(bool players, bool mobs)
    {
        if (players)
        {
            _playerGridReady = false;
        }
        if (mobs)
        {
            _mobGridReady = false;
        }
    }

    private void StartFighting(Entity mob, int targetId)
    {
        // Chasing is set before the Aggro event. The caller adds threat and pursues.
        mob.State = MobState.Chasing;
        mob.TargetId = targetId;
        Emit(SimEventKind.Aggro, mob.Id, targetId);
    }

    // Close enough to hit, an ability picked in it included. Everything else runs forward.
    private void Pursue(Entity mob)
    {
        // Only mobs with a faction prune their threat list of entities they may no longer attack.
        if (mob.Faction != 0)
        {
            ForgetUnattackable(mob);
        }
        // The mob evades if the threat list yields no target, the target is dead or gone, or the
        // mob is more than LeashDistance from Home on the ground. The leash test compares squares,
        // so a leash of 30 triggers past 900.
        if (!UpdateThreatTarget(mob) || !TryGetLiving(mob.TargetId, out var target)
            || GroundDistanceSquared(mob.Position, mob.Home) > Square(mob.Mob!.LeashDistance))
        {
            StartEvading(mob);
            ReturnHome(mob);
            return;
        }
        var reach = mob.Combat.AttackRange;
        FaceToward(mob, target.Position);
        // Abilities are tried before melee. Starting a cast or using an ability holds the mob
        // still for this step.
        if (TryMobAbility(mob, target))
        {
            mob.Velocity = Vector3.Zero;
            return;
        }
        var inReach = GroundDistanceSquared(mob.Position, target.Position) <= Square(reach);
        if (inReach && InSight(mob, target))
        {
            mob.State = MobState.Attacking;
            mob.Velocity = Vector3.Zero;
            return;
        }
        // A target in reach but out of sight keeps the mob Chasing.
        mob.State = MobState.Chasing;
        if (mob.Rooted)
        {
            mob.Velocity = Vector3.Zero; // rooted: faces, fights, chases nothing
            return;
        }
        // Out of reach, it stops at reach * ChaseStopFraction. In reach but out of sight, the stop
        // distance is 0, so it keeps closing in to regain sight.
        MoveToward(mob, target.Position, inReach ? 0f : reach * ChaseStopFraction);

        // Re-checked after moving so the mob can switch to Attacking in the same step it arrives.
        if (GroundDistanceSquared(mob.Position, target.Position) <= Square(reach) && InSight(mob, target))
        {
            mob.State = MobState.Attacking;
        }
    }

    // In the mob's list order, first usable one wins. Castable ones start a cast; others fire now.
    // GCD checked once.
    private bool TryMobAbility(Entity mob, Entity target)
    {
        var abilities = mob.Mob!.Abilities;
        // Silence or an active GCD blocks all abilities before any is looked at.
        if (abilities.Count == 0 || mob.IsSilenced || Now < mob.GcdEndsTick)
        {
            return false;
        }
        foreach (var name in abilities)
        {
            var number = Content.AbilityNumber(name);
            if (Content.AbilityByNumber(number) is not { } def)
            {
                continue; // content didn't load it; never crash the world over it
            }
            var ready = mob.CooldownEnds;
            // The cooldown array is indexed by ability number, and a number past its end counts as
            // ready.
            if (ready != null && number < ready.Length && Now < ready[number])
            {
                continue;
            }
            Entity? cast;
            if (def.Target == AbilityTarget.Self)
            {
                // A self-target ability is skipped while the mob already carries that ability's
                // aura from itself, so it is not recast.
                if (FindAura(mob, number, mob.Id).HasValue)
                {
                    continue;
                }
                cast = mob;
            }
            else if (def.Target == AbilityTarget.Enemy
                && GroundDistanceSquared(mob.Position, target.Position) <= Square(def.Range)
                && InSight(mob, target))
            {
                cast = target;
            }
            else
            {
                continue;
            }
            if (def.CastTicks > 0)
            {
                StartCast(mob, number, 1, def, cast, def.CastTicks);
            }
            else
            {
                Use(mob, def, number, cast, true);
            }
            return true;
        }
        return false;
    }

    // Drops from the threat list everyone living the mob may no longer attack.
    private void ForgetUnattackable(Entity mob)
    {
        var threat = mob.Threat;
        // Walks backward so Remove does not skip the entry after each removed one. Unknown or dead
        // ids are left alone.
        for (var index = (threat?.Count ?? 0) - 1; index >= 0; index--)
        {
            if (_entities.TryGetValue(threat!.IdAt(index), out var known) && !known.IsDead && !CanAttack(mob, known))
            {
                threat.Remove(known.Id);
                // A taunt from an entity just dropped ends with it.
                if (mob.TauntedBy == known.Id)
                {
                    mob.TauntedBy = 0;
                    mob.TauntEndsTick = 0;
                }
            }
        }
        if (TryGetLiving(mob.TargetId, out var target) && !CanAttack(mob, target))
        {
            mob.TargetId = 0; // the empty list then answers "no target"
        }
    }

    private void StartEvading(Entity mob)
    {
        // The cast stops first, and the EvadeStarted event still carries the old TargetId before
        // it is cleared.
        StopCast(mob, 0, AbilityFailure.Interrupted);
        Emit(SimEventKind.EvadeStarted, mob.Id, mob.TargetId);
        mob.State = MobState.Evading;
        mob.TargetId = 0;
        mob.Credit?.Clear();
        ForgetThreat(mob);
        // Threat, credit and auras are all dropped, so the mob returns home clean.
        ClearAuras(mob);
    }

    // Runs home; arriving heals it to full and ends the evade.
    private void ReturnHome(Entity mob)
    {
        MoveToward(mob, mob.Home, 0f);
        // Arrival means within 0.1 on the ground (0.01 squared). The mob is then snapped exactly
        // onto Home and healed to full.
        if (GroundDistanceSquared(mob.Position, mob.Home) <= Square(0.1f))
        {
            mob.Position = mob.Home;
            mob.Health = mob.Combat.MaxHealth;
            mob.State = MobState.Idle;
            Emit(SimEventKind.EvadeEnded, mob.Id, 0);
        }
    }

    private void UpdateSwing(Entity e)
    {
        if (e.IsDead)
        {
            return;
        }
        // The swing timer counts down even while the entity cannot act, casting or being moved,
        // but it swings only at zero.
        if (e.SwingTicksLeft > 0)
        {
            e.SwingTicksLeft--;
        }
        if (e.SwingTicksLeft > 0 || e.CantAct || e.IsCasting || e.InForcedMotion
            || !TryGetSwingTarget(e, out var target))
        {
            return;
        }
        // A target outside the front arc costs no swing and leaves the timer at zero, so the swing
        // is tried again every step.
        if (!FacingRule.InFront(e.Position, e.Facing, target.Position))
        {
            // a player is told once, until a swing lands in front again
            if (e.Kind == EntityKind.Player && !e.ToldBehind)
            {
                e.ToldBehind = true;
                Fail(e, 0, AbilityFailure.NotInFront);
            }
            return;
        }
        // The timer resets before the evade check, so a swing at an evading mob uses up the timer
        // but deals no damage.
        e.ToldBehind = false;
        e.SwingTicksLeft = e.Combat.SwingTimerTicks;
        if (target.State == MobState.Evading)
        {
            Emit(SimEventKind.Evade, e.Id, target.Id);
            return;
        }
        // The roll passes DamageMax + 1 as the upper bound, and the AutoAttack passive then scales
        // it: a roll of 20 at +10% gives 22.
        var damage = WithPercent(Rng.NextInt(e.Combat.DamageMin, e.Combat.DamageMax + 1), e.Passives.AutoAttack);
        DealDamage(e, target, damage, 0, 0, melee: true);
        GainResource(e, e.ResourceDef?.PerAutoAttackHit ?? 0);
    }

    // The player: is the chase still on (AutoAttacking), target living and enemy, in reach and in sight.
    // A mob: attacking, target living and enemy, in reach and in sight.
    private bool TryGetSwingTarget(Entity e, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Entity? target)
    {
        // Players swing while the AutoAttacking flag is set, and mobs swing only in the Attacking
        // state. Both need a living, attackable target in reach and in sight.
        var attacking = e.Kind == EntityKind.Player ? e.AutoAttacking : e.State == MobState.Attacking;
        if (attacking && TryGetLiving(e.TargetId, out target)
            && CanAttack(e, target)
            && GroundDistanceSquared(e.Position, target.Position) <= Square(e.Combat.AttackRange)
            && InSight(e, target))
        {
            return true;
        }
        target = null;
        return false;
    }

    // Single choke point for direct and periodic harm. A fatal blow is clipped to one health
    // point if the victim still holds a cheat death aura.
    private void ApplyDamage(Entity attacker, Entity victim, int damage,
        SimEventFlags flags = SimEventFlags.None, int ability = 0)
    {
        var actor = ActorOf(attacker);
        // DuelDamage may change the amount and reports whether it landed on a duelist. That case
        // skips the cheat-death clip below.
        damage = DuelDamage(actor, victim, damage, out var landedOnDuelist);
        // duels are protected by their own rule
        if (!landedOnDuelist && damage >= victim.Health && victim.Health > 0 && victim.Totals.CheatDeaths > 0)
        {
            // Totals.CheatDeaths is a fast pre-check, and the aura itself is then looked up and
            // spent. With 40 health and a blow of 100, damage becomes 39, absorbed is 61, and the
            // victim keeps 1.
            var shield = FindAuraOfKind(victim, AuraKind.CheatDeath);
            if (shield != null)
            {
                var absorbed = damage - (victim.Health - 1);
                damage = victim.Health - 1;
                RemoveAura(victim, victim.Auras!.IndexOf(shield));
                Emit(SimEventKind.CheatedDeath, attacker.Id, victim.Id, absorbed,
                    ability: shield.Key);
            }
        }
        // a reflected blow does not count as harm for PvP
        if ((flags & SimEventFlags.Reflected) == 0)
        {
            PvpHarm(attacker, victim);
        }
        // Health never goes below zero. The Hit event carries the damage after any cheat-death
        // clip.
        victim.Health = Math.Max(0, victim.Health - damage);
        Emit(SimEventKind.Hit, attacker.Id, victim.Id, damage, flags, ability);
        MarkCombat(attacker, victim);
        GainResource(victim, victim.ResourceDef?.PerHitTaken ?? 0);
        // an idle wild mob fights back
        if (victim.Kind == EntityKind.Mob && !victim.IsCompanion && victim.State == MobState.Idle)
        {
            StartFighting(victim, attacker.Id);
        }
        if (landedOnDuelist)
        {
            AfterDuelHit(actor, victim);
        }
        // Kill runs last, after the hit event, combat marking and any duel handling.
        if (victim.Health == 0)
        {
            Kill(victim, attacker.Id);
        }
    }

    // Puts the victim down: combat state cleared, a player sent toward its spirit point, a
    // mob's kill credited, its loot rolled and its threat forgotten.
    private void Kill(Entity victim, int killerId)
    {
        StopCast(victim, 0, AbilityFailure.Interrupted);
        EndDash(victim, ForcedMotionEnd.Stopped);
        victim.IsDead = true;
        victim.Health = 0;
        victim.Velocity = new Vector3(0f, victim.Velocity.Y, 0f); // keeps falling if it was in the air
        victim.Moving = false;
        victim.TargetId = 0;
        victim.AutoAttacking = false;
        victim.SwingTicksLeft = 0;
        // Players get the longer of RespawnTicks and AutoReturnTicks before an automatic return,
        // with ReleaseTicksLeft counting RespawnTicks on its own.
        victim.RespawnTicksLeft = victim.Combat.RespawnTicks;
        victim.CombatTicksLeft = 0;
        ClearRaiseOffer(victim);
        if (victim.Kind == EntityKind.Player)
        {
            victim.ReleaseTicksLeft = victim.Combat.RespawnTicks;
            victim.RespawnTicksLeft = Math.Max(victim.Combat.RespawnTicks, Content.Player.AutoReturnTicks);
        }
        victim.ToldBehind = false;
        victim.Resource = StartResource(victim);
        victim.RadianceNumber = 0;
        if (victim.Kind == EntityKind.Mob)
        {
            victim.State = MobState.Dead;
            victim.DiedTick = Now;
        }
        else
        {
            // The spirit point is chosen from the ground position where the player fell.
            victim.RespawnPoint = SpiritPointFor(victim, new GroundPoint(victim.Position.X, victim.Position.Z));
            victim.PvpDeath = IsPvpKill(victim, killerId);
        }
        Emit(SimEventKind.Died, killerId, victim.Id);
        AurasOnDeath(victim);
        DuelistGone(victim, DuelEndReason.Died); // a killed duelist loses the duel
        if (victim.Kind == EntityKind.Mob)
        {
            // XP, quest credit and loot need a killer id, a mob without a faction and not a
            // companion, so a GM kill with id 0 awards nothing.
            if (killerId != 0 && victim.Faction == 0 && !victim.IsCompanion)
            {
                AwardKillXp(victim);
                CreditQuestKills(victim); // before RollLoot
                RollLoot(victim); // to the credited players only, before credit is dropped
            }
            // Credit is cleared only after RollLoot has used it.
            victim.Credit?.Clear();
            ForgetThreat(victim);
        }
        foreach (var entity in _entities.Values)
        {
            // Only living players targeting the victim stop auto-attacking. Mobs drop the victim
            // through threat instead.
            if (!entity.IsDead && entity.TargetId == victim.Id && entity.Kind == EntityKind.Player)
            {
                entity.AutoAttacking = false; // its target is dead
            }
        }
        if (victim.Kind == EntityKind.Player || victim.IsCompanion)
        {
            // Players and companions are removed from every threat list so mobs stop chasing a
            // corpse.
            DropFromThreat(victim.Id);
        }
        if (victim.Followers != null)
        {
            // The owner dies: their companions are dismissed later, not while the kill still runs.
            _dismissQueue.Add(victim.Id);
        }
        else if (victim.IsCompanion)
        {
            var owner = OwnerOf(victim);
            if (owner != null)
            {
                // The owner of a dead companion records the tick until which it counts as lost.
                owner.LostUntilTick = Now + victim.Companion!.LostWaitTicks;
            }
        }
    }

    // At most SpeedOf(e) * Dt toward the point, stopping stopDistance short of it.
    private void MoveToward(Entity e, Vector3 destination, float stopDistance)
    {
        // Moves on the ground plane. The step is the smaller of SpeedOf(e) * Dt and distance -
        // stopDistance: at speed 5 and Dt 0.1 the cap is 0.5, but at distance 2.2 with stop 2 the
        // step is 0.2.
        var toTarget = new Vector2(destination.X - e.Position.X, destination.Z - e.Position.Z);
        var distance = toTarget.Length();
        var step = MathF.Min(SpeedOf(e) * Dt, distance - stopDistance);
        // Already within the stop distance, which includes standing on the destination, the entity
        // holds still and keeps its facing. This also avoids dividing by a zero distance.
        if (step <= 0f)
        {
            e.Velocity = Vector3.Zero;
            return;
        }
        var direction = toTarget / distance;
        e.Facing = InputQuantizer.YawFromDirection(direction);
        MoveTo(e, e.Position.X + direction.X * step, e.Position.Z + direction.Y * step);
        SnapToGround(e);
    }

    // Standing on the spot leaves the facing alone.
    private static void FaceToward(Entity e, Vector3 point)
    {
        var toward = new Vector2(point.X - e.Position.X, point.Z - e.Position.Z);
        // Below this tiny squared length the direction is undefined, so the facing stays as it
        // was.
        if (toward.LengthSquared() > 1e-8f)
        {
            e.Facing = InputQuantizer.YawFromDirection(toward);
        }
    }

    private bool TryGetLiving(int id, out Entity entity)
    {
        // Id 0 never resolves, so a cleared TargetId always reads as no target.
        if (id != 0 && _entities.TryGetValue(id, out entity!) && !entity.IsDead)
        {
            return true;
        }
        entity = null!;
        return false;
    }

    private void Emit(SimEventKind kind, int sourceId, int targetId, int amount = 0,
        SimEventFlags flags = SimEventFlags.None, int ability = 0, int item = 0,
        ItemReason reason = ItemReason.None, int quest = 0)
    {
        // Events are stamped Tick + 1 because they belong to the tick being produced.
        _events.Add(new SimEvent(Tick + 1, kind, sourceId, targetId, amount, flags, ability,
            Item: item, Reason: reason, Quest: quest));
    }

    /// <summary>
    /// Ignores height and skips the square root, so callers compare it against Square of a range.
    /// </summary>
    internal static float GroundDistanceSquared(Vector3 a, Vector3 b)
    {
        var dx = a.X - b.X;
        var dz = a.Z - b.Z;
        return dx * dx + dz * dz;
    }

    private static float Square(float value)
    {
        return value * value;
    }

    // Results of the GM/dev commands, one per command.
    public IReadOnlyList<SimCommandResult> CommandResults => _commandResults;

    // Applies GM/dev commands; their results and events land on the next tick.
    private void ApplyCommands(IReadOnlyList<SimCommand> commands)
    {
        // A null command throws and stops the remaining commands. Results for earlier commands are
        // already recorded.
        for (var index = 0; index < commands.Count; index++)
        {
            var command = commands[index]
                ?? throw new ArgumentException($"Command {index} is null.", nameof(commands));
            // Each handler returns an entity id and an error message that is null on success. An
            // unknown command type gives id 0 and an error.
            var (entityId, errorMessage) = command switch
            {
                SpawnMobCommand spawn => SpawnMob(spawn),
                KillCommand kill => KillNow(kill.EntityId),
                HealCommand heal => Heal(heal.EntityId),
                TeleportCommand teleport => Teleport(teleport),
                SetLevelCommand set => SetLevel(set),
                GiveXpCommand give => GiveXp(give),
                GiveItemCommand give => GiveItem(give),
                GiveMoneyCommand money => GiveMoney(money),
                TeachAllCommand teach => TeachAll(teach),
                SetFactionCommand faction => SetFaction(faction),
                SetRealmTypeCommand realmType => SetRealmType(realmType),
                SpawnCompanionCommand companion => SpawnCompanion(companion),
                DismissCompanionsCommand dismiss => DismissCompanions(dismiss),
                _ => (0, "Unknown command type " + command.GetType().Name + "."),
            };
            // The result keeps the command's position in the input list along with the command
            // itself.
            _commandResults.Add(new SimCommandResult(Tick + 1, index, command, entityId, errorMessage));
        }
    }

    private (int entityId, string? errorMessage) SpawnMob(SpawnMobCommand command)
    {
        var def = Content.FindMob(command.MobId);
        if (def == null)
        {
            return (0, "No mob '" + command.MobId + "'.");
        }
        // Companion kinds are rejected here because they need an owner and go through
        // SpawnCompanion.
        if (def.IsCompanion)
        {
            return (0, "'" + command.MobId + "' is a companion kind, not a wild mob (use SpawnCompanion).");
        }
        if (!InsideZone(command.Position))
        {
            return (0, OutsideZone(command.Position));
        }
        // The position is placed on the ground before the entity is created.
        var entity = new Entity(_nextEntityId++, EntityKind.Mob, def.MoveSpeed, def.Combat, OnGround(command.Position), def);
        Add(entity);
        Emit(SimEventKind.Spawned, 0, entity.Id);
        return (entity.Id, null);
    }

    private (int entityId, string? errorMessage) KillNow(int id)
    {
        if (!TryGetLivingOrReject(id, out var entity, out var error))
        {
            return (id, error);
        }
        // Passing killer id 0 means Kill awards no XP, quest credit or loot.
        Kill(entity, 0);
        return (id, null);
    }

    private (int entityId, string? errorMessage) Heal(int id)
    {
        if (!TryGetLivingOrReject(id, out var entity, out var error))
        {
            return (id, error);
        }
        // A GM heal skips healing modifiers, threat and PvP rules, and reports the health
        // restored.
        var healed = entity.Combat.MaxHealth - entity.Health;
        entity.Health = entity.Combat.MaxHealth;
        Emit(SimEventKind.Healed, 0, entity.Id, healed);
        return (id, null);
    }

    private (int entityId, string? errorMessage) Teleport(TeleportCommand command)
    {
        if (!TryGetLivingOrReject(command.EntityId, out var entity, out var error))
        {
            return (command.EntityId, error);
        }
        if (!InsideZone(command.Position))
        {
            return (command.EntityId, OutsideZone(command.Position));
        }
        // Ends a dash before the move so forced motion does not carry on from the old spot.
        EndDash(entity, ForcedMotionEnd.Stopped); // a charge is travel: teleporting ends it
        // Only X and Z come from the command, and SnapToGround sets the height afterwards.
        entity.Position.X = command.Position.X;
        entity.Position.Z = command.Position.Z;
        entity.Velocity = default;
        SnapToGround(entity);
        Emit(SimEventKind.Teleported, 0, entity.Id);
        return (entity.Id, null);
    }
}
