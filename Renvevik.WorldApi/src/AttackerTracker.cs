using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// Which mobs are attacking the local character, built from combat events. When
/// the held target dies, the nearest living attacker is handed back so the
/// caller can turn toward it.
/// </summary>
public sealed class AttackerTracker
{
    private readonly SortedSet<int> _attackers = new();

    public IReadOnlyCollection<int> Attackers => _attackers;

    /// <summary>
    /// Folds events into the set. Returns the nearest living attacker when the
    /// held target died (so the caller can auto-target), or null when nothing
    /// of the kind happened.
    /// </summary>
    public int? Update(IReadOnlyList<SimEvent> events, int? localPlayerId, int? targetId,
        IReadOnlyList<EntityView> entities)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(entities);
        // With no local character there is nothing to be attacked, so the set is emptied rather
        // than left holding attackers from a previous character.
        if (localPlayerId is not { } me)
        {
            _attackers.Clear();
            return null;
        }
        var targetLeft = false;
        foreach (var e in events)
        {
            switch (e.Kind)
            {
                case SimEventKind.Hit: // a mob hit something
                    if (e.TargetId == me && IsMob(entities, e.SourceId))
                    {
                        _attackers.Add(e.SourceId);
                    }
                    else
                    {
                        // Any hit on something other than the local character drops the source, so
                        // a mob that switches targets stops counting even if it hit us earlier.
                        _attackers.Remove(e.SourceId); // it turned on someone else
                    }

                    break;
                case SimEventKind.Stunned: // a mob caused a lockout on something
                    // The self check and the mob check keep the character's own lockouts and those
                    // from other players out of the set.
                    if (e.TargetId == me && e.SourceId != me && IsMob(entities, e.SourceId))
                    {
                        _attackers.Add(e.SourceId);
                    }

                    break;
                case SimEventKind.StunEnded: // and it worked itself off
                    // Removes by source, so the set loses that attacker when any lockout it caused
                    // wears off, including lockouts on others.
                    _attackers.Remove(e.SourceId);
                    break;
                case SimEventKind.Died: // someone died
                    _attackers.Remove(e.TargetId);
                    if (e.TargetId == me)
                    {
                        _attackers.Clear(); // the fight is over either way
                        // The local character's death cancels any target death earlier in the same
                        // batch, so no auto-target is offered to a dead character.
                        targetLeft = false;
                    }
                    else
                    {
                        // Or-assignment keeps the flag once set, so a later death in the same
                        // batch cannot clear it.
                        targetLeft |= e.TargetId == targetId;
                    }

                    break;
                case SimEventKind.Teleported:
                    if (e.TargetId == me)
                    {
                        _attackers.Clear(); // the fight is over either way
                        // Teleporting away also cancels a pending auto-target from earlier in the
                        // batch.
                        targetLeft = false;
                    }
                    else
                    {
                        _attackers.Remove(e.TargetId);
                    }

                    break;
                case SimEventKind.Left:
                    _attackers.Remove(e.TargetId); // they walked away or a scripted despawn ended the fight
                    break;
            }
        }
        // Nearest runs after every event is folded in, so attackers removed in this same batch are
        // never chosen.
        return targetLeft ? Nearest(me, entities) : null;
    }

    public void Clear() => _attackers.Clear();

    /// <summary>
    /// The nearest living attacker, so switching is the cheapest reading of what
    /// hit you. Null when the local character is gone or dead, or when nobody
    /// left is alive, so a dead entity never becomes the target.
    /// </summary>
    private int? Nearest(int me, IReadOnlyList<EntityView> entities)
    {
        // A missing or dead local character has no position to measure from, so no target is
        // offered.
        if (Find(entities, me) is not { IsDead: false } local)
        {
            return null;
        }
        int? best = null;
        var bestDistance = float.MaxValue;
        foreach (var id in _attackers)
        {
            if (Find(entities, id) is not { IsDead: false } other)
            {
                continue; // not in view, or already dead
            }
            // Distance is taken on the ground plane only, ignoring Y, and squared because only the
            // ordering matters. For example, an offset of (3, 4) gives 25.
            var distance = System.Numerics.Vector2.DistanceSquared(
                new System.Numerics.Vector2(other.Position.X, other.Position.Z),
                new System.Numerics.Vector2(local.Position.X, local.Position.Z));
            // Strict less-than keeps the first attacker on a tie. The set is sorted, so a tie
            // always goes to the lower id.
            if (distance < bestDistance)
            {
                best = id;
                bestDistance = distance;
            }
        }
        return best;
    }

    private static bool IsMob(IReadOnlyList<EntityView> entities, int id)
        => Find(entities, id) is { Kind: EntityKind.Mob };

    /// <summary>
    /// This is a linear scan that returns the first match, so a duplicate id resolves to its
    /// earliest entry.
    /// </summary>
    private static EntityView? Find(IReadOnlyList<EntityView> entities, int id)
    {
        foreach (var e in entities)
        {
            if (e.Id == id)
            {
                return e;
            }
        }
        return null;
    }
}
