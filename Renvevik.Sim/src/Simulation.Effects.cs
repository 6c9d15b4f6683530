/*
 * Applies an ability's effects to the bodies it reaches and settles the combat rules around them:
 * area target picking, the damage path, aura placement and removal, and who may attack or help
 * whom. ApplyEffects picks the targets first, then walks the effects in list order. Hostile
 * per-target effects go either through DealDamage into LandDamage and ApplyDamage, or through
 * PutAura. Reusable scratch lists (_useTargets with its parallel _useEvaded and _useLanded, and
 * _areaCandidates) are cleared at the start of each use. Every aura change, whether made through
 * PutAura or RemoveAura, ends in RecomputeTotals, which re-derives a player's stats when a stat
 * total moves.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Renvevik.Sim;

public sealed partial class Simulation
{
    /// <summary>
    /// Applies one use of an ability. numbers lends its stats in place of the user's. mirrored
    /// marks a turned-back use: its damage carries the Reflected flag, and it triggers no companion
    /// effects and no PvP harm. arrival pins the use to the single target and skips companion
    /// effects and target lockouts.
    /// </summary>
    private void ApplyEffects(
        Entity player,
        AbilityDef ability,
        int number,
        Entity target,
        IReadOnlyList<AbilityEffect> effects,
        int extra,
        bool arrival,
        Entity? numbers = null,
        bool mirrored = false)
    {
        // Decided once from the ability's target type. In the per-target switch this sends helpful
        // effects to the friendly cases and everything else down the hostile branch.
        bool hostile = ability.Target == AbilityTarget.Enemy;
        Entity stats = numbers ?? player;
        var flags = mirrored ? SimEventFlags.Reflected : SimEventFlags.None;
        // Summed over the whole list before anything runs, so every damage effect gets the same
        // extra threat whatever its position. For example, two ExtraThreat effects of 10 and 15
        // give 25 to each hit.
        var extraThreat = 0;
        foreach (AbilityEffect general in effects)
        {
            if (general is ExtraThreatEffect threat)
            {
                extraThreat += threat.Percent;
            }
        }

        // The three lists are parallel by index and reused between calls, so they must be emptied
        // before this use fills them.
        _useTargets.Clear();
        _useEvaded.Clear();
        _useLanded.Clear();
        // Without an area, or on arrival, only the given target is used, even if it is dead; dead
        // targets are then skipped per effect further down.
        if (!arrival && ability.Area is { } area)
        {
            PickArea(player, ability, area, target, _useTargets);
        }
        else
        {
            _useTargets.Add(target);
        }

        // One evaded flag and one landed flag per target, both starting false.
        for (var i = 0; i < _useTargets.Count; i++)
        {
            _useEvaded.Add(false);
            _useLanded.Add(false);
        }

        // Effects run in list order, and each per-target effect runs over all targets before the
        // next effect starts.
        foreach (AbilityEffect general in effects)
        {
            switch (general)
            {
                // Resource gain and dashes act once, on the user, not per target.
                case GainResourceEffect gain:
                    GainResource(player, gain.Amount);
                    break;

                case MoveEffect move:
                    StartDash(player, ability, number, move, target);
                    break;

                case SummonCompanionEffect:
                case DismissCompanionEffect:
                case CompanionCommandEffect:
                    // One thing wherever it lands - an arrival summon with no one home would be two companions.
                    if (!arrival && !mirrored)
                    {
                        ApplyCompanionEffect(player, general, target);
                    }
                    break;

                case RadianceEffect:
                    // Only a player body records the ability number.
                    if (player.Kind == EntityKind.Player)
                    {
                        player.RadianceNumber = number;
                    }
                    break;

                case AreaEffect or ExtraThreatEffect:
                    break; // the category, not what it deals; the area is picked above

                default:
                    // Runs this one effect against each picked target in turn.
                    for (var targetIndex = 0; targetIndex < _useTargets.Count; targetIndex++)
                    {
                        Entity hit = _useTargets[targetIndex];
                        switch (general)
                        {
                            // Revive and raise come before the dead check below, since they are
                            // the only effects that act on the dead.
                            case ReviveCompanionEffect revive:
                                ReviveCompanion(player, hit, revive.HealthPercent);
                                break;

                            case RaiseEffect raise:
                                if (hit.IsDead)
                                {
                                    // Asked first, so a refusal spends nothing.
                                    OfferRaise(player, hit, raise.HealthPercent);
                                }
                                break;

                            // Every case after this point skips a dead target.
                            case var _ when hit.IsDead:
                                break;

                            // The cases guarded by !hostile are the only ones that act on a
                            // helpful ability.
                            case ApplyAuraEffect aura when !hostile:
                                PvpHelp(player, hit);
                                ApplyAuraEffect(player, hit, aura, number, false, ability);
                                break;

                            case HealEffect heal when !hostile:
                                // The heal rolls between Min and Max, adds the wits share taken
                                // from the user's own stats (not numbers), then applies the
                                // ability's heal percent.
                                Heal(
                                    player,
                                    hit,
                                    WithPercent(
                                        Rng.NextInt(heal.Min, heal.Max + 1) + WitsBonus(player, heal.WitsPercent),
                                        ability.HealPercent),
                                    number);
                                break;

                            case CleanseEffect when !hostile:
                                PvpHelp(player, hit);
                                Cleanse(player, hit);
                                break;

                            case ScaleThreatEffect scale when !hostile:
                                ScaleThreat(hit, scale.Percent);
                                break;

                            // Any other effect on a helpful ability does nothing.
                            case var _ when !hostile:
                                break;

                            default:
                                // An evading target takes nothing, and it raises only one Evade
                                // event per use however many hostile effects follow. Its landed
                                // flag is never set here, so it also does not start fighting after
                                // the loop.
                                if (hit.State == MobState.Evading)
                                {
                                    if (!_useEvaded[targetIndex])
                                    {
                                        Emit(SimEventKind.Evade, player.Id, hit.Id, 0, SimEventFlags.None, number, 0, ItemReason.None, 0);
                                        _useEvaded[targetIndex] = true;
                                    }
                                    break;
                                }

                                // A shove passes over what can't feel it, and only counts as landing where it would have worked anyway.
                                bool landed = general is not InterruptEffect || hit.IsCasting;
                                // OR-ed across effects, so a single effect that lands is enough
                                // for the aggro step after the loop.
                                _useLanded[targetIndex] |= landed;

                                // A mirrored use does no PvP harm bookkeeping.
                                if (landed && !mirrored)
                                {
                                    PvpHarm(player, hit);
                                }
                                switch (general)
                                {
                                    // The weapon roll, taken from the stats body, is scaled by
                                    // MultiplierPercent over InCombatTicks, then gets Bonus plus
                                    // BonusPerExtra for each extra. For example, extra 2 with
                                    // BonusPerExtra 5 adds 10. The ability's DamagePercent is
                                    // applied last, and the melee flag is passed so melee
                                    // reflection can apply.
                                    case WeaponDamageEffect scaled:
                                        DealDamage(player, hit, WithPercent(
                                                WeaponRoll(stats) * scaled.MultiplierPercent / InCombatTicks + scaled.Bonus + (extra * scaled.BonusPerExtra),
                                                ability.DamagePercent), number, extraThreat, stats, ability.IsMelee, flags);
                                        break;

                                    case FlatDamageEffect flat:
                                        // Flat damage is never passed as melee, so it is never
                                        // reflected back.
                                        DealDamage(player, hit, WithPercent(Rng.NextInt(flat.Min, flat.Max + 1) + WitsBonus(stats, flat.WitsPercent), ability.DamagePercent), number, extraThreat, stats, flags: flags);
                                        break;

                                    case InterruptEffect shove:
                                        // Only a caster is interrupted. It then takes a Silence
                                        // for LockoutTicks, keyed by this ability, so a repeat by
                                        // the same user replaces it rather than stacking.
                                        if (hit.IsCasting)
                                        {
                                            StopCast(hit, player.Id, AbilityFailure.Interrupted);
                                            PutAura(hit, new Aura
                                            {
                                                Key = number,
                                                Ability = number,
                                                SourceId = player.Id,
                                                Kind = AuraKind.Silence,
                                                Harmful = true,
                                            }, shove.LockoutTicks, false);
                                        }
                                        break;

                                    case IncapacitateEffect incapacitate:
                                        // Harmful auras here are keyed by the ability number.
                                        // PutAura replaces only the same key from the same source,
                                        // so different casters stack their own copies.
                                        PutAura(hit, new Aura
                                        {
                                            Key = number,
                                            Ability = number,
                                            SourceId = player.Id,
                                            Kind = AuraKind.Incapacitate,
                                            Harmful = true,
                                        }, incapacitate.Ticks, false);
                                        break;

                                    case DispelEffect:
                                        Dispel(player, hit);
                                        break;

                                    case DetonateEffect detonate:
                                        // The ability id of the damage over time to burn is turned
                                        // into its number before the lookup.
                                        Detonate(player, hit, Content.AbilityNumber(detonate.AbilityId), number);
                                        break;

                                    case StunEffect stun:
                                        PutAura(hit, new Aura
                                        {
                                            Key = number,
                                            Ability = number,
                                            SourceId = player.Id,
                                            Kind = AuraKind.Stun,
                                            Harmful = true,
                                        }, stun.Ticks, false);
                                        break;

                                    case SlowEffect slow:
                                        PutAura(hit, new Aura
                                        {
                                            Key = number,
                                            Ability = number,
                                            SourceId = player.Id,
                                            Kind = AuraKind.Slow,
                                            Percent = slow.Percent,
                                            Harmful = true,
                                        }, slow.Ticks, false);
                                        break;

                                    case RootEffect root:
                                        PutAura(hit, new Aura
                                        {
                                            Key = number,
                                            Ability = number,
                                            SourceId = player.Id,
                                            Kind = AuraKind.Root,
                                            Harmful = true,
                                        }, root.Ticks, false);
                                        break;

                                    case ApplyAuraEffect auraOnHostile:
                                        ApplyAuraEffect(player, hit, auraOnHostile, number, true, ability, stats);
                                        break;

                                    case TauntEffect taunt:
                                        // Mobs remember, a player remembers nothing - so there's nothing to pull.
                                        if (hit.Kind == EntityKind.Mob)
                                        {
                                            Taunt(player, hit, taunt.Ticks, number);
                                        }
                                        break;
                                }
                                break;
                        }
                    }
                    break;
            }
        }

        // Lockouts go on every picked target, including ones that evaded or on which nothing
        // landed.
        if (!arrival && ability.TargetLockoutTicks > 0)
        {
            for (var i = 0; i < _useTargets.Count; i++)
            {
                PutLockout(player, _useTargets[i], ability, number);
            }
        }

        // Only players and companions pull mobs into a fight by using hostile abilities.
        if (hostile && (player.Kind == EntityKind.Player || player.IsCompanion))
        {
            for (var i = 0; i < _useTargets.Count; i++)
            {
                Entity took = _useTargets[i];

                // Wakes only idle, living, non-companion mobs on which at least one effect landed,
                // and seeds their threat with ThreatPerPoint toward the user.
                if (_useLanded[i] && took.Kind == EntityKind.Mob && took is { IsCompanion: false, State: MobState.Idle } && !took.IsDead)
                {
                    StartFighting(took, player.Id);
                    AddThreat(took, player, ThreatPerPoint);
                }
            }
        }
    }

    /// <summary>
    /// Fills into with up to MaxTargets bodies, nearest to the center first. Candidates come from
    /// the grid of the side being targeted: a hostile player searches mobs, a hostile mob searches
    /// players, and a helpful user searches its own kind.
    /// </summary>
    private void PickArea(Entity player, AbilityDef ability, AreaEffect area, Entity target, List<Entity> into)
    {
        Vector3 center = area.Shape == AreaShape.CircleAtTarget ? target.Position : player.Position;
        var hostile = ability.Target == AbilityTarget.Enemy;

        _areaCandidates.Clear();
        GridOf(hostile ? (player.Kind == EntityKind.Player ? EntityKind.Mob : EntityKind.Player) : player.Kind)
            .Within(center, area.Radius, _areaCandidates);

        // A hostile mob also searches the mob grid while companions exist; CanAttack below drops
        // the plain mobs this brings in.
        if (hostile && player.Kind == EntityKind.Mob && _companionCount > 0)
        {
            GridOf(EntityKind.Mob).Within(center, area.Radius, _areaCandidates);
        }

        // A player with a faction also searches other players; otherwise a live duel opponent
        // inside the radius is the only player added.
        if (hostile && player.Kind == EntityKind.Player && player.Faction != 0)
        {
            GridOf(EntityKind.Player).Within(center, area.Radius, _areaCandidates);
        }
        else if (hostile && player.DuelId != 0
            && _duels.TryGetValue(player.DuelId, out Duel? duel) && duel.Phase == DuelPhase.Fighting)
        {
            // The other corner of the duel.
            Entity? opponent = _entities[duel.OpponentOf(player.Id)];
            if (opponent is not null && !opponent.IsDead
                && GroundDistanceSquared(center, opponent.Position) <= Square(area.Radius))
            {
                _areaCandidates.Add(opponent);
            }
        }

        // Filters back to front so RemoveAt never skips the next candidate.
        for (var i = _areaCandidates.Count - 1; i >= 0; i--)
        {
            Entity candidate = _areaCandidates[i];
            // For a helpful ability, non-player users keep every candidate, while players keep
            // only those CanHelp allows. The cone is measured from the user's position and facing
            // even when the circle is centered on the target; line of sight is checked from the
            // center.
            var keep = (hostile ? CanAttack(player, candidate) : player.Kind != EntityKind.Player || CanHelp(player, candidate))
                && (area.Shape != AreaShape.FrontCone
                    || AreaRules.InCone(player.Position, player.Facing, area.AngleDegrees, _areaCandidates[i].Position))
                && InSight(center, _areaCandidates[i].Position);
            if (!keep)
            {
                _areaCandidates.RemoveAt(i);
            }
        }

        // Ties in distance break by Id, so equal distances pick the same bodies every run. For
        // example, with MaxTargets 3 and five candidates, the three nearest are kept.
        _areaCandidates.Sort((a, b) =>
        {
            var byDistance = GroundDistanceSquared(center, a.Position).CompareTo(GroundDistanceSquared(center, b.Position));
            return byDistance == 0 ? a.Id.CompareTo(b.Id) : byDistance;
        });

        for (var i = 0; i < _areaCandidates.Count && i < area.MaxTargets; i++)
        {
            into.Add(_areaCandidates[i]);
        }
    }

    /// <summary>
    /// Returns Wits times percent over InCombatTicks in integer arithmetic, so the fraction is
    /// truncated; a zero percent short-circuits to 0.
    /// </summary>
    private static int WitsBonus(Entity user, int percent) =>
        percent == 0 ? 0 : user.Stats.Wits * percent / InCombatTicks;

    private void Dispel(Entity user, Entity target)
    {
        // Removes only the newest helpful aura, and emits Dispelled with its key before the
        // removal's own AuraRemoved.
        Aura? aura = NewestHelpful(target);
        if (aura is not null)
        {
            Emit(SimEventKind.Dispelled, user.Id, target.Id, 0, SimEventFlags.None, aura.Key, 0, ItemReason.None, 0);
            RemoveAura(target, target.Auras!.IndexOf(aura));
        }
    }

    /// <summary>Burns off the user's damage over time on the target and deals what it had left at once.</summary>
    private void Detonate(Entity user, Entity target, int burn, int ability)
    {
        // Needs an aura keyed by the burn number, placed by this user, and of the damage-over-time
        // kind. Otherwise it returns with nothing removed.
        if (burn <= 0 || FindAura(target, burn, user.Id) is not { } index
            || target.Auras![index].Kind != AuraKind.DamageOverTime)
        {
            // Nothing to burn, nothing spent.
            return;
        }

        var left = target.Auras[index].AmountLeft;
        // The aura is removed before the damage lands, and the damage goes straight to LandDamage,
        // so it skips the crit roll and the DamageDealt scaling.
        RemoveAura(target, index);
        if (left > 0)
        {
            LandDamage(user, target, left, SimEventFlags.None, ability);
        }
    }

    private void Fail(Entity player, int number, AbilityFailure why) =>
        Emit(SimEventKind.AbilityFailed, 0, player.Id, (byte)why, SimEventFlags.None, number, 0, ItemReason.None, 0);

    private int WeaponRoll(Entity e) => Rng.NextInt(e.Combat.DamageMin, e.Combat.DamageMax + 1);

    private void DealDamage(Entity attacker, Entity victim, int damage, int ability, int extraThreatPercent,
        Entity? numbers = null, bool melee = false, SimEventFlags flags = SimEventFlags.None)
    {
        // Crit chance and DamageDealt come from numbers when given, otherwise from the attacker.
        Entity half = numbers ?? attacker;
        var crit = half.Class is not null ? Content.Progression.Stats.CritTenths(half.Stats) + half.Passives.CritTenths : 0;
        // Crit chance is counted in tenths against a roll below 1000, and only classed bodies can
        // crit. A crit multiplies by 3/2 in integers, so 41 becomes 61.
        if (crit > 0 && Rng.NextInt(0, 1000) < crit)
        {
            damage = damage * 3 / 2;
            flags |= SimEventFlags.Crit;
        }

        // Negative damage is floored at 0 before the DamageDealt percent is applied.
        LandDamage(attacker, victim, WithPercent(Math.Max(0, damage), half.Totals.DamageDealt), flags, ability, extraThreatPercent, melee);
    }

    /// <summary>What a hostile hit does once it's decided: a living bag loses it and the last blow fells it.</summary>
    private void LandDamage(Entity attacker, Entity victim, int damage, SimEventFlags flags, int ability,
        int extraThreatPercent = 0, bool melee = false)
    {
        // A blow that is neither reflected nor redirected is original. Only original blows get PvP
        // scaling, a protector share and melee reflection, which keeps redirects and reflections
        // from chaining.
        var original = (flags & (SimEventFlags.Reflected | SimEventFlags.Redirected)) == SimEventFlags.None;

        // A companion's PvP damage to a player - first, so both halves of the blow are the lighter one.
        if (original && attacker.IsCompanion && victim.Kind == EntityKind.Player)
        {
            damage = Percent(damage, attacker.Companion!.PvpDamagePercent);
        }

        // A share of the blow goes to the protector, if there is one.
        var redirect = 0;
        // The protector's share is split off before guard and vulnerability. It is then landed
        // separately at the end as a Redirected blow, which runs through the protector's own
        // guard, vulnerability and shields.
        Entity? protector = original ? ProtectorOf(attacker, victim, out redirect) : null;
        var shared = protector is null ? 0 : (int)(damage * (long)redirect / ThreatPerPoint);
        damage -= shared;

        // The flat cut of the victim's guard.
        damage = Content.Progression.Stats.AfterGuard(damage, victim.Guard, attacker.Level);

        var vulnerable = victim.Totals.DamageTaken;
        // While the victim casts an ability with a CastDamageTakenPercent, the term
        // min(DamageReduction, cast percent) minus DamageReduction is added. With DamageReduction
        // 30 and a cast percent of 10 that adds -20; when DamageReduction is at or below the cast
        // percent it adds 0.
        if (victim.IsCasting && Content.AbilityByNumber(victim.CastAbility) is { } cast
            && cast.CastDamageTakenPercent != 0)
        {
            vulnerable += Math.Min(victim.Totals.DamageReduction, cast.CastDamageTakenPercent)
                - victim.Totals.DamageReduction;
        }

        damage = WithPercent(damage, vulnerable);

        // Threat is counted before shields, so a fully absorbed blow still builds threat, raised
        // by extraThreatPercent.
        AddThreat(victim, attacker, damage * ThreatPerPoint * (InCombatTicks + extraThreatPercent) / ThreatPerPoint);
        // Any positive blow breaks incapacitates, even one the shields then soak completely.
        if (damage > 0)
        {
            BreakIncapacitates(victim);
        }

        int absorbed = Absorb(victim, damage);
        if (absorbed > 0)
        {
            flags |= SimEventFlags.Absorbed;
        }

        // What is left after shields; this is the amount that reaches ApplyDamage and the base for
        // reflection.
        int overkill = damage - absorbed;

        // What the bearer turns back - off the wound, never off a ward. Melee only, so ranged pressure stays free.
        var reflect = original && melee && !attacker.IsCompanion && overkill > 0 && victim.Totals.Reflect > 0
            ? StrongestReflect(victim)
            : null;
        // Computed in long before dividing by ThreatPerPoint, so large blows do not overflow.
        var hurt = reflect is null ? 0 : (int)((long)overkill * reflect.Percent / ThreatPerPoint);

        ApplyDamage(attacker, victim, overkill, flags, ability);
        // Nothing is reflected when this blow killed the victim.
        if (hurt > 0 && !victim.IsDead)
        {
            ReflectDamage(victim, attacker, hurt, reflect!.Key);
        }

        if (shared > 0)
        {
            // Passes the flags with Redirected added, so this second pass cannot redirect again.
            LandDamage(attacker, protector!, shared, flags | SimEventFlags.Redirected, ability, extraThreatPercent);
        }
    }

    /// <summary>The living caster of the newest redirect on the victim that takes a share of the blow, and that share; never within range of a duel fight.</summary>
    private Entity? ProtectorOf(Entity attacker, Entity victim, out int percent)
    {
        // Picks the Redirect aura with the latest StartTick; on equal ticks the first in list
        // order stays.
        percent = 0;
        Aura? best = null;
        if (victim.Auras is not null)
        {
            foreach (Aura aura in victim.Auras)
            {
                if (aura.Kind == AuraKind.Redirect && (best is null || aura.StartTick > best.StartTick))
                {
                    best = aura;
                }
            }
        }

        // Rejected when the share is not positive, the caster is gone or dead, the caster is the
        // attacker or the victim, or the caster is more than 30 from the victim on the ground
        // (compared squared). It is also rejected inside a duel fight, or when a companion
        // attacker may not attack the caster.
        if (best is null || best.Percent <= 0
            || !TryGetLiving(best.SourceId, out Entity? bearer)
            || ReferenceEquals(bearer, attacker) || ReferenceEquals(bearer, victim)
            || GroundDistanceSquared(bearer.Position, victim.Position) > Square(30f)
            || AreFightingOpponents(ActorOf(attacker), victim) || InDuelFight(bearer)
            || (attacker.IsCompanion && !CanAttack(attacker, bearer)))
        {
            return null;
        }

        percent = best.Percent;
        return bearer;
    }

    /// <summary>The strongest reflection on this body; only ever one bites.</summary>
    private static Aura? StrongestReflect(Entity bearer)
    {
        Aura? best = null;
        // Auras is dereferenced without a null check; in this file it is only called after
        // Totals.Reflect > 0. Equal percents keep the earlier aura.
        foreach (Aura aura in bearer.Auras!)
        {
            if (aura.Kind == AuraKind.Reflect && (best is null || aura.Percent > best.Percent))
            {
                best = aura;
            }
        }

        return best;
    }

    private void ReflectDamage(Entity bearer, Entity attacker, int amount, int ability)
    {
        if (attacker.IsDead)
        {
            return;
        }

        // The reflected amount goes straight to ApplyDamage, so it skips guard, shields and crit,
        // and it adds threat on the attacker toward the bearer.
        AddThreat(attacker, bearer, amount * ThreatPerPoint);
        ApplyDamage(bearer, attacker, amount, SimEventFlags.Reflected, ability);
    }

    /// <summary>Soaks a blow off the shields in list order and returns how much they took.</summary>
    private int Absorb(Entity victim, int damage)
    {
        var soaked = 0;
        var index = 0;
        // Shields are drained in list order, which PutAura keeps sorted by key and source. For
        // example, with shields of 30 and 50 and a blow of 60, the first gives 30 and is removed,
        // the second gives 30 and keeps 20, and 60 is returned.
        while (victim.Auras is not null && index < victim.Auras.Count && soaked < damage)
        {
            Aura aura = victim.Auras[index];
            if (aura.Kind != AuraKind.Absorb)
            {
                index++;
                continue;
            }

            var taken = Math.Min(aura.AbsorbLeft, damage - soaked);
            aura.AbsorbLeft -= taken;
            soaked += taken;

            // After a removal the index stays, because the next aura shifts into this slot.
            if (aura.AbsorbLeft == 0)
            {
                // Spent, so it's taken down in step rather than left clinging on.
                RemoveAura(victim, index);
            }
            else
            {
                index++;
            }
        }

        return soaked;
    }

    /// <summary>Power gets when it does something: only where the body runs a pool and isn't dead, and never past what it holds.</summary>
    private static void GainResource(Entity e, int amount)
    {
        if (e.ResourceDef is not null && !e.IsDead && amount != 0)
        {
            // A negative amount drains the pool; the result is held between 0 and ResourceMax.
            e.Resource = Math.Clamp(e.Resource + amount, 0, e.ResourceMax);
        }
    }

    /// <summary>The body's power when it's raised or reborn: full when it opens full, else its starting part - held to what it can hold.</summary>
    private static int StartResource(Entity e)
    {
        ResourceDef? resource = e.ResourceDef;
        // A start value above the maximum is cut down to it; for example, a start of 50 with a
        // maximum of 40 gives 40.
        return resource is null ? 0 : resource.StartsFull ? e.ResourceMax : Math.Min(resource.Start, e.ResourceMax);
    }

    /// <summary>The body's move speed, reduced by its slow.</summary>
    private static float SpeedOf(Entity e) => e.SlowPercent <= 0
        ? e.MoveSpeed
        : e.MoveSpeed * (InCombatTicks - e.SlowPercent) / 100f;

    /// <summary>Anyone you may set on. Players and mobs; a townsperson never, and nobody dead.</summary>
    private bool CanAttack(Entity a, Entity b)
    {
        // The checks run in order: self or dead, then townsfolk, then companions, so a companion
        // never attacks a townsperson.
        if (ReferenceEquals(a, b) || b.IsDead || a.IsDead)
        {
            return false;
        }

        if (a.Kind == EntityKind.Npc || b.Kind == EntityKind.Npc)
        {
            return false;
        }

        if (a.IsCompanion || b.IsCompanion)
        {
            return CompanionMayAttack(a, b);
        }

        if (a.Kind != b.Kind)
        {
            return MobAndPlayer(a, b);
        }

        if (a.Kind == EntityKind.Mob)
        {
            return false; // two mobs never set on one another
        }

        // Two players may fight when they are duelling in the fighting phase or when the faction
        // rules allow it.
        return AreFightingOpponents(a, b) || PlayerVersusPlayer(a, b);
    }

    /// <summary>
    /// Whether the two may set on each other when one of them is a summon. A mob may strike a summon
    /// where it may strike its owner; a summon strikes whatever its living owner may.
    /// </summary>
    private bool CompanionMayAttack(Entity a, Entity b)
    {
        // A summon can be struck only by a plain mob, and only where that mob may strike the
        // summon's owner; summon against summon is always false.
        if (b.IsCompanion)
        {
            if (a.Kind == EntityKind.Mob && !a.IsCompanion && OwnerOf(b) is { } target)
            {
                return MobAndPlayer(a, target);
            }

            return false;
        }

        if (OwnerOf(a) is not { } attacker)
        {
            return false;
        }

        // The summon borrows its owner's permission, and only while the owner lives.
        return !attacker.IsDead && CanAttack(attacker, b);
    }

    /// <summary>Anyone you may restore: yourself, and players your faction may help that you can't attack, outside another duel.</summary>
    private bool CanHelp(Entity a, Entity b)
    {
        // Self always passes, before any dead or kind check.
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        if (a.Kind != EntityKind.Player || b.Kind != EntityKind.Player
            || !FactionRules.MayHelp(a.Faction, b.Faction)
            || CanAttack(a, b) || AreDuelOpponents(a, b))
        {
            return false;
        }

        // A body inside a duel arena can be helped only from within the same duel.
        return !InDuelArena(b) || b.DuelId == a.DuelId;
    }

    private bool PlayerVersusPlayer(Entity a, Entity b) => FactionRules.PlayerMayAttackPlayer(Rules.RealmType, a.Faction, b.Faction, IsPvpFlagged(b));

    private bool MobAndPlayer(Entity a, Entity b)
    {
        // The pair is split by kind, and the direction of the attack picks which faction rule
        // applies.
        var (mob, player) = a.Kind == EntityKind.Mob ? (a, b) : (b, a);
        return !ReferenceEquals(a, player)
            ? FactionRules.MobMayAttackPlayer(Rules.RealmType, mob.Faction, player.Faction, IsPvpFlagged(player))
            : FactionRules.PlayerMayAttackMob(player.Faction, mob.Faction);
    }

    /// <summary>Why a mob or a flagged player may not be struck by a given player.</summary>
    private AbilityFailure NotAttackableReason(Entity user, Entity enemy)
    {
        // TargetNotAttackable is returned only for a living, opposing-faction player on a PvE
        // realm; every other case returns InvalidTarget.
        if (user.Kind != EntityKind.Player || enemy.Kind != EntityKind.Player
            || enemy.IsDead || Rules.RealmType != RealmType.PvE || !FactionRules.Opposing(user.Faction, enemy.Faction))
        {
            return AbilityFailure.InvalidTarget;
        }

        return AbilityFailure.TargetNotAttackable;
    }

    /// <summary>
    /// False when either id has no body.
    /// </summary>
    internal bool CanAttack(int a, int b) => _entities.TryGetValue(a, out Entity? source)
        && _entities.TryGetValue(b, out Entity? target) && CanAttack(source, target);

    internal bool CanHelp(int a, int b) => _entities.TryGetValue(a, out Entity? source)
        && _entities.TryGetValue(b, out Entity? target) && CanHelp(source, target);

    /// <summary>
    /// Needs the shared duel to be in its fighting phase. AreDuelOpponents below also counts the
    /// countdown and excludes self.
    /// </summary>
    private bool AreFightingOpponents(Entity a, Entity b) =>
        a.DuelId != 0 && a.DuelId == b.DuelId
        && _duels.TryGetValue(a.DuelId, out Duel? duel) && duel.Phase == DuelPhase.Fighting;

    private bool AreDuelOpponents(Entity a, Entity b) =>
        !ReferenceEquals(a, b) && a.DuelId != 0 && a.DuelId == b.DuelId && InDuelArena(a);

    private bool InDuelArena(Entity e) => e.DuelId != 0
        && _duels.TryGetValue(e.DuelId, out Duel? duel)
        && duel.Phase is DuelPhase.Countdown or DuelPhase.Fighting;

    /// <summary>The auras on the body in their stored order, or false where no body is.</summary>
    public bool CopyAuras(int id, List<AuraView> into)
    {
        // The list is cleared before the lookup, so it comes back empty when the body is missing.
        ArgumentNullException.ThrowIfNull(into);
        into.Clear();
        if (!_entities.TryGetValue(id, out Entity? e))
        {
            return false;
        }

        if (e.Auras is not null)
        {
            foreach (Aura aura in e.Auras)
            {
                into.Add(aura.ToView());
            }
        }

        return true;
    }

    /// <summary>Ticks of Shaken left on a body; 0 where there is none, or the body's gone.</summary>
    public int ShakenTicksLeft(int id) =>
        _entities.TryGetValue(id, out Entity? e) && FindAura(e, -1, 0) is { } index
            ? (int)Math.Max(0, e.Auras![index].EndsTick - (Tick + 1))
            : 0;

    private void ApplyAuraEffect(
        Entity source, Entity target, ApplyAuraEffect fx, int ability, bool harmful,
        AbilityDef? from = null, Entity? numbers = null, bool silentRefresh = false)
    {
        // A periodic part's amount, scaled to the number of ticks it runs.
        long Lengthened(long total, ApplyAuraEffect fx, int ticks) => fx.AmountForTicks <= 0 || fx.AmountForTicks == ticks
            ? total
            : total * ticks / fx.AmountForTicks;

        Entity ready = numbers ?? source;
        // Keyed by the ability number, so a fresh cast of the same ability replaces the earlier
        // aura through PutAura.
        var aura = new Aura
        {
            Key = ability,
            Ability = ability,
            SourceId = source.Id,
            Kind = fx.Kind,
            Stat = fx.Stat,
            Percent = fx.Percent,
            PeriodTicks = fx.PeriodTicks,
            Harmful = harmful,
            ForAbility = fx.AbilityId is null ? 0 : Content.AbilityNumber(fx.AbilityId),
        };

        switch (fx.Kind)
        {
            case AuraKind.DamageOverTime or AuraKind.HealOverTime:
                // The total sums the flat Amount, a weapon-roll share, a MaxHealth share by
                // Percent and the wits bonus, all taken from numbers when given.
                long sum = fx.Amount;
                if (fx.MultiplierPercent > 0)
                {
                    sum += (long)WeaponRoll(ready) * fx.MultiplierPercent / ThreatPerPoint;
                }

                sum += (long)ready.Combat.MaxHealth * fx.Percent / ThreatPerPoint;
                sum += WitsBonus(ready, fx.WitsPercent);
                // Ticks are duration over period with both floored at 1; for example, 10 over 3
                // gives 3.
                aura.TicksTotal = Math.Max(1, fx.DurationTicks / Math.Max(1, fx.PeriodTicks));
                sum = Lengthened(sum, fx, aura.TicksTotal);

                // The ability's own percentage, folded in once on the amount.
                var keep = fx.Kind == AuraKind.DamageOverTime
                    ? from?.DamagePercent ?? 0
                    : from?.HealPercent ?? 0;
                if (keep != 0)
                {
                    // The ability's percent is applied once to the total and floored at 0. Damage
                    // over time is then also scaled by the source's DamageDealt.
                    sum = Math.Max(0, sum * (InCombatTicks + keep) / ThreatPerPoint);
                }

                // Multiplicative with the source's damage dealt.
                if (fx.Kind == AuraKind.DamageOverTime)
                {
                    sum = sum * (InCombatTicks + ready.Totals.DamageDealt) / ThreatPerPoint;
                }
                aura.Total = (int)Math.Clamp(sum, 0, int.MaxValue);
                break;

            case AuraKind.Absorb:
                var shield = fx.Amount + (long)ready.Combat.MaxHealth * fx.Percent / ThreatPerPoint + WitsBonus(ready, fx.WitsPercent);
                // The shield is raised by the ability's AbsorbPercent and held between 0 and
                // int.MaxValue.
                aura.AbsorbLeft = (int)Math.Clamp(shield * (InCombatTicks + (from?.AbsorbPercent ?? 0)) / ThreatPerPoint, 0, int.MaxValue);
                break;

            case AuraKind.ResourceOverTime:
                aura.TicksTotal = Math.Max(1, fx.DurationTicks / Math.Max(1, fx.PeriodTicks));
                // A resource-over-time total is based on the target's ResourceMax, not the
                // source's.
                aura.Total = (int)Math.Clamp(
                    Lengthened((long)target.ResourceMax * fx.Percent / ThreatPerPoint, fx, aura.TicksTotal),
                    0, int.MaxValue);
                break;

            case AuraKind.InstantCasts:
                // The charge count is held at least 1.
                aura.AbsorbLeft = Math.Max(1, fx.Amount);
                break;

            case AuraKind.SpellReflect:
                aura.AbsorbLeft = 1; // one spell back
                break;
        }

        PutAura(target, aura, fx.DurationTicks, silentRefresh);
    }

    private void PutAura(Entity e, Aura aura, int durationTicks, bool silentRefresh = false)
    {
        int Compare(Aura x, Aura y)
        {
            var byKey = x.Key.CompareTo(y.Key);
            return byKey == 0 ? x.SourceId.CompareTo(y.SourceId) : byKey;
        }

        // LimitControl may shorten the duration through ref, or refuse the aura entirely.
        if (!LimitControl(e, aura, ref durationTicks))
        {
            return;
        }

        aura.StartTick = Now;
        aura.EndsTick = Now + durationTicks;
        List<Aura> auras = e.Auras ??= [];

        // A helpful mark replaces any copy of itself; a harmful one only the same caster's.
        var replaced = false;
        // At most one old copy is replaced: a helpful aura matches by key alone, a harmful one by
        // key and source.
        for (var i = 0; i < auras.Count; i++)
        {
            if (auras[i].Key == aura.Key && (!aura.Harmful || auras[i].SourceId == aura.SourceId))
            {
                auras.RemoveAt(i);
                replaced = true;
                break;
            }
        }

        var at = 0;
        // Inserted before the first aura that sorts at or after it by key then source, which keeps
        // the list sorted for Absorb and CopyAuras.
        while (at < auras.Count && Compare(auras[at], aura) < 0)
        {
            at++;
        }

        auras.Insert(at, aura);
        // Totals are recomputed before any event or control handling below runs.
        RecomputeTotals(e);
        // silentRefresh hides AuraApplied only when an old copy was replaced.
        if (!silentRefresh || !replaced)
        {
            Emit(SimEventKind.AuraApplied, aura.SourceId, e.Id, durationTicks, SimEventFlags.None, aura.Key, 0, ItemReason.None, 0);
        }

        if (aura.Kind == AuraKind.Stun)
        {
            // Stun, incapacitate and root stop horizontal motion but keep vertical velocity.
            e.Velocity = new Vector3(0, e.Velocity.Y, 0);
            Emit(SimEventKind.Stunned, aura.SourceId, e.Id, durationTicks, SimEventFlags.None, aura.Ability, 0, ItemReason.None, 0);
        }

        if (aura.Kind is AuraKind.Stun or AuraKind.Incapacitate or AuraKind.Silence)
        {
            if (aura.Kind == AuraKind.Incapacitate)
            {
                e.Velocity = new Vector3(0, e.Velocity.Y, 0);
            }

            // All three break a cast; only stun and incapacitate also end a dash, and silence
            // leaves movement alone.
            StopCast(e, aura.SourceId, AbilityFailure.Interrupted);
            if (aura.Kind != AuraKind.Silence)
            {
                EndDash(e, ForcedMotionEnd.Stopped);
            }
        }

        if (aura.Kind == AuraKind.Root)
        {
            e.Velocity = new Vector3(0, e.Velocity.Y, 0);
            EndDash(e, ForcedMotionEnd.Stopped);
        }

        if (aura.Kind == AuraKind.ControlImmune)
        {
            // Gaining control immunity strips current slows and roots right away.
            ShakeOffControls(e);
        }
    }

    private void RemoveAura(Entity e, int index)
    {
        Aura aura = e.Auras![index];
        e.Auras.RemoveAt(index);
        // Read between the list removal and the recompute, so StunEnded fires only when the
        // recompute turns IsStunned from true to false.
        var wasStunned = e.IsStunned;
        RecomputeTotals(e);
        Emit(SimEventKind.AuraRemoved, aura.SourceId, e.Id, 0, SimEventFlags.None, aura.Key, 0, ItemReason.None, 0);
        if (wasStunned && !e.IsStunned)
        {
            Emit(SimEventKind.StunEnded, 0, e.Id, 0, SimEventFlags.None, 0, 0, ItemReason.None, 0);
        }

        ControlEnded(e, aura);
    }

    /// <summary>Drops slows and roots; heals and absorbs stay.</summary>
    private void ShakeOffControls(Entity e)
    {
        // Runs back to front and rechecks the count each step, since every RemoveAura also runs
        // ControlEnded before the next index is read.
        for (var i = (e.Auras?.Count ?? 0) - 1; i >= 0; i--)
        {
            if (i < e.Auras!.Count && e.Auras[i].Kind is AuraKind.Slow or AuraKind.Root)
            {
                RemoveAura(e, i);
            }
        }
    }

    /// <summary>
    /// Returns the first aura of the kind in stored order.
    /// </summary>
    private static Aura? FindAuraOfKind(Entity e, AuraKind kind)
    {
        if (e.Auras is not null)
        {
            foreach (Aura aura in e.Auras)
            {
                if (aura.Kind == kind)
                {
                    return aura;
                }
            }
        }

        return null;
    }

    /// <summary>A hit wakes the body from whatever incapacitates it.</summary>
    private void BreakIncapacitates(Entity e)
    {
        // Stops as soon as the incapacitate total falls to 0.
        for (var i = (e.Auras?.Count ?? 0) - 1; i >= 0 && e.Totals.Incapacitates > 0; i--)
        {
            if (e.Auras![i].Kind == AuraKind.Incapacitate)
            {
                RemoveAura(e, i);
            }
        }
    }

    private void ClearAuras(Entity e)
    {
        // Removes from the front one at a time, so each aura raises its own removal events.
        while (e.Auras is { Count: > 0 })
        {
            RemoveAura(e, 0);
        }
    }

    private void ClearAurasFrom(int sourceId)
    {
        // During removals, only the bodies being removed are scanned.
        if (_inRemovals)
        {
            foreach (Entity e in _removing)
            {
                ClearAurasFrom(e, sourceId);
            }
        }
        else
        {
            foreach (Entity e in _entities.Values)
            {
                ClearAurasFrom(e, sourceId);
            }
        }
    }

    /// <summary>Removes the harmful auras one source put on a single body.</summary>
    private void ClearAurasFrom(Entity e, int sourceId)
    {
        // Helpful auras from the source stay; back to front so removals do not shift unvisited
        // indices.
        for (var i = (e.Auras?.Count ?? 0) - 1; i >= 0; i--)
        {
            if (e.Auras![i].SourceId == sourceId && e.Auras[i].Harmful)
            {
                RemoveAura(e, i);
            }
        }
    }

    /// <summary>
    /// Returns the index of the first aura matching both key and source, or null.
    /// </summary>
    private static int? FindAura(Entity e, int key, int sourceId)
    {
        if (e.Auras is not null)
        {
            for (var i = 0; i < e.Auras.Count; i++)
            {
                if (e.Auras[i].Key == key && e.Auras[i].SourceId == sourceId)
                {
                    return i;
                }
            }
        }

        return null;
    }

    private void RecomputeTotals(Entity e)
    {
        AuraTotals previous = e.Totals;
        AuraTotals totals = e.Totals = SumAuras(e.Auras);

        // A player's stats are re-derived when the aura totals that feed them change.
        if (e.Kind == EntityKind.Player
            && (totals.Brawn != previous.Brawn || totals.Grace != previous.Grace
                || totals.Heart != previous.Heart || totals.Wits != previous.Wits
                || totals.MaxHealth != previous.MaxHealth))
        {
            ApplyLevel(e, false);
        }
    }
}
