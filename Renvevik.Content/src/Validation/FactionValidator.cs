using Renvevik.Content.Typed;
using Renvevik.Sim;

namespace Renvevik.Content.Validation;

/// <summary>
/// <c>factions/*.json</c>: a faction's texts, color, start zone, start position and facing.
/// Its start position has to lie inside its start zone and not inside a prop's footprint,
/// so a new character never starts stuck. One faction's name may not equal another's, its
/// id may not differ from another's only in case, and neither may equal a talent path's id
/// or name, case-insensitively.
/// </summary>
public sealed class FactionValidator : IContentValidator
{
    public string Name => "faction";

    public const int MaxIdLength = 32;
    public const int MaxNameLength = 40;
    public const int MaxDescriptionLength = 300;

    public void Validate(ContentSet content, ContentValidationReport report)
    {
        // Zones and props are keyed by exact id, so a case-differing startZone or prop reference
        // is not found.
        Dictionary<string, ZoneDto> zones = ContentJson.ReadValid<ZoneDto>(content, "zones")
            .DistinctBy(z => z.Item2.Id, StringComparer.Ordinal)
            .ToDictionary(z => z.Item2.Id, z => z.Item2, StringComparer.Ordinal);
        Dictionary<string, PropDef> props = ContentJson.ReadValid<PropDto>(content, "props")
            .DistinctBy(p => p.Item2.Id, StringComparer.Ordinal)
            .ToDictionary(p => p.Item2.Id, p => SimContentLoader.MapProp(p.Item2), StringComparer.Ordinal);
        // Paths from all talent trees are flattened, so a clash with any tree's path is reported.
        TalentPathDto[] paths = ContentJson.ReadValid<TalentTreeDto>(content, "talents")
            .SelectMany(t => t.Item2.Paths)
            .ToArray();
        (ContentFile file, FactionDto faction)[] factions =
            ContentJson.ReadValid<FactionDto>(content, "factions").ToArray();

        foreach (var (file, faction) in factions)
        {
            // All three checks run for every faction and their problems are reported against that
            // faction's own file.
            foreach (string problem in Problems(faction, zones)
                         .Concat(StartInsideProp(faction, zones, props))
                         .Concat(LookAlikes(faction, factions.Select(f => f.Item2), paths)))
                report.Add(this, file.RelativePath, problem);
        }
    }

    /// <summary>Pure: the faction's name may not equal another faction's name, its id may not
    /// differ from another faction's id only in case, and neither its id nor its name may equal
    /// a talent path's id or name, every comparison case-insensitive.</summary>
    public static IEnumerable<string> LookAlikes(
        FactionDto faction, IEnumerable<FactionDto> factions, IEnumerable<TalentPathDto> paths)
    {
        ArgumentNullException.ThrowIfNull(faction);
        ArgumentNullException.ThrowIfNull(factions);
        ArgumentNullException.ThrowIfNull(paths);

        foreach (FactionDto other in factions)
        {
            // Skips itself and any faction with the exact same id; exact duplicates are left to
            // the duplicate-id check.
            if (ReferenceEquals(other, faction) || other.Id == faction.Id) continue;
            if (string.Equals(other.Name, faction.Name, StringComparison.OrdinalIgnoreCase))
                yield return $"name '{faction.Name}' is also the faction '{other.Id}''s name; every faction has its own name.";
            // Reached only when the ids differ ordinally, so a true hit here means they differ
            // just in case.
            if (string.Equals(other.Id, faction.Id, StringComparison.OrdinalIgnoreCase))
                yield return $"id '{faction.Id}' differs from the faction '{other.Id}' only in case; every faction has its own id.";
        }
        foreach (TalentPathDto path in paths)
        foreach (string needle in new[] { faction.Id, faction.Name }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!string.Equals(path.Id, needle, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(path.Name, needle, StringComparison.OrdinalIgnoreCase))
                continue;
            // A needle ordinally equal to the id is labelled "id"; otherwise it came from the
            // name.
            string field = string.Equals(needle, faction.Id, StringComparison.Ordinal) ? "id" : "name";
            yield return $"{field} '{needle}' is the talent path '{path.Id}' (\"{path.Name}\"); a faction never shares a talent path's id or name.";
        }
    }

    /// <summary>Pure: the start position has to be where a walking player could stand - not inside
    /// a prop's footprint in the start zone - so a new character never starts stuck.</summary>
    private static IEnumerable<string> StartInsideProp(
        FactionDto faction, IReadOnlyDictionary<string, ZoneDto> zones, IReadOnlyDictionary<string, PropDef> props)
    {
        // An unknown start zone yields nothing here; Problems reports that case.
        if (!zones.TryGetValue(faction.StartZone, out ZoneDto? zone)) yield break;

        // Only X and Z are tested; height plays no part in whether the start lies in a footprint.
        var start = new GroundPoint(faction.StartPosition.X, faction.StartPosition.Z);
        foreach (PropPlacementDto prop in zone.Props)
        {
            // Placements of unknown props are skipped rather than reported.
            if (!props.TryGetValue(prop.Prop, out PropDef? def)) continue;
            var placement = new PropPlacementDef(
                prop.Id, prop.Prop, new GroundPoint(prop.Position.X, prop.Position.Z),
                prop.RotationDeg * (MathF.PI / 180f), prop.Scale, prop.HeightOffset);
            if (Obstacles.Covers(def, placement, start))
                yield return $"startPosition ({faction.StartPosition.X}, {faction.StartPosition.Z}) is inside prop '{prop.Id}' (new characters would start inside it).";
        }
    }

    public static IEnumerable<string> Problems(FactionDto faction, IReadOnlyDictionary<string, ZoneDto> zones)
    {
        ArgumentNullException.ThrowIfNull(faction);
        ArgumentNullException.ThrowIfNull(zones);

        // The id length is capped at 32 to fit the characters table's faction column.
        if (faction.Id.Length > MaxIdLength)
            yield return $"id '{faction.Id}' must be at most {MaxIdLength} characters (the characters table's faction column).";

        foreach (string core in Text("name", faction.Name, MaxNameLength)
                     .Concat(Text("description", faction.Description, MaxDescriptionLength))
                     .Concat(Text("capital", faction.Capital, MaxNameLength))
                     .Concat(Text("startArea", faction.StartArea, MaxNameLength)))
            yield return core;

        if (!PropValidator.TryParseColor(faction.Color, out _))
            yield return $"color '{faction.Color}' must be written #rrggbb in lowercase hex, like #d9c27a.";

        if (!zones.TryGetValue(faction.StartZone, out ZoneDto? zone))
            yield return $"startZone '{faction.StartZone}' is not a zone id.";
        else if (!(faction.StartPosition.X >= 0) || !(faction.StartPosition.X <= zone.SizeX)
                 || !(faction.StartPosition.Z >= 0) || !(faction.StartPosition.Z <= zone.SizeZ))
            yield return $"startPosition ({faction.StartPosition.X}, {faction.StartPosition.Z}) is outside zone '{zone.Id}' (0..{zone.SizeX}, 0..{zone.SizeZ}).";

        // Facing is half-open: 0 is accepted, 360 is rejected, as are NaN and infinities.
        if (!float.IsFinite(faction.StartFacingDeg) || faction.StartFacingDeg is < 0 or >= 360)
            yield return $"startFacingDeg must be in [0, 360), was {faction.StartFacingDeg}.";
    }

    private static IEnumerable<string> Text(string field, string value, int max)
    {
        // Whitespace-only text counts as empty; length is counted in UTF-16 characters.
        if (string.IsNullOrWhiteSpace(value))
            yield return $"{field} must not be empty.";
        else if (value.Length > max)
            yield return $"{field} must be at most {max} characters, was {value.Length}.";
    }
}
