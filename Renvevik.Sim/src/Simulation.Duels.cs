namespace Renvevik.Sim;
public sealed partial class Simulation
{
    /// <summary>Number of active duels: the challenge offered or the match on.</summary>
    public int DuelCount => _duels.Count;

    /// <summary>
    /// True and <paramref name="duel"/> filled in if the player is dueling (or being asked
    /// to), seen from <paramref name="playerId"/>'s side.
    /// </summary>
    public bool TryGetDuel(int playerId, out DuelState duel)
    {
        if (_entities.TryGetValue(playerId, out var entity) && entity.DuelId is not 0
            && _duels.TryGetValue(entity.DuelId, out var active))
        {
            duel = active.ToState();
            return true;
        }
        duel = default;
        return false;
    }

    private void ChallengeDuel(Entity player, ChallengeDuelAction challenge)
    {
        _entities.TryGetValue(challenge.Target, out var target);
        // Checks run in order and the first failing one is reported, so the challenger's own state
        // is reported before anything about the target.
        var failure =
            player.IsDead ? DuelFailure.Dead
            : player.DuelId is not 0 ? DuelFailure.InDuel
            : player.InCombat ? DuelFailure.InCombat
            : target is null || target.Kind is not EntityKind.Player || target == player
                ? DuelFailure.InvalidTarget
            : target.IsDead ? DuelFailure.TargetDead
            : target.DuelId is not 0 ? DuelFailure.TargetInDuel
            : target.InCombat ? DuelFailure.TargetInCombat
            : GroundDistanceSquared(player.Position, target.Position) > Square(30f)
                ? DuelFailure.TooFar
            : (DuelFailure?)null;
        if (failure is { } why)
        {
            // The refusal names the other side only when it is a real player; otherwise it carries
            // id 0.
            RefuseDuel(player, target?.Kind is EntityKind.Player ? target.Id : 0, why);
            return;
        }

        var duel = new Duel
        {
            Id = _nextDuelId++,
            Phase = DuelPhase.Offered,
            ChallengerId = player.Id,
            TargetId = target!.Id,
            PhaseEndsTick = Now + 600,
        };
        _duels.Add(duel.Id, duel);
        player.DuelId = duel.Id;
        target.DuelId = duel.Id;
        // Two events, one for each side; the last value tells the receiver whether it was
        // challenged (1) or is the challenger (0).
        Emit(SimEventKind.DuelChallenged, target.Id, player.Id, 1);
        Emit(SimEventKind.DuelChallenged, player.Id, target.Id, 0);
    }

    private void AnswerDuel(Entity player, AnswerDuelAction answer)
    {
        // Only the challenged player can answer, and only while the duel is still an offer.
        if (player.DuelId is 0 || !_duels.TryGetValue(player.DuelId, out var duel)
            || duel.Phase is not DuelPhase.Offered || duel.TargetId != player.Id)
        {
            RefuseDuel(player, 0, DuelFailure.NoChallenge);
            return;
        }

        var challenger = _entities[duel.ChallengerId];
        if (!answer.Accept)
        {
            CancelChallenge(duel, DuelDeclineReason.Declined);
            return;
        }

        // They may have walked apart, or one of them joined a fight, while it was offered.
        var lateFailure =
            player.InCombat ? DuelFailure.InCombat
            : challenger.InCombat ? DuelFailure.TargetInCombat
            : GroundDistanceSquared(player.Position, challenger.Position) > Square(30f)
                ? DuelFailure.TooFar
            : (DuelFailure?)null;
        if (lateFailure is { } why)
        {
            RefuseDuel(player, challenger.Id, why);
            return;
        }

        // The flag sits on the ground halfway between the two, and the out-of-bounds area is
        // measured from it.
        var flagX = (challenger.Position.X + player.Position.X) / 2;
        var flagZ = (challenger.Position.Z + player.Position.Z) / 2;
        duel.Flag = new System.Numerics.Vector3(flagX, _ground.HeightAt(flagX, flagZ), flagZ);
        duel.Phase = DuelPhase.Countdown;
        // 60 ticks of countdown pass before the fight starts.
        duel.PhaseEndsTick = Now + 60;
        duel.ChallengerOutTicksLeft = DuelOutOfBoundsTicks;
        duel.TargetOutTicksLeft = DuelOutOfBoundsTicks;
        Emit(SimEventKind.DuelStarted, challenger.Id, player.Id, DuelRules.Centimeters(flagX), SimEventFlags.None,
             0, DuelRules.Centimeters(flagZ));
    }

    private void YieldDuel(Entity player)
    {
        if (player.DuelId is 0 || !_duels.TryGetValue(player.DuelId, out var duel))
        {
            RefuseDuel(player, 0, DuelFailure.NotInDuel);
            return;
        }
        if (duel.Phase is DuelPhase.Offered)
        {
            CancelChallenge(duel,
                duel.ChallengerId == player.Id ? DuelDeclineReason.Withdrawn : DuelDeclineReason.Declined);
            return;
        }
        EndDuel(duel, duel.OpponentOf(player.Id), player.Id, DuelEndReason.Yielded);
    }

    private void RefuseDuel(Entity player, int otherId, DuelFailure why) =>
        Emit(SimEventKind.DuelRefused, otherId, player.Id, (byte)why);

    /// <summary>Runs the duel timers (in id order): timeouts, countdown, out-of-bounds, weariness.</summary>
    private void UpdateDuels()
    {
        if (_duels.Count is 0) return;
        // Iterating a copy, because CancelChallenge and EndDuel remove entries from _duels during
        // the loop.
        _duelOrder.Clear();
        _duelOrder.AddRange(_duels.Values);
        foreach (var duel in _duelOrder)
        {
            if (duel.Phase is DuelPhase.Offered)
            {
                // Timers compare against Now + 1, the tick being produced.
                if (Now + 1 >= duel.PhaseEndsTick) CancelChallenge(duel, DuelDeclineReason.TimedOut);
                continue;
            }
            // Fleeing is checked before the countdown finishes, so either duelist can lose by
            // running off during the countdown too.
            if (OutOfBounds(duel, duel.ChallengerId, ref duel.ChallengerOutTicksLeft))
            {
                EndDuel(duel, duel.TargetId, duel.ChallengerId, DuelEndReason.Fled);
                continue;
            }
            if (OutOfBounds(duel, duel.TargetId, ref duel.TargetOutTicksLeft))
            {
                EndDuel(duel, duel.ChallengerId, duel.TargetId, DuelEndReason.Fled);
                continue;
            }
            if (duel.Phase is DuelPhase.Countdown && Now + 1 >= duel.PhaseEndsTick)
            {
                duel.Phase = DuelPhase.Fighting;
                duel.PhaseEndsTick = 0;
                duel.FightStartTick = Now + 1;
            }
            else if (duel.Phase is DuelPhase.Fighting) Weary(duel);
        }
    }

    /// <summary>
    /// One more healing cut if the fight has gone on long enough (MINDSPEC §6.8). Each of the
    /// two gets the same aura refreshed on every step. The cut is level-scaled (§6.11).
    /// </summary>
    private void Weary(Duel duel)
    {
        var duels = Content.Weariness;
        if (duels is null || !duels.Duels) return;
        // Elapsed ticks count from the first fighting tick; for example, a fight started at tick
        // 100 has 50 elapsed when Now + 1 is 150.
        var elapsedTicks = Now + 1 - duel.FightStartTick;
        if (!duels.IsStep(elapsedTicks)) return;
        var healingPercent = duels.PercentAfter(elapsedTicks,
            Math.Max(_entities[duel.ChallengerId].Level, _entities[duel.TargetId].Level));
        foreach (var player in new[] { duel.ChallengerId, duel.TargetId })
            PutAura(_entities[player],
                    new Aura
                    {
                        Key = -2, Kind = AuraKind.HealingTakenPercent, Percent = healingPercent,
                        Harmful = true,
                    },
                    duels.StepTicks + 2, false);
    }

    /// <summary>True while <paramref name="e"/> is one of the two in an active match.</summary>
    private bool InDuelFight(Entity e) =>
        e.DuelId is not 0 && _duels.TryGetValue(e.DuelId, out var duel) && duel.Phase is DuelPhase.Fighting;

    /// <summary>Drops the weariness cut when a duel ends.</summary>
    private void Rested(Entity e)
    {
        // Key -2 marks the weariness aura put on by Weary.
        if (FindAura(e, -2, 0) is { } index) RemoveAura(e, index);
    }

    /// <summary>
    /// Resets a player's stray count while in the area and counts it down while out; true once
    /// it has run out.
    /// </summary>
    private bool OutOfBounds(Duel duel, int playerId, ref int ticksLeft)
    {
        if (GroundDistanceSquared(_entities[playerId].Position, duel.Flag) <= Square(DuelAreaRadius))
        {
            ticksLeft = DuelOutOfBoundsTicks;
            return false;
        }
        // Each tick spent outside takes one off the count, and the count resets fully on re-entry,
        // so only unbroken time outside counts.
        return --ticksLeft <= 0;
    }

    private void CancelChallenge(Duel duel, DuelDeclineReason why)
    {
        _duels.Remove(duel.Id);
        FreeDuelist(duel.ChallengerId);
        FreeDuelist(duel.TargetId);
        Emit(SimEventKind.DuelDeclined, duel.TargetId, duel.ChallengerId, (byte)why);
        Emit(SimEventKind.DuelDeclined, duel.ChallengerId, duel.TargetId, (byte)why);
    }

    private void EndDuel(Duel duel, int winnerId, int loserId, DuelEndReason why)
    {
        // The duel is removed and both sides freed before the clean-up below, so
        // AreFightingOpponents and InDuelFight already see them as not dueling.
        _duels.Remove(duel.Id);
        FreeDuelist(duel.ChallengerId);
        FreeDuelist(duel.TargetId);
        Emit(SimEventKind.DuelEnded, winnerId, loserId, (byte)why);
        var challenger = _entities[duel.ChallengerId];
        var target = _entities[duel.TargetId];
        LetGoOf(challenger, target);
        LetGoOf(target, challenger);
        Rested(challenger);
        Rested(target);
        LeaveDuelCombat(challenger);
        LeaveDuelCombat(target);
        ResetDiminishing(challenger);
        ResetDiminishing(target);
    }

    /// <summary>Ends <paramref name="other"/>'s hold on <paramref name="e"/> — auras, casts, a
    /// dash, an autoattack — when the two stop dueling, as if the other had walked away.</summary>
    private void LetGoOf(Entity e, Entity other)
    {
        // The loop walks backwards and rechecks the count, because RemoveAura can remove other
        // auras too.
        for (var i = e.Auras?.Count ?? 0; --i >= 0;)
            if (i < e.Auras!.Count && (e.Auras[i].SourceId == other.Id ||
                (_entities.TryGetValue(e.Auras[i].SourceId, out var source) && source.OwnerId == other.Id)))
                RemoveAura(e, i);
        if (e.IsCasting && e.CastTargetId == other.Id) StopCast(e, 0, AbilityFailure.Interrupted);
        if (e.InForcedMotion && e.Forced.TargetId == other.Id) EndDash(e, ForcedMotionEnd.Stopped);
        if (e.TargetId == other.Id) e.AutoAttacking = false;
    }

    /// <summary>Ends <paramref name="e"/>'s own combat window unless a mob still has it aggroed —
    /// a duel between players mustn't pin either of them in combat (mind/COMBAT.md).</summary>
    private void LeaveDuelCombat(Entity e)
    {
        foreach (var mob in _mobs)
            if (!mob.IsDead && mob.State is MobState.Chasing or MobState.Attacking or MobState.Evading && (mob.Threat?.Contains(e.Id) ?? false))
                return;
        e.CombatTicksLeft = 0;
    }

    private void FreeDuelist(int playerId)
    {
        if (_entities.TryGetValue(playerId, out var entity)) entity.DuelId = 0;
    }

    /// <summary>Called when a duelist leaves the simulation: an offer is cancelled, a match is lost.</summary>
    private void DuelistGone(Entity e, DuelEndReason why)
    {
        if (e.DuelId is 0 || !_duels.TryGetValue(e.DuelId, out var duel)) return;
        if (duel.Phase is DuelPhase.Offered)
        {
            CancelChallenge(duel, DuelDeclineReason.Cancelled);
            return;
        }
        EndDuel(duel, duel.OpponentOf(e.Id), e.Id, why);
    }

    /// <summary>
    /// The damage after duel rules: never lethal to a duelist set against their opponent —
    /// that one blow only brings them to 1 health (MINDSPEC §5.13).
    /// </summary>
    private int DuelDamage(Entity attacker, Entity victim, int damage, out bool duelHit)
    {
        duelHit = victim.DuelId is not 0 && AreFightingOpponents(attacker, victim);
        // A blow that would be lethal leaves the victim at 1 health; the clamp at 0 covers a
        // victim already at 0 health.
        return duelHit && damage >= victim.Health ? Math.Max(0, victim.Health - 1) : damage;
    }

    /// <summary>Ends the duel if a hit just brought its fighter to that last point.</summary>
    private void AfterDuelHit(Entity attacker, Entity victim)
    {
        // Health at 1 or less after a duel hit is the loss condition; AfterDuelHit itself does not
        // check that the hit came from a duel.
        if (victim.Health <= 1 && _duels.TryGetValue(victim.DuelId, out var duel))
            EndDuel(duel, attacker.Id, victim.Id, DuelEndReason.Defeated);
    }

    /// <summary>Hashes the duels, in id order.</summary>
    private void HashDuels(ref StateHasher hasher)
    {
        // The id counter is hashed too, so the simulations must agree on future duel ids as well
        // as on the live duels.
        hasher.Add(_nextDuelId);
        hasher.Add(_duels.Count);
        foreach (var duel in _duels.Values) duel.HashInto(ref hasher);
    }
}
