namespace Renvevik.Content.Editing;

using Renvevik.Content.Typed;

/// <summary>
/// Pure edits to one zone document. Every edit returns a NEW document and leaves its input untouched.
/// An unknown placement id throws <see cref="KeyNotFoundException"/>.
/// </summary>
public static class ZoneEdits
{
    // The kind names these ids are slugged from.
    public const string SpawnKind = "spawn";
    public const string PropKind = "prop";
    public const string SpiritKind = "spirit";
    public const string NpcKind = "npc";

    // Placement positions are stored to 0.1m and prop scale and height offsets to 0.01.
    public static GroundPointDto Snap(float x, float z) => new() { X = Round(x), Z = Round(z) };

    /// One id namespace for every placement in a zone. NPC spawns, generic mob spawns, props and spirit
    /// points all share it.
    public static IEnumerable<string> PlacementIds(ZoneDto zone) =>
        zone.MobSpawns.Select(s => s.Id)
            .Concat(zone.Props.Select(p => p.Id))
            .Concat(zone.SpiritPoints.Select(s => s.Id))
            .Concat((zone.Npcs ?? []).Select(n => n.Id));

    // ---- NPC placements ----

    /// Place a named NPC. Position snaps to the 0.1m authoring grid.
    public static (ZoneDto Zone, string PlacementId) AddNpc(ZoneDto zone, string npcId, float x, float z)
    {
        // Placement ids are unique across every kind, so the new id is drawn against all ids
        // already in the zone, not just the NPC list.
        ArgumentNullException.ThrowIfNull(zone);
        var id = ContentIds.NextPlacementId(zone.Id, NpcKind, npcId, PlacementIds(zone));
        var placement = new NpcPlacementDto { Id = id, Npc = npcId, Position = Snap(x, z), RotationDeg = 0 };

        // Npcs may be null on a zone with no NPCs; treat that as empty so the first add creates
        // the list.
        var existing = zone.Npcs ?? Array.Empty<NpcPlacementDto>();
        return (zone with { Npcs = [.. existing, placement] }, id);
    }

    public static NpcPlacementDto? FindNpc(ZoneDto zone, string id) =>
        IndexOfNpc(zone, id) is { } index ? zone.Npcs![index] : null;

    /// Nudge heading by <paramref name="deltaDegrees"/> and wrap into [0, 360) — so repeated clicks and a
    /// negative delta both land in the normalised range.
    public static ZoneDto RotateNpc(ZoneDto zone, string id, float deltaDegrees)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // The wrap happens in SetNpcRotation, so the sum may leave [0, 360) here; 350 + 20 gives
        // 370, stored as 10.
        return IndexOfNpc(zone, id) is not { } i
            ? throw NotFound(zone, id)
            : SetNpcRotation(zone, id, zone.Npcs![i].RotationDeg + deltaDegrees);
    }

    public static ZoneDto SetNpcRotation(ZoneDto zone, string id, float degrees)
    {
        ArgumentNullException.ThrowIfNull(zone);
        return IndexOfNpc(zone, id) is not { } i
            ? throw NotFound(zone, id)
            : zone with
            {
                Npcs = Replace(zone.Npcs!, i, zone.Npcs![i] with { RotationDeg = WrapDegrees(degrees) }),
            };
    }

    // ---- spirit points ----

    /// Drop a spirit point. Position snaps to the 0.1m authoring grid.
    public static (ZoneDto Zone, string PlacementId) AddSpiritPoint(ZoneDto zone, string name, float x, float z)
    {
        ArgumentNullException.ThrowIfNull(zone);
        var id = ContentIds.NextPlacementId(zone.Id, SpiritKind, name, PlacementIds(zone));
        var placement = new SpiritPointDto { Id = id, Position = Snap(x, z) };

        return (zone with { SpiritPoints = [.. zone.SpiritPoints, placement] }, id);
    }

    public static SpiritPointDto? FindSpiritPoint(ZoneDto zone, string id) =>
        IndexOfSpirit(zone, id) is { } index ? zone.SpiritPoints[index] : null;

    /// Change a spirit point's faction. Pass null or "none" for a spirit point without a faction.
    public static ZoneDto SetSpiritFaction(ZoneDto zone, string id, string? factionId)
    {
        ArgumentNullException.ThrowIfNull(zone);
        return IndexOfSpirit(zone, id) is not { } i
            ? throw NotFound(zone, id)
            : zone with
            {
                SpiritPoints = Replace(zone.SpiritPoints, i,
                    zone.SpiritPoints[i] with { Faction = FactionEdits.IsNone(factionId) ? null : factionId }),
            };
    }

    // ---- placements: spawns and props ----

    /// Place a generic mob spawn (not a named NPC).
    public static (ZoneDto Zone, string PlacementId) AddMobSpawn(ZoneDto zone, string mobId, float x, float z)
    {
        ArgumentNullException.ThrowIfNull(zone);
        var id = ContentIds.NextPlacementId(zone.Id, SpawnKind, mobId, PlacementIds(zone));
        var placement = new MobSpawnDto { Id = id, Mob = mobId, Position = Snap(x, z) };

        return (zone with { MobSpawns = [.. zone.MobSpawns, placement] }, id);
    }

    public static (ZoneDto Zone, string PlacementId) AddProp(ZoneDto zone, string propId, float x, float z)
    {
        ArgumentNullException.ThrowIfNull(zone);
        var id = ContentIds.NextPlacementId(zone.Id, PropKind, propId, PlacementIds(zone));
        var placement = new PropPlacementDto { Id = id, Prop = propId, Position = Snap(x, z), RotationDeg = 0, Scale = 1 };

        return (zone with { Props = [.. zone.Props, placement] }, id);
    }

    /// Move any placement (spawn, prop, spirit point, NPC) to a new grid position. Position snaps to the
    /// 0.1m authoring grid.
    public static ZoneDto MovePlacement(ZoneDto zone, string id, float x, float z)
    {
        ArgumentNullException.ThrowIfNull(zone);
        var position = Snap(x, z);

        // Ids are unique across kinds, so the first list that holds the id is the only one. Props
        // are checked last and an id found nowhere throws.
        if (IndexOfSpawn(zone, id) is { } s)
            return zone with { MobSpawns = Replace(zone.MobSpawns, s, zone.MobSpawns[s] with { Position = position }) };
        if (IndexOfSpirit(zone, id) is { } sp)
            return zone with { SpiritPoints = Replace(zone.SpiritPoints, sp, zone.SpiritPoints[sp] with { Position = position }) };
        if (IndexOfNpc(zone, id) is { } n)
            return zone with { Npcs = Replace(zone.Npcs!, n, zone.Npcs![n] with { Position = position }) };
        return IndexOfProp(zone, id) is { } p
            ? zone with { Props = Replace(zone.Props, p, zone.Props[p] with { Position = position }) }
            : throw NotFound(zone, id);
    }

    /// Remove any placement by id. Throws for an unknown id.
    public static ZoneDto DeletePlacement(ZoneDto zone, string id)
    {
        ArgumentNullException.ThrowIfNull(zone);
        if (IndexOfSpawn(zone, id) is { } s)
            return zone with { MobSpawns = zone.MobSpawns.Where((_, i) => i != s).ToArray() };
        if (IndexOfSpirit(zone, id) is { } sp)
            return zone with { SpiritPoints = zone.SpiritPoints.Where((_, i) => i != sp).ToArray() };
        if (IndexOfNpc(zone, id) is { } n)
        {
            var npcs = zone.Npcs!.Where((_, i) => i != n).ToArray();
            // Removing the last NPC puts Npcs back to null, the same shape as a zone that never
            // had one.
            return zone with { Npcs = npcs.Length == 0 ? null : npcs };
        }
        return IndexOfProp(zone, id) is { } p
            ? zone with { Props = zone.Props.Where((_, i) => i != p).ToArray() }
            : throw NotFound(zone, id);
    }

    /// Nudge a prop's heading and wrap into [0, 360) — so repeated clicks and a
    /// negative delta both land in the normalized range.
    public static ZoneDto RotateProp(ZoneDto zone, string id, float deltaDegrees)
    {
        ArgumentNullException.ThrowIfNull(zone);
        return IndexOfProp(zone, id) is not { } i
            ? throw NotFound(zone, id)
            : SetPropTransform(zone, id, zone.Props[i].RotationDeg + deltaDegrees, zone.Props[i].Scale);
    }

    public static ZoneDto SetPropTransform(ZoneDto zone, string id, float rotationDegrees, float scale)
    {
        ArgumentNullException.ThrowIfNull(zone);
        return IndexOfProp(zone, id) is not { } i
            ? throw NotFound(zone, id)
            : zone with
            {
                Props = Replace(
                    zone.Props,
                    i,
                    zone.Props[i] with
                    {
                        RotationDeg = WrapDegrees(rotationDegrees),
                        Scale = Round(scale, 100),
                    }),
            };
    }

    /// Per-prop vertical display offset, snapped to 0.01m.
    public static ZoneDto SetPropHeightOffset(ZoneDto zone, string id, float meters)
    {
        ArgumentNullException.ThrowIfNull(zone);
        return IndexOfProp(zone, id) is not { } i
            ? throw NotFound(zone, id)
            : zone with
            {
                Props = Replace(zone.Props, i, zone.Props[i] with { HeightOffset = Round(meters, 100) }),
            };
    }

    // ---- zone settings ----

    public static ZoneDto MovePlayerSpawn(ZoneDto zone, float x, float z)
    {
        ArgumentNullException.ThrowIfNull(zone);
        return zone with { PlayerSpawn = Snap(x, z) };
    }

    public static ZoneDto Resize(ZoneDto zone, float sizeX, float sizeZ)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // Sizes snap to the same 0.1m grid as positions, with no lower bound, so zero or negative
        // sizes pass through.
        return zone with { SizeX = Round(sizeX), SizeZ = Round(sizeZ) };
    }

    public static MobSpawnDto? FindSpawn(ZoneDto zone, string id) =>
        IndexOfSpawn(zone, id) is { } index ? zone.MobSpawns[index] : null;

    public static PropPlacementDto? FindProp(ZoneDto zone, string id) =>
        IndexOfProp(zone, id) is { } index ? zone.Props[index] : null;

    /// Snap to a 1/steps grid (0.1m by default), midpoints away from zero.
    private static float Round(float value, float steps = 10f) =>
        MathF.Round(value * steps, MidpointRounding.AwayFromZero) / steps + 0f;

    /// Wrap to [0, 360). Round first so -0.0001 becomes 0 instead of 359.99.
    private static float WrapDegrees(float degrees)
    {
        // Headings are kept to whole degrees. The % operator keeps the sign of its left side, so
        // -30 gives -30 here and becomes 330 on the next line.
        var wrapped = MathF.Round(degrees, MidpointRounding.AwayFromZero) % 360;
        // Adding 0f turns -0 into +0, so the result is never stored as -0.
        return (wrapped < 0 ? wrapped + 360 : wrapped) + 0f;
    }

    private static int? IndexOfNpc(ZoneDto zone, string id)
    {
        var npcs = zone.Npcs ?? Array.Empty<NpcPlacementDto>();
        // Returns the first match only; this relies on ids being unique in the zone.
        for (var i = 0; i < npcs.Count; i++) if (npcs[i].Id == id) return i;
        return null;
    }

    private static int? IndexOfSpawn(ZoneDto zone, string id)
    {
        for (var i = 0; i < zone.MobSpawns.Count; i++)
            if (zone.MobSpawns[i].Id == id) return i;
        return null;
    }

    private static int? IndexOfSpirit(ZoneDto zone, string id)
    {
        for (var i = 0; i < zone.SpiritPoints.Count; i++)
            if (zone.SpiritPoints[i].Id == id) return i;
        return null;
    }

    private static int? IndexOfProp(ZoneDto zone, string id)
    {
        for (var i = 0; i < zone.Props.Count; i++)
            if (zone.Props[i].Id == id) return i;
        return null;
    }

    private static T[] Replace<T>(IReadOnlyList<T> list, int index, T item)
    {
        // Copies the list so the input zone's list is never changed, which keeps every edit pure.
        var next = list.ToArray();
        next[index] = item;
        return next;
    }

    /// <summary>
    /// The message names both the zone and the id so a failed edit can be traced.
    /// </summary>
    private static KeyNotFoundException NotFound(ZoneDto zone, string id) =>
        new($"Zone '{zone.Id}' has no placement '{id}'.");
}
