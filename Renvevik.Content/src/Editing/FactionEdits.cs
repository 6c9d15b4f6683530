using Renvevik.Content.Typed;
using Renvevik.Sim;

namespace Renvevik.Content.Editing;

/// <summary>
/// Tools over factions (slice 5.12 Part A): which faction a mob belongs to, the faction's own editable parts, and the facts the Factions page reads.
/// All pure.
/// </summary>
public static class FactionEdits
{
    /// <summary>The dropdown's empty choice, stored as the absent field rather than a string of its own.</summary>
    public const string None = "(none)";

    /// <summary>The choices a faction field offers: the empty choice first, then every faction id in the given order.</summary>
    public static IReadOnlyList<string> Options(IReadOnlyList<string> factionIds)
    {
        ArgumentNullException.ThrowIfNull(factionIds);
        // The empty choice always comes first, so the dropdown defaults to no faction; a faction
        // id equal to "(none)" would be indistinguishable from it.
        return new[] { None }.Concat(factionIds).ToArray();
    }

    /// <summary>A field, for a mob form, over which faction the mob belongs to (none = an ordinary mob). Its guards' rules are slice 5.12 Part B.</summary>
    public static FormField<MobDto> MobField(IReadOnlyList<string> factionIds)
        => ContentForms.ChoiceField<MobDto>("faction", "Faction", Options(factionIds), "The faction it belongs to (a camp's guards), or (none) for an ordinary mob. Guards' rules come with slice 5.12 Part B.",
            get: mob => mob.Faction ?? None, with: (mob, value) => SetMobFaction(mob, value));

    /// <summary>The mob, belonging to <paramref name="factionId"/> (or to no faction, for <see cref="None"/>).</summary>
    public static MobDto SetMobFaction(MobDto mob, string factionId)
    {
        ArgumentNullException.ThrowIfNull(mob);
        // The mob is copied with a new Faction; the passed mob is left as it was. A faction id not
        // in the list is stored as given.
        return mob with { Faction = IsNone(factionId) ? null : factionId };
    }

    /// <summary>
    /// Null, empty and the dropdown's own "(none)" all mean no faction, so every path that stores a
    /// faction passes through here and saves null rather than a string.
    /// </summary>
    public static bool IsNone(string factionId) => string.IsNullOrEmpty(factionId) || factionId == None;

    /// <summary>Where a faction's file lives: factions/&lt;id&gt;.json.</summary>
    public static string FactionPath(string id) => "factions/" + id + ".json";

    /// <summary>
    /// A new faction, copying every value of <paramref name="startLike"/> except its id and name,
    /// with placeholder description, capital and start area for the author to fill in.
    /// </summary>
    public static FactionDto NewFaction(string id, string name, FactionDto startLike)
    {
        ArgumentNullException.ThrowIfNull(startLike);
        // Everything else, such as color, start zone, position and facing, is copied from
        // startLike; placeholders mark the text the author must replace.
        return startLike with
        {
            Id = id,
            Name = name,
            Description = "PLACEHOLDER: who they are, in one or two sentences.",
            Capital = "PLACEHOLDER",
            StartArea = "PLACEHOLDER",
        };
    }

    /// <summary>
    /// One field per faction value, for the Factions page.
    /// </summary>
    public static IReadOnlyList<FormField<FactionDto>> Fields(IReadOnlyList<string> zoneIds)
    {
        ArgumentNullException.ThrowIfNull(zoneIds);
        // Both start fields share the key "startPosition"; each writes only its own axis through a
        // copy of the point, so the other axis is kept.
        return new[]
        {
            ContentForms.LongTextField<FactionDto>("name", "Name", 40,
                "Display name. Never the same as another faction's, nor a talent path's id or name.",
                get: f => f.Name, with: (f, v) => f with { Name = v }),
            ContentForms.LongTextField<FactionDto>("description", "Description", 300,
                "One or two sentences for the faction choice at character creation.",
                get: f => f.Description, with: (f, v) => f with { Description = v }),
            ContentForms.LongTextField<FactionDto>("capital", "Capital", 40,
                "Its capital's name (lore; no zone yet).",
                get: f => f.Capital, with: (f, v) => f with { Capital = v }),
            ContentForms.LongTextField<FactionDto>("startArea", "Start area", 40,
                "Its starting area's name (a placeholder camp until Phase 10).",
                get: f => f.StartArea, with: (f, v) => f with { StartArea = v }),
            ContentForms.LongTextField<FactionDto>("color", "Color", 7,
                "Its banner color, #rrggbb in lowercase hex (not a nameplate color: those say who may attack whom).",
                get: f => f.Color, with: (f, v) => f with { Color = v }),
            ContentForms.ChoiceField<FactionDto>("startZone", "Start zone", zoneIds,
                "The zone its new characters start in.",
                get: f => f.StartZone, with: (f, v) => f with { StartZone = v }),
            ContentForms.FloatField<FactionDto>("startPosition", "Start X", 0f, 2000f,
                "Where its new characters start, inside the zone and not inside a prop.",
                get: f => f.StartPosition.X, with: (f, v) => f with { StartPosition = f.StartPosition with { X = v } }),
            ContentForms.FloatField<FactionDto>("startPosition", "Start Z", 0f, 2000f,
                "Where its new characters start, inside the zone and not inside a prop.",
                get: f => f.StartPosition.Z, with: (f, v) => f with { StartPosition = f.StartPosition with { Z = v } }),
            ContentForms.FloatField<FactionDto>("startFacingDeg", "Start facing (deg)", 0f, 359.9f,
                "Which way they face, degrees in [0, 360) (0 = +Z, 90 = +X).",
                get: f => f.StartFacingDeg, with: (f, v) => f with { StartFacingDeg = v }),
        };
    }

    /// <summary>
    /// Start Here for a faction: the given ground point, both axes rounded to one decimal place so the saved file reads evenly.
    /// Which zone it is in is the faction's own StartZone.
    /// </summary>
    public static FactionDto MoveStart(FactionDto faction, float x, float z)
    {
        ArgumentNullException.ThrowIfNull(faction);
        // MathF.Round uses banker's rounding at exact halves of the float, e.g. 12.34 becomes 12.3
        // and 12.36 becomes 12.4. The zone is left unchanged.
        return faction with { StartPosition = new GroundPointDto { X = MathF.Round(x, 1), Z = MathF.Round(z, 1) } };
    }

    /// <summary>The factions opposing <paramref name="factionId"/>, in the order the given ids list them (none when the id is not among them).</summary>
    public static IReadOnlyList<string> HostileTo(string factionId, IReadOnlyList<string> factionIds)
    {
        ArgumentNullException.ThrowIfNull(factionIds);
        // Positions are 1-based so a missing id (IndexOf gives -1) becomes 0, the "not listed"
        // case; FactionRules.Opposing is then asked with 1-based positions for both sides, e.g.
        // the third id is 3.
        var self = 1 + IndexOf(factionIds, factionId);
        return self == 0
            ? Array.Empty<string>()
            : new List<string>(factionIds.Where((_, i) => FactionRules.Opposing(self, i + 1))).AsReadOnly();
    }

    /// <summary>Every mob in the given set whose faction is the given one, in id order (a faction's guards).</summary>
    public static IReadOnlyList<MobDto> Guards(string factionId, IEnumerable<MobDto> mobs)
    {
        ArgumentNullException.ThrowIfNull(mobs);
        List<MobDto> picked = new();
        // Ordinal ordering by id keeps the list the same on every machine and culture, whatever
        // order the mobs came in. A null factionId picks the unaffiliated mobs.
        picked.AddRange(mobs.Where(m => m.Faction == factionId).OrderBy(m => m.Id, StringComparer.Ordinal));
        return picked.AsReadOnly();
    }

    /// <summary>Every mob in the given set that belongs to no faction, in id order.</summary>
    public static IReadOnlyList<MobDto> NotInAFaction(IEnumerable<MobDto> mobs)
    {
        ArgumentNullException.ThrowIfNull(mobs);
        List<MobDto> picked = new();
        // Only a null Faction counts; an empty string would be left out here, though IsNone treats
        // it as no faction.
        picked.AddRange(mobs.Where(m => m.Faction == null).OrderBy(m => m.Id, StringComparer.Ordinal));
        return picked.AsReadOnly();
    }

    /// <summary>Each spirit point of the faction, as the id of the zone it belongs to and its own id, ordered by zone id then by the point's id.</summary>
    public static IReadOnlyList<(string Zone, string Clause)> SpiritPoints(
        string factionId, IEnumerable<ZoneDto> zones)
    {
        ArgumentNullException.ThrowIfNull(zones);
        List<(string Zone, string Clause)> picked = new();
        // Spirit points are flattened across zones before sorting, so the order is by zone id then
        // point id, not the zones' own order.
        picked.AddRange(zones
            .SelectMany(z => z.SpiritPoints.Where(s => s.Faction == factionId).Select(s => (Zone: z.Id, Clause: s.Id)))
            .OrderBy(p => p.Zone, StringComparer.Ordinal)
            .ThenBy(p => p.Clause, StringComparer.Ordinal));
        return picked.AsReadOnly();
    }

    private static int IndexOf(IReadOnlyList<string> ids, string id)
    {
        for (int i = 0; i < ids.Count; i++)
        {
            // Ordinal match: ids differing only in case are different factions.
            if (string.Equals(ids[i], id, StringComparison.Ordinal))
            {
                return i;
            }
        }
        return -1;
    }
}
