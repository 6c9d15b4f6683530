using Renvevik.Content.Typed;
using Renvevik.Sim;

namespace Renvevik.Content.Validation;

/// <summary>Every mob's own numbers: it must be able to fight and live (positive health and
/// a level within the level cap), must ask for what the sim can handle, and points at things
/// that exist — its loot table, and (when set) a faction (story 5.2).</summary>
public sealed class MobValidator : IContentValidator
{
    /// <summary>A mob uses at most this many abilities, so content authoring reports a
    /// problem (N abilities, max N) in its own words.</summary>
    public const int MaxMobAbilities = 8;

    public string Name => "mob";

    public void Validate(ContentSet content, ContentValidationReport report)
    {
        // The first valid progression file gives the level cap; with none, levelCap stays null and
        // only the lower bound of 1 is checked.
        int? levelCap = ContentJson.ReadValid<ProgressionDto>(content, "progression")
            .Select(p => (int?)p.Value.MaxLevel).FirstOrDefault();
        HashSet<string> lootTableIds = ZoneValidator.RawIds(content, "loot");
        HashSet<string> factionIds = ZoneValidator.RawIds(content, "factions");
        // When two ability files share an id, the first one read is kept, so this validator
        // still runs and reports.
        Dictionary<string, AbilityDto> abilities = ContentJson
            .ReadValid<AbilityDto>(content, "abilities")
            .GroupBy(a => a.Value.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);

        foreach ((ContentFile file, MobDto mob) in ContentJson.ReadValid<MobDto>(content, "mobs"))
        {
            // A missing abilities list is treated as empty, so a mob with none passes the ability
            // checks.
            CheckMobAbilities(this, file, mob.Abilities ?? Array.Empty<string>(), abilities, report);

            if (string.IsNullOrWhiteSpace(mob.Name))
                report.Add(this, file.RelativePath, "name must not be empty.");
            if (mob.MaxHealth <= 0)
                report.Add(this, file.RelativePath,
                    $"maxHealth must be positive, was {mob.MaxHealth}.");
            // The cap is printed in the invariant culture so the message reads the same on every
            // machine; "?" stands in when there is no cap.
            if (mob.Level < 1 || (levelCap is { } cap && mob.Level > cap))
                report.Add(this, file.RelativePath,
                    $"level must be from 1 to the level cap ({levelCap?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?"}), was {mob.Level}.");
            if (mob.XpBase < 0)
                report.Add(this, file.RelativePath,
                    $"xpBase must be 0 or more, was {mob.XpBase}.");
            if (!PlayerDefaultsValidator.IsPositive(mob.MoveSpeed))
                report.Add(this, file.RelativePath,
                    $"moveSpeed must be a positive number, was {mob.MoveSpeed}.");
            if (!PlayerDefaultsValidator.IsPositive(mob.AggroRadius))
                report.Add(this, file.RelativePath,
                    $"aggroRadius must be a positive number, was {mob.AggroRadius}.");
            else if (!float.IsFinite(mob.LeashDistance) || mob.LeashDistance <= mob.AggroRadius)
                report.Add(this, file.RelativePath,
                    $"leashDistance ({mob.LeashDistance}) must be greater than aggroRadius ({mob.AggroRadius}).");

            if (mob.LootTable is not null && !lootTableIds.Contains(mob.LootTable))
                report.Add(this, file.RelativePath,
                    $"lootTable '{mob.LootTable}' is not a loot table id.");

            if (mob.Faction is not null && !factionIds.Contains(mob.Faction))
                report.Add(this, file.RelativePath,
                    $"faction '{mob.Faction}' is not a faction id.");

            // Guards and town folk pay no XP and drop nothing (story 5.2): a faction mob with
            // either set would farm a level or empty a corpse, both side exploits the design
            // forbids. Caught here at content level, not only when combat meets it.
            if (mob.Faction is not null && mob.XpBase != 0)
                report.Add(this, file.RelativePath,
                    $"a mob with a faction must have xpBase 0 (guards give no XP), was {mob.XpBase}.");
            if (mob.Faction is not null && mob.LootTable is not null)
                report.Add(this, file.RelativePath,
                    $"a mob with a faction must have no lootTable (guards drop nothing), was '{mob.LootTable}'.");

            CombatRules.Check(this, file, mob, report);
        }
    }

    /// <summary>A mob's ability list against the rules a mob's fights must satisfy: at
    /// most eight, each id real, listed once, and an enemy or self target (a mob has no
    /// friendly target), with no cost, no area around the caster and no self movement (a mob
    /// has no resource and isn't moved by its own ability yet).</summary>
    internal static void CheckMobAbilities(IContentValidator validator, ContentFile file,
        IReadOnlyList<string> list, Dictionary<string, AbilityDto> abilities, ContentValidationReport report)
    {
        // Exceeding the limit is reported once, but every entry is still checked so all other
        // faults show too.
        if (list.Count > MaxMobAbilities)
            report.Add(validator, file.RelativePath,
                $"abilities must have at most {MaxMobAbilities} abilities, had {list.Count}.");
        HashSet<string> listed = new(StringComparer.Ordinal);
        for (int i = 0; i < list.Count; i++)
        {
            string where = $"abilities[{i}] ({list[i]})";
            if (!abilities.TryGetValue(list[i], out AbilityDto? ability))
            {
                report.Add(validator, file.RelativePath,
                    $"{where} refers to ability '{list[i]}', which does not exist.");
                // An unknown id can't be checked further, and it also isn't added to the listed
                // set, so an unknown id repeated reports "does not exist" twice rather than
                // "listed twice".
                continue;
            }
            // HashSet.Add returns false on the second occurrence, so a duplicate is reported at
            // each repeat after the first.
            if (!listed.Add(list[i]))
                report.Add(validator, file.RelativePath, $"{where} is listed twice.");
            if (ability.Target is not ("enemy" or "self"))
                report.Add(validator, file.RelativePath,
                    $"{where} must be an enemy or self ability (a mob has no friendly target), was '{ability.Target}'.");
            // Any rank with a positive cost counts; a null rank cost passes, and a missing ranks
            // list is treated as empty.
            if (ability.Cost != 0 || ability.ExtraCost != 0
                || (ability.Ranks ?? Array.Empty<AbilityRankDto>()).Any(r => r.Cost is > 0))
                report.Add(validator, file.RelativePath,
                    $"{where} must cost nothing (a mob has no resource).");
            if (ability.Effects.Any(e => e.Kind == "area" && AbilityValidator.IsAroundCaster(e.Shape)))
                report.Add(validator, file.RelativePath,
                    $"{where} can't be an area around the caster (not for mobs yet).");
            if (ability.Effects.Any(e => e.Kind == "move"))
                report.Add(validator, file.RelativePath,
                    $"{where} can't move its user (movement abilities are not for mobs yet).");
        }
    }
}
