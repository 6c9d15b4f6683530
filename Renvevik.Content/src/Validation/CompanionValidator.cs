/*
 * Checks each companion card that reads as a typed record against fixed field ranges, rejects a
 * companion whose id is also a mob id, and runs its ability list through the shared mob ability
 * check. It then scans every readable ability for summonCompanion effects that name an unknown
 * companion. Problems is public and needs only the record, so it can run on one card alone; Range
 * gives at most one message per field. Every finding goes into the shared report under the tag
 * "companion".
 */
using Renvevik.Content.Typed;

namespace Renvevik.Content.Validation;

/// <summary>
/// Companion cards: a valid <c>companion</c> file stubs a mob of the same id, so the id must
/// never be a mob's one, and every <c>summonCompanion</c> effect that names one must name a
/// real companion.
/// </summary>
public sealed class CompanionValidator : IContentValidator
{
    /// <summary>
    /// Tag stored as the Validator of every ContentIssue this class adds.
    /// </summary>
    public string Name => "companion";

    /// <summary>
    /// Public limits that also appear in messages; the other Range bounds (swing timer 1..400, move
    /// speed 50..300, pvp damage 0..100, threat 1..1000) are written inline in Problems.
    /// </summary>
    public const int MaxNameLength = 40;
    public const int MaxPercent = 500;
    public const int MaxLimit = 20;
    public const int MaxTicks = 72000;
    public const float MaxDistance = 100f;

    public void Validate(ContentSet content, ContentValidationReport report)
    {
        // Keyed by id with ordinal comparison; when two valid abilities share an id, the first one
        // is kept and the duplicate-id check reports the others.
        Dictionary<string, AbilityDto> abilities = ContentJson.ReadValid<AbilityDto>(content, "abilities")
            .GroupBy(a => a.Item2.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Item2, StringComparer.Ordinal);
        // Membership sets used by the clash test on each companion and by the summonCompanion scan
        // below.
        HashSet<string> mobIds = ZoneValidator.RawIds(content, "mobs");
        HashSet<string> companionIds = ZoneValidator.RawIds(content, "companions");

        foreach ((ContentFile file, CompanionDto comp) in ContentJson.ReadValid<CompanionDto>(content, "companions"))
        {
            // Problems is a lazy iterator, so this loop is what runs the checks; each message
            // becomes its own issue.
            foreach (string problem in Problems(comp))
                report.Add(this, file.RelativePath, problem);

            if (mobIds.Contains(comp.Id))
                report.Add(this, file.RelativePath,
                    $"id '{comp.Id}' is also a mob's id (the companion's stub mob would clash with it).");

            // A null ability list counts as empty, so a companion with no abilities goes through
            // the mob check with nothing to check.
            MobValidator.CheckMobAbilities(this, file, comp.Abilities ?? [], abilities, report);
        }

        // A summonCompanion effect must name a real companion - validated where the ability is
        // declared.
        foreach ((ContentFile file, AbilityDto ability) in ContentJson.ReadValid<AbilityDto>(content, "abilities"))
            for (int n = 0; n < ability.Effects.Count; n++)
            {
                AbilityEffectDto effect = ability.Effects[n];
                // The Kind match is exact and case-sensitive, and a blank companion name is
                // skipped here; n goes into the message, for example "effects[2]
                // (summonCompanion): ...".
                if (effect.Kind == "summonCompanion" && !string.IsNullOrWhiteSpace(effect.Companion)
                                                     && !companionIds.Contains(effect.Companion))
                    report.Add(this, file.RelativePath,
                        $"effects[{n}] (summonCompanion): companion '{effect.Companion}' is not a companion id.");
            }
    }

    public static IEnumerable<string> Problems(CompanionDto c)
    {
        // In an iterator method this null check runs only when enumeration starts, not at the
        // call.
        ArgumentNullException.ThrowIfNull(c);

        // The else keeps the name to at most one message: empty, or too long.
        if (string.IsNullOrWhiteSpace(c.Name))
            yield return "name must not be empty.";
        else if (c.Name.Length > MaxNameLength)
            yield return $"name must be at most {MaxNameLength} characters, was {c.Name.Length}.";

        // Each Range adds zero or one message, in this field order, with inclusive bounds;
        // swingTimerTicks 0 gives "swingTimerTicks must be from 1 to 400, was 0.", while
        // guardPercent 0 passes where healthPercent 0 fails.
        foreach (string p in Range("healthPercent", c.HealthPercent, 1, MaxPercent)
                     .Concat(Range("damagePercent", c.DamagePercent, 1, MaxPercent))
                     .Concat(Range("swingTimerTicks", c.SwingTimerTicks, 1, 400))
                     .Concat(Range("moveSpeedPercent", c.MoveSpeedPercent, 50, 300))
                     .Concat(Range("guardPercent", c.GuardPercent, 0, MaxPercent))
                     .Concat(Range("pvpDamagePercent", c.PvpDamagePercent, 0, 100))
                     .Concat(Range("threatPercent", c.ThreatPercent, 1, 1000))
                     .Concat(Range("limit", c.Limit, 1, MaxLimit))
                     .Concat(Range("lifetimeTicks", c.LifetimeTicks, 0, MaxTicks))
                     .Concat(Range("lostWaitTicks", c.LostWaitTicks, 0, MaxTicks)))
            yield return p;

        // A range of exactly 100 passes; anything above it or failing IsPositive is reported.
        if (!PlayerDefaultsValidator.IsPositive(c.AttackRange) || c.AttackRange > MaxDistance)
            yield return $"attackRange must be a positive number up to {MaxDistance} m, was {c.AttackRange}.";
        if (!PlayerDefaultsValidator.IsPositive(c.FollowDistance))
            yield return $"followDistance must be a positive number, was {c.FollowDistance}.";
        // The leash must be strictly beyond the follow distance: with follow 3, leash 3 fails and
        // leash 3.5 passes; a NaN or infinite leash fails IsFinite.
        if (!float.IsFinite(c.LeashDistance) || c.LeashDistance > MaxDistance || c.LeashDistance <= c.FollowDistance)
            yield return $"leashDistance ({c.LeashDistance}) must be above followDistance ({c.FollowDistance}) and at most {MaxDistance} m.";
    }

    /// <summary>
    /// Nothing is checked until the Concat chain in Problems enumerates this.
    /// </summary>
    private static IEnumerable<string> Range(string field, int value, int min, int max)
    {
        if (value < min || value > max)
            yield return $"{field} must be from {min} to {max}, was {value}.";
    }
}
