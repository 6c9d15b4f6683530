/*
 * Checks each zone file that reads as a ZoneDto: its placement ids, at least one spirit point, a
 * positive size, every placement inside that size, and its references to mobs, props, NPCs and
 * factions. Referenced ids come from RawIds, which reads the raw "id" field, so a file that fails
 * its typed read still counts as existing. All zones and all placement kinds share one dictionary
 * of placement ids, so a mob spawn in one zone and a prop in another can't share an id.
 */
using System.Text.Json;
using Renvevik.Content.Typed;

namespace Renvevik.Content.Validation;

/// <summary>Every zone's internal consistency (story 8.1): a positive size, every placed
/// mob and prop inside those bounds, a real mob, prop, NPC, or faction id behind each
/// placement, and a placement id that stays unique across the whole game.</summary>
public sealed class ZoneValidator : IContentValidator
{
    /// <summary>The tallest a prop may be raised above or sunk below the ground, in meters:
    /// enough for a mound or a platform a tower stands on, not enough to lift a prop out of
    /// its zone.</summary>
    public const float MaxPropHeightOffset = 5f;

    public string Name => "zone";

    public void Validate(ContentSet content, ContentValidationReport report)
    {
        HashSet<string> mobIds = RawIds(content, "mobs");
        HashSet<string> propIds = RawIds(content, "props");
        HashSet<string> npcIds = RawIds(content, "npcs");
        HashSet<string> factionIds = RawIds(content, "factions");
        // Maps each placement id to the relative path of the first file that used it, so a later
        // duplicate can name where the first one lives.
        Dictionary<string, string> placements = new(StringComparer.Ordinal);

        foreach ((ContentFile file, ZoneDto zone) in ContentJson.ReadValid<ZoneDto>(content, "zones"))
        {
            // Placement ids are registered before the size check below, so a zone with a bad size
            // still claims its ids and reports clashes.
            for (int i = 0; i < zone.MobSpawns.Count; i++)
                CheckPlacementId(file, $"mobSpawns[{i}]", zone.MobSpawns[i].Id, placements, report);
            for (int i = 0; i < zone.Props.Count; i++)
                CheckPlacementId(file, $"props[{i}]", zone.Props[i].Id, placements, report);
            for (int i = 0; i < zone.SpiritPoints.Count; i++)
                CheckPlacementId(file, $"spiritPoints[{i}]", zone.SpiritPoints[i].Id, placements, report);
            // Npcs may be null in a zone file; null is treated as no NPCs.
            IReadOnlyList<NpcPlacementDto> npcs = zone.Npcs ?? Array.Empty<NpcPlacementDto>();
            for (int i = 0; i < npcs.Count; i++)
                CheckPlacementId(file, $"npcs[{i}]", npcs[i].Id, placements, report);

            if (zone.SpiritPoints.Count == 0)
                report.Add(this, file.RelativePath,
                    "a zone needs at least one spirit point (spiritPoints), where dead players come back.");

            if (!PlayerDefaultsValidator.IsPositive(zone.SizeX) || !PlayerDefaultsValidator.IsPositive(zone.SizeZ))
            {
                report.Add(this, file.RelativePath,
                    $"sizeX and sizeZ must be positive numbers, were {zone.SizeX} and {zone.SizeZ}.");
                // Skips the rest of this zone, because bounds checks against a size that is not
                // positive and finite say nothing. The mob, prop, NPC and spirit-point references
                // in this zone also go unchecked.
                continue;
            }

            if (!Inside(zone, zone.PlayerSpawn))
                report.Add(this, file.RelativePath,
                    $"playerSpawn ({zone.PlayerSpawn.X}, {zone.PlayerSpawn.Z}) is outside the zone " +
                    $"(0..{zone.SizeX}, 0..{zone.SizeZ}).");

            for (int i = 0; i < zone.MobSpawns.Count; i++)
            {
                MobSpawnDto spawn = zone.MobSpawns[i];
                if (!mobIds.Contains(spawn.Mob))
                    report.Add(this, file.RelativePath,
                        $"mobSpawns[{i}] ({spawn.Id}) refers to mob '{spawn.Mob}', which does not exist.");
                if (!Inside(zone, spawn.Position))
                    report.Add(this, file.RelativePath,
                        $"mobSpawns[{i}] ({spawn.Id}) at ({spawn.Position.X}, {spawn.Position.Z}) is outside the zone " +
                        $"(0..{zone.SizeX}, 0..{zone.SizeZ}).");
            }

            for (int i = 0; i < zone.Props.Count; i++)
                CheckProp(file, zone, i, propIds, report);

            for (int i = 0; i < npcs.Count; i++)
            {
                NpcPlacementDto npc = npcs[i];
                if (!npcIds.Contains(npc.Npc))
                    report.Add(this, file.RelativePath,
                        $"npcs[{i}] ({npc.Id}) refers to NPC '{npc.Npc}', which does not exist.");
                if (!Inside(zone, npc.Position))
                    report.Add(this, file.RelativePath,
                        $"npcs[{i}] ({npc.Id}) at ({npc.Position.X}, {npc.Position.Z}) is outside the zone " +
                        $"(0..{zone.SizeX}, 0..{zone.SizeZ}).");
                // The range is half-open, so 359.9 passes and 360 fails. This gives each facing a
                // single spelling, since 0 and 360 are the same angle.
                if (!float.IsFinite(npc.RotationDeg) || npc.RotationDeg < 0 || npc.RotationDeg >= 360)
                    report.Add(this, file.RelativePath,
                        $"npcs[{i}] ({npc.Id}) rotationDeg must be in [0, 360), was {npc.RotationDeg}.");
            }

            for (int i = 0; i < zone.SpiritPoints.Count; i++)
            {
                SpiritPointDto point = zone.SpiritPoints[i];
                if (!Inside(zone, point.Position))
                    report.Add(this, file.RelativePath,
                        $"spiritPoints[{i}] ({point.Id}) at ({point.Position.X}, {point.Position.Z}) is outside the zone " +
                        $"(0..{zone.SizeX}, 0..{zone.SizeZ}).");
                // A spirit point without a faction is allowed; only a faction that is set must
                // exist.
                if (point.Faction is not null && !factionIds.Contains(point.Faction))
                    report.Add(this, file.RelativePath,
                        $"spiritPoints[{i}] ({point.Id}) faction '{point.Faction}' is not a faction id.");
            }
        }
    }

    /// <summary>The ids of the "id" field of every file in a category. Files that don't
    /// parse, or lack one, are simply not part of the set — the schema validator reports
    /// them, so a reference to one of them reads as the shortcoming it is.</summary>
    internal static HashSet<string> RawIds(ContentSet content, string category)
    {
        // Uses ordinal comparison, so ids match case-sensitively. The same id in two files
        // collapses to one entry.
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (ContentFile file in ContentJson.InCategory(content, category))
        {
            if (file.Root.ValueKind == JsonValueKind.Object
                && file.Root.TryGetProperty("id", out JsonElement idElement)
                && idElement.ValueKind == JsonValueKind.String)
            {
                ids.Add(idElement.GetString()!);
            }
        }
        return ids;
    }

    private void CheckProp(ContentFile file, ZoneDto zone, int i,
        HashSet<string> propIds, ContentValidationReport report)
    {
        PropPlacementDto placement = zone.Props[i];
        string where = $"props[{i}] ({placement.Id})";

        if (!propIds.Contains(placement.Prop))
            report.Add(this, file.RelativePath,
                $"{where} refers to prop '{placement.Prop}', which does not exist.");
        if (!Inside(zone, placement.Position))
            report.Add(this, file.RelativePath,
                $"{where} at ({placement.Position.X}, {placement.Position.Z}) is outside the zone " +
                $"(0..{zone.SizeX}, 0..{zone.SizeZ}).");
        // IsPositive rejects NaN and infinity as well as zero and negatives.
        if (!PlayerDefaultsValidator.IsPositive(placement.Scale))
            report.Add(this, file.RelativePath,
                $"{where} scale must be a positive number, was {placement.Scale}.");
        // 359.9 passes, while 360 and -0.1 fail. IsFinite is needed because NaN would slip past
        // both comparisons.
        if (!float.IsFinite(placement.RotationDeg) || placement.RotationDeg < 0 || placement.RotationDeg >= 360)
            report.Add(this, file.RelativePath,
                $"{where} rotationDeg must be at least 0 and below 360, was {placement.RotationDeg}.");
        // The absolute value keeps the band symmetric: -5 and 5 pass, while 5.1 and -5.1 fail.
        // IsFinite is needed because MathF.Abs(NaN) > 5 is false.
        if (!float.IsFinite(placement.HeightOffset) || MathF.Abs(placement.HeightOffset) > MaxPropHeightOffset)
            report.Add(this, file.RelativePath,
                $"{where} heightOffset must be between -{MaxPropHeightOffset} and {MaxPropHeightOffset} meters, " +
                $"was {placement.HeightOffset}.");
    }

    private void CheckPlacementId(ContentFile file, string where, string id,
        Dictionary<string, string> seen, ContentValidationReport report)
    {
        // A malformed id returns before it is registered, so a repeat of it is reported as
        // malformed again, not as a duplicate.
        if (!ContentIds.IsPlacementId(id))
        {
            report.Add(this, file.RelativePath,
                $"{where} id '{id}' must be lowercase words joined by '_' and '.', " +
                $"like 'training_field.spawn.reedgnaw_01'.");
            return;
        }
        // TryAdd keeps the first path, so seen[id] names the first file. That may be the current
        // file when one zone repeats an id.
        if (!seen.TryAdd(id, file.RelativePath))
            report.Add(this, file.RelativePath,
                $"{where} id '{id}' is used twice (also in {seen[id]}).");
    }

    /// <summary>
    /// Both edges are inclusive and height is ignored: with sizeX 100, x = 100 is inside and x =
    /// 100.01 is not. A NaN coordinate fails every comparison, so it reads as outside.
    /// </summary>
    private static bool Inside(ZoneDto zone, GroundPointDto p) =>
        p.X >= 0f && p.X <= zone.SizeX && p.Z >= 0f && p.Z <= zone.SizeZ;
}
