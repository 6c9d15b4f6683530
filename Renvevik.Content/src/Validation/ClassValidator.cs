/*
 * Checks every valid class definition against the progression's level cap and the ability and item
 * content, adding one report entry per problem found. Validate builds the lookups once: the level
 * cap, all ability and item ids, and the typed definitions of those that read. It then runs the
 * resource, ability and starting-kit checks on each class before checking the class's own name and
 * stat fields. The helpers share no state between classes; each call builds its own sets.
 */
using Renvevik.Content.Typed;

namespace Renvevik.Content.Validation;

/// <summary>
/// Classes: a name, positive base stats and gains, a resource within bounds,
/// abilities that exist, each once, in distinct action-bar slots at levels up
/// to the level cap, and a starting kit that exists and fits.
/// </summary>
public sealed class ClassValidator : IContentValidator
{
    /// <summary>The action-bar slots an ability may be placed in.</summary>
    public const int ActionBarSlots = 36;
    /// <summary>
    /// Upper bound for the resource's max and for its per-hit, decay and flat regen amounts.
    /// </summary>
    public const int MaxResource = 10000;
    public string Name => "class";

    public void Validate(ContentSet content, ContentValidationReport report)
    {
        // Takes MaxLevel from the first valid progression file; stays null when there is none, and
        // the checks below then fall back or skip the upper bound.
        int? maxLevel = ContentJson
            .ReadValid<ProgressionDto>(content, "progression")
            .Select(p => (int?)p.Item2.MaxLevel)
            .FirstOrDefault();
        // Existence is judged from the raw ids, while the dictionaries hold only definitions that
        // read as typed DTOs, so an id can exist here without an entry below.
        HashSet<string> abilityIds = ZoneValidator.RawIds(content, "abilities");
        // Grouping before ToDictionary keeps the first definition of a repeated id instead of
        // throwing on the duplicate key.
        var abilities = ContentJson.ReadValid<AbilityDto>(content, "abilities")
            .GroupBy(a => a.Item2.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Item2, StringComparer.Ordinal);
        var items = ContentJson.ReadValid<ItemDto>(content, "items")
            .GroupBy(i => i.Item2.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Item2, StringComparer.Ordinal);
        HashSet<string> itemIds = ZoneValidator.RawIds(content, "items");
        foreach (var (file, cls) in ContentJson.ReadValid<ClassDto>(content, "classes"))
        {
            CheckResource(file, cls.Resource, report);
            CheckAbilities(file, cls, maxLevel, abilityIds, abilities, report);
            CheckKit(file, cls, itemIds, items, report);
            if (string.IsNullOrWhiteSpace(cls.Name))
                report.Add(this, file.RelativePath, "name must not be empty.");
            foreach (var (stat, value) in Stats(cls.BaseStats))
                if (value < 1)
                    report.Add(this, file.RelativePath,
                        $"baseStats.{stat} must be at least 1, was {value}.");
            foreach (var (stat, gain) in Stats(cls.GainTenthsPerLevel))
                if (gain < 1)
                    report.Add(this, file.RelativePath,
                        $"gainTenthsPerLevel.{stat} must be positive (tenths of a point per level), was {gain}.");
            // LaterGain checks come last, so the continue below skips nothing else for this class.
            LaterGainDto? later = cls.LaterGain;
            if (later is null) continue;
            // Without a progression the cap is taken as 1000, so fromLevel may reach 999; with a
            // cap of 60 it must be 2 to 59.
            int firstLevel = (maxLevel ?? 1000) - 1;
            if (later.FromLevel is < 2 || later.FromLevel > firstLevel)
                report.Add(this, file.RelativePath,
                    $"laterGain.fromLevel must be from 2 to {firstLevel} (below the level cap), was {later.FromLevel}.");
            foreach (var (stat, gain) in Stats(later.GainTenthsPerLevel))
                if (gain is < 1 or > 100)
                    report.Add(this, file.RelativePath,
                        $"laterGain.gainTenthsPerLevel.{stat} must be from 1 to 100 (tenths of a point per level), was {gain}.");
        }
    }

    /// <summary>
    /// The four stats in a fixed order, paired with the names used in report messages.
    /// </summary>
    static (string name, int value)[] Stats(StatsDto s) =>
    [
        ("brawn", s.Brawn), ("grace", s.Grace), ("heart", s.Heart), ("wits", s.Wits),
    ];

    /// <summary>
    /// Every starting item exists, is listed once with a count from 1 to 1000,
    /// and fits: what a level-1 character of the class can wear takes its slot,
    /// bags fill up to four bag slots, and the rest must stack into the 16
    /// backpack places a new character has.
    /// </summary>
    void CheckKit(ContentFile file, ClassDto cls, HashSet<string> itemIds,
        IReadOnlyDictionary<string, ItemDto> items, ContentValidationReport report)
    {
        // Holds the item ids already listed, to catch duplicates; it does not track what is worn.
        var worn = new HashSet<string>(StringComparer.Ordinal);
        // Equipment slots already taken by an earlier kit item, so only the first item per slot is
        // worn.
        var wornSlots = new HashSet<string>(StringComparer.Ordinal);
        // Bag slots filled so far across the whole kit, capped at four.
        int extraBags = 0;
        long backpackPlaces = 0;
        for (int i = 0; i < cls.StartingItems.Count; i++)
        {
            StartingItemDto kit = cls.StartingItems[i];
            string where = $"startingItems[{i}] ({kit.Item})";
            if (!itemIds.Contains(kit.Item))
            {
                report.Add(this, file.RelativePath,
                    $"{where} refers to item '{kit.Item}', which does not exist.");
                continue;
            }
            // A duplicate is reported but still counted toward the backpack places below.
            if (!worn.Add(kit.Item))
                report.Add(this, file.RelativePath,
                    $"{where} is listed twice; give a count instead.");
            // A count out of range skips the fit calculation for this entry.
            if (kit.Count is < 1 or > 1000)
            {
                report.Add(this, file.RelativePath,
                    $"{where} count must be from 1 to 1000, was {kit.Count}.");
                continue;
            }
            // Also skips stack sizes below 1, which would break the division below.
            if (!items.TryGetValue(kit.Item, out ItemDto? item) || item.StackSize < 1)
                continue; // caught above, or by the item validator
            int left = kit.Count;
            // Wearable at level 1 when the required level is at most 1 and the item names no
            // classes or names this one.
            bool worn1 = item.RequiredLevel <= 1 && (item.Classes is null || item.Classes.Contains(cls.Id));
            // One copy goes on the body only if its slot is still free.
            if (worn1 && item.Slot is { } slot && wornSlots.Add(slot))
                left--;
            // Further copies of a wearable bag fill bag slots until four are used; any beyond that
            // go to the backpack.
            if (worn1 && item.Kind == "bag")
                while (left > 0 && extraBags < 4)
                {
                    extraBags++;
                    left--;
                }
            // Ceiling division gives stacks needed: 25 left with a stack size of 20 gives
            // (25+19)/20 = 2; 0 left gives 0.
            backpackPlaces += (left + item.StackSize - 1) / item.StackSize;
        }
        // Judged once for the whole kit, after every entry has been counted.
        if (backpackPlaces > 16)
            report.Add(this, file.RelativePath,
                $"startingItems need {backpackPlaces} backpack places for what can't be worn; a new character has 16.");
    }

    void CheckResource(ContentFile file, ResourceDto resource, ContentValidationReport report)
    {
        // Prefixes "resource." to each message; every check below runs and reports on its own.
        void Need(bool ok, string message)
        {
            if (!ok) report.Add(this, file.RelativePath, $"resource.{message}");
        }
        Need(!string.IsNullOrWhiteSpace(resource.Name), "name must not be empty.");
        Need(resource.Max is >= 1 and <= MaxResource, $"max must be from 1 to {MaxResource}, was {resource.Max}.");
        // Start is compared with max even when max itself is out of range.
        Need(resource.Start is >= 0 && resource.Start <= resource.Max, $"start must be from 0 to max ({resource.Max}), was {resource.Start}.");
        Need(resource.PerAutoAttackHit is >= 0 and <= MaxResource, $"perAutoAttackHit must be from 0 to {MaxResource}, was {resource.PerAutoAttackHit}.");
        Need(resource.PerHitTaken is >= 0 and <= MaxResource, $"perHitTaken must be from 0 to {MaxResource}, was {resource.PerHitTaken}.");
        Need(resource.OutOfCombatDecayPerSecond is >= 0 and <= MaxResource, $"outOfCombatDecayPerSecond must be from 0 to {MaxResource}, was {resource.OutOfCombatDecayPerSecond}.");
        Need(resource.MaxPerWits is >= 0 and <= 100, $"maxPerWits must be from 0 to 100, was {resource.MaxPerWits}.");
        Need(resource.RegenPercentPerSecond is >= 0 and <= 100, $"regenPercentPerSecond must be from 0 to 100, was {resource.RegenPercentPerSecond}.");
        Need(resource.RegenPerSecond is >= 0 and <= MaxResource, $"regenPerSecond must be from 0 to {MaxResource}, was {resource.RegenPerSecond}.");
        Need(resource.FastRegenAfterTicks is >= 0 and <= 72000, $"fastRegenAfterTicks must be from 0 (never) to 72000, was {resource.FastRegenAfterTicks}.");
        // The message states that 0 means the field was left out and counts as 100.
        Need(resource.FastRegenPercent is 0 or (>= 100 and <= 1000), $"fastRegenPercent must be 0 (left out: 100) or from 100 to 1000, was {resource.FastRegenPercent}.");
        // Fast regen is only allowed when there is a flat regen amount for it to speed up.
        Need(resource.FastRegenAfterTicks == 0 || resource.RegenPerSecond > 0,
            "fastRegenAfterTicks needs regenPerSecond above 0 (it speeds that up).");
        Need(resource.RegenPermillePerSecond is >= 0 and <= 1000, $"regenPermillePerSecond must be from 0 to 1000 (thousandths of the maximum), was {resource.RegenPermillePerSecond}.");
        Need(resource.RegenPermillePerSecond == 0 || resource.RegenPerSecond > 0,
            "regenPermillePerSecond needs regenPerSecond above 0 (the larger of the two comes back).");
    }

    void CheckAbilities(ContentFile file, ClassDto cls, int? cap, HashSet<string> abilityIds, Dictionary<string, AbilityDto> abilities, ContentValidationReport report)
    {
        var ability = new HashSet<string>(StringComparer.Ordinal);
        var slot = new HashSet<int>();
        for (int i = 0; i < cls.Abilities.Count; i++)
        {
            ClassAbilityDto entry = cls.Abilities[i];
            string where = $"abilities[{i}] ({entry.Ability})";
            // An unknown id is never added to the set, so it is not also reported as a duplicate.
            if (!abilityIds.Contains(entry.Ability))
                report.Add(this, file.RelativePath, $"{where} refers to ability '{entry.Ability}', which does not exist.");
            else if (!ability.Add(entry.Ability))
                report.Add(this, file.RelativePath, $"{where} is listed twice.");
            // With no known cap only the lower bound is checked, and the message shows "?" for the
            // cap.
            if (entry.Level < 1 || (cap is { } m && entry.Level > m))
                report.Add(this, file.RelativePath,
                    $"{where} level must be from 1 to the level cap ({(cap is { } c ? c.ToString(System.Globalization.CultureInfo.InvariantCulture) : "?")}), was {entry.Level}.");
            // A slot out of range is never added to the slot set, so it cannot also be reported as
            // reused.
            if (entry.Slot is < 1 or > ActionBarSlots)
                report.Add(this, file.RelativePath,
                    $"{where} slot must be from 1 to {ActionBarSlots}, was {entry.Slot}.");
            else if (!slot.Add(entry.Slot))
                report.Add(this, file.RelativePath, $"{where} slot {entry.Slot} is used twice.");
            // Null when the ability is unknown or its file did not read; the cost then counts as
            // 0.
            AbilityDto? def = abilities.GetValueOrDefault(entry.Ability);
            // Cost is the larger of the base cost and the highest rank cost: base 20 with ranks at
            // 30 and 45 gives 45. Max over an empty or all-null sequence gives null, which becomes
            // 0.
            int cost = def is null
                ? 0
                : System.Math.Max(def.Cost, (def.Ranks ?? []).Max(r => r.Cost) ?? 0);
            // Skipped when max is below 1, since CheckResource already reports that max.
            if (cls.Resource.Max >= 1 && cost > cls.Resource.Max)
                report.Add(this, file.RelativePath,
                    $"{where} costs {cost}, more than the resource's max ({cls.Resource.Max}).");
            IReadOnlyList<AbilityRankDto>? ranks = def?.Ranks;
            // The first rank's level must match the level the class lists the ability at.
            if (ranks is not null && ranks.Count > 0 && ranks[0].Level != entry.Level)
                report.Add(this, file.RelativePath,
                    $"{where} is listed at level {entry.Level}, but its rank 1 is at level {ranks[0].Level}; they must be the same.");
        }
    }
}
