/*
 * Keeps the entity table and the mob list in step. Add registers each entity, and mobs also get
 * their faction number. ApplyRemovals drains the queued removals, and RemoveEntity clears the
 * duels, followers, threat, auras and player targets that point at a removed id.
 */
namespace Renvevik.Sim;
public sealed partial class Simulation
{
    private void Add(Entity entity)
    {
        _entities.Add(entity.Id, entity);
        if (entity.Kind is EntityKind.Mob)
        {
            entity.Faction = Content.FactionNumber(entity.Mob.FactionId);
            _mobs.Add(entity);
        }
    }

    /// <summary>Removes the entities queued for removal, in id order.</summary>
    private void ApplyRemovals()
    {
        if (_pendingRemovals.Count is 0) return;
        // The snapshot holds the entities still present; RemoveEntity deletes from it by binary
        // search, so it has to be sorted by id.
        _removing.AddRange(_entities.Values);
        // While this is set, RemoveEntity clears targets by walking the snapshot rather than the
        // live table.
        _inRemovals = true;
        foreach (var id in _pendingRemovals)
            if (_entities.TryGetValue(id, out var entity)) RemoveEntity(entity);
        _inRemovals = false;
        _removing.Clear();
        _pendingRemovals.Clear();
    }

    private void RemoveEntity(Entity e)
    {
        // The duel ends first, while the entity is still in the table where EndDuel looks both
        // duelists up.
        DuelistGone(e, DuelEndReason.Left);
        if (e.Followers is not null) DismissAll(e);
        var id = e.Id;
        _entities.Remove(id);
        if (e.OwnerId is not 0)
        {
            // A nonzero OwnerId marks a companion, and the count drops even if its owner is
            // already gone.
            _companionCount--;
            if (_entities.TryGetValue(e.OwnerId, out var owner)) ForgetFollower(owner, id);
        }
        // Throws if the id is not in the snapshot.
        if (_inRemovals) _removing.RemoveAt(IndexById(_removing, id));
        if (e.Kind is EntityKind.Mob)
        {
            _mobs.Remove(e);
            MarkGridsStale(false, true);
        }
        Emit(SimEventKind.Left, 0, id, 0);
        DropFromThreat(id);
        ClearAurasFrom(id);
        if (_inRemovals)
            foreach (var other in _removing) LoseTargetOn(other, id);
        else
            foreach (var other in _entities.Values) LoseTargetOn(other, id);
    }

    private static void LoseTargetOn(Entity other, int id)
    {
        // Only players lose their target and autoattack here.
        if (other.Kind is EntityKind.Player && other.TargetId == id)
        {
            other.TargetId = 0;
            other.AutoAttacking = false;
        }
    }

    /// <summary>Binary search of a list sorted by id.</summary>
    private static int IndexById(List<Entity> byId, int id)
    {
        var low = 0;
        var high = byId.Count - 1;
        while (low <= high)
        {
            var middle = low + (high - low) / 2;
            var middleId = byId[middle].Id;
            if (middleId == id) return middle;
            if (middleId < id) low = middle + 1;
            else high = middle - 1;
        }
        // A missing id throws rather than returning a sentinel.
        throw new InvalidOperationException($"Entity {id} is not in the list.");
    }
}
