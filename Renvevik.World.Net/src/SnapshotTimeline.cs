/*
 * Keeps a bounded, tick-ordered buffer of server snapshots and turns it into drawable views of
 * other entities at a fractional render tick. Add accepts only strictly newer snapshots and drops
 * the oldest beyond Capacity. Sample picks the two snapshots that bracket the render tick, or
 * clamps or extrapolates at either end, and hands them to Blend. Blend interpolates position,
 * facing and cast progress per entity id and looks up display names in the mob and NPC definition
 * lists. _before is scratch state reused by every Blend call, so Sample calls must not overlap.
 */
using System.Numerics;
using Renvevik.Protocol;
using Renvevik.Sim;
using Renvevik.WorldApi;

namespace Renvevik.World.Net;

/// <summary>Buffers recent snapshots and blends other entities between them for drawing.</summary>
internal sealed class SnapshotTimeline
{
    /// <summary>How many snapshots are kept.</summary>
    public const int Capacity = 32;

    /// <summary>How far past the newest snapshot entities are extrapolated, in ticks.</summary>
    public const double MaxExtrapolationTicks = 2d;

    /// <summary>
    /// Looked up 1-based by MobIndex and NpcIndex, and an index outside 1..Count yields no name.
    /// </summary>
    private readonly IReadOnlyList<MobDef> _mobs;
    private readonly IReadOnlyList<NpcDef> _npcs;
    private readonly List<Snapshot> _snapshots;
    /// <summary>
    /// Maps entity id to its state in the older snapshot, and each Blend clears and refills it.
    /// </summary>
    private readonly Dictionary<int, EntityState> _before;

    public SnapshotTimeline(IReadOnlyList<MobDef>? mobs = null, IReadOnlyList<NpcDef>? npcs = null)
    {
        _mobs = mobs ?? Array.Empty<MobDef>();
        _npcs = npcs ?? Array.Empty<NpcDef>();
        _snapshots = new List<Snapshot>();
        _before = new Dictionary<int, EntityState>();
    }

    public int Count => _snapshots.Count;

    public Snapshot? Newest => _snapshots.Count != 0 ? _snapshots[^1] : null;

    /// <summary>Adds a snapshot; a snapshot not newer than the newest one is refused.</summary>
    public bool Add(Snapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Ticks must strictly increase, so the tick gaps that Sample divides by are never zero or
        // negative. A duplicate or late snapshot returns false and leaves the buffer unchanged.
        if (_snapshots.Count > 0 && snapshot.Tick <= _snapshots[^1].Tick) return false;

        _snapshots.Add(snapshot);
        if (_snapshots.Count > Capacity) _snapshots.RemoveAt(0);
        return true;
    }

    /// <summary>
    /// With Count at 0, Sample returns null until the next Add.
    /// </summary>
    public void Clear() => _snapshots.Clear();

    /// <summary>
    /// Fills <paramref name="into"/> with the other entities as seen at <paramref name="renderTick"/>
    /// and returns the snapshot they were sampled toward.
    /// </summary>
    public Snapshot? Sample(double renderTick, List<EntityView> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        if (_snapshots.Count == 0) return null;

        var newest = _snapshots[^1];
        // At or before the oldest snapshot there is nothing earlier to blend from, so entities are
        // drawn exactly as they appear in it.
        if (renderTick <= _snapshots[0].Tick)
        {
            Blend(null, _snapshots[0], 1f, into);
            return _snapshots[0];
        }

        if (renderTick >= newest.Tick)
        {
            // With a single snapshot there is no rate of motion, so ahead stays 0 and entities
            // hold still.
            var previous = _snapshots.Count < 2 ? null : _snapshots[^2];
            // ahead is the overshoot measured in last-gap units, with the overshoot capped at
            // MaxExtrapolationTicks. Previous tick 10, newest 12 and render tick 15 give min(3,
            // 2)/2 = 1, so t = 2 and motion continues one gap past newest.
            var ahead = previous is null
                ? 0f
                : (float)(Math.Min(renderTick - newest.Tick, MaxExtrapolationTicks) / (newest.Tick - previous.Tick));
            Blend(previous, newest, 1f + ahead, into);
            return newest;
        }

        // The earlier branches leave the oldest tick below renderTick and the newest above it, so
        // this backward scan stops on a valid index and from/to bracket the tick.
        var index = _snapshots.Count - 2;
        while (index > 0 && _snapshots[index].Tick > renderTick) index--;

        var from = _snapshots[index];
        var to = _snapshots[index + 1];
        // Ticks 10 and 14 with render tick 11 give t = 0.25.
        Blend(from, to, (float)((renderTick - from.Tick) / (to.Tick - from.Tick)), into);
        return to;
    }

    private void Blend(Snapshot? from, Snapshot to, float t, List<EntityView> into)
    {
        _before.Clear();
        if (from is not null)
        {
            foreach (var state in from.Others) _before[state.Id] = state;
        }

        // The tick gap scales the teleport threshold; it is at least 1.
        var ticks = from is null ? 1L : Math.Max(1L, to.Tick - from.Tick);
        foreach (var state in to.Others)
        {
            var position = WireMapping.PositionOf(state);
            var facing = WireMapping.DequantizeFacing(state.Facing);
            var drawnPosition = position;
            var drawnFacing = facing;
            var progress = WireMapping.DequantizeProgress(state.CastProgress);

            // An entity absent from the older snapshot is drawn at its newest state without
            // interpolation.
            if (_before.TryGetValue(state.Id, out var before))
            {
                // Progress is interpolated only while the same nonzero ability keeps casting
                // forward, so a new or restarted cast shows its newest value. The clamp keeps
                // extrapolated progress (t above 1) within 0..1.
                if (before.CastAbility == state.CastAbility && state.CastAbility != 0 && before.CastProgress <= state.CastProgress)
                {
                    var startProgress = WireMapping.DequantizeProgress(before.CastProgress);
                    progress = Math.Clamp(startProgress + (progress - startProgress) * t, 0f, 1f);
                }

                var beforePosition = WireMapping.PositionOf(before);
                // A revival or a jump further than movement allows is drawn at once, not slid to.
                var revived = (before.Flags & EntityFlags.Dead) != 0 && (state.Flags & EntityFlags.Dead) == 0;
                // The allowance grows by one unit per tick of gap, so a 2-tick gap permits 5
                // before a move counts as a teleport.
                var teleported = Vector3.Distance(beforePosition, position) > TeleportDistance(ticks);
                if (!revived && !teleported)
                {
                    // Position uses t unclamped and extrapolates past the newest snapshot, while
                    // facing caps t at 1 and never turns beyond the newest facing.
                    drawnPosition = beforePosition + (position - beforePosition) * t;
                    drawnFacing = LerpAngle(WireMapping.DequantizeFacing(before.Facing), facing, Math.Min(t, 1f));
                }
            }

            // The mob index is checked before the NPC index.
            var name = state.MobIndex >= 1 && state.MobIndex <= _mobs.Count
                ? _mobs[state.MobIndex - 1].Name
                : state.NpcIndex >= 1 && state.NpcIndex <= _npcs.Count
                    ? _npcs[state.NpcIndex - 1].Name
                    : null;

            // Cast progress is reported as 0 whenever no ability is being cast.
            into.Add(new EntityView(
                state.Id,
                state.Kind,
                drawnPosition,
                drawnFacing,
                state.Health,
                state.MaxHealth,
                (state.Flags & EntityFlags.Dead) != 0,
                (state.Flags & EntityFlags.InCombat) != 0,
                state.Level,
                name,
                state.CastAbility,
                state.CastAbility == 0 ? 0f : progress,
                (int)state.Faction,
                (state.Flags & EntityFlags.PvpFlagged) != 0,
                IsCompanionMob(state.MobIndex)));
        }
    }

    /// <summary>
    /// Uses the same 1-based lookup as the name, and an out-of-range index counts as not a
    /// companion.
    /// </summary>
    internal bool IsCompanionMob(int mobIndex)
        => mobIndex >= 1 && mobIndex <= _mobs.Count && _mobs[mobIndex - 1].IsCompanion;

    private static float TeleportDistance(long ticks) => 3f + 1f * ticks;

    /// <summary>Interpolates between two angles in radians along the shorter way round.</summary>
    internal static float LerpAngle(float from, float to, float t)
    {
        var delta = to - from;
        // Removes whole turns so delta lies within about half a turn. From 3.0 to -3.0, delta -6.0
        // becomes about 0.28, so the blend crosses π instead of going the long way round.
        delta -= MathF.Round(delta / MathF.Tau) * MathF.Tau;
        return from + delta * t;
    }
}
