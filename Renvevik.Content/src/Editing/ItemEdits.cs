using System.Globalization;
using Renvevik.Content.Typed;
using Renvevik.Content.Validation;

namespace Renvevik.Content.Editing;

/// <summary>Edits to items and the classes that give them — every rule the validator checks,
/// so the matching fields offer only choices that can validate. Immutable like the rest.</summary>
public static class ItemEdits
{
    /// <summary>The repo path an item file lives at — the id is the file name.</summary>
    public static string ItemPath(string id) => $"items/{id}.json";

    public static ItemDto NewItem(string id, string name) => new()
    {
        Id = id,
        Name = name,
        Quality = "common",
        Kind = "junk",
        RequiredLevel = 1,
        StackSize = 20,
        BuyPrice = 4,
    };

    /// <summary>Switches an item's kind and drops every section the new kind doesn't use, so
    /// nothing a curator left behind can trip the validator: a sword that ceases to be a weapon
    /// keeps neither its weapon stats nor its slot. Junk and quest items are definitionally
    /// unequippable.</summary>
    public static ItemDto ChangeKind(ItemDto item, string kind)
    {
        ArgumentNullException.ThrowIfNull(item);
        var worn = kind is "weapon" or "armor";

        // Every field that depends on the kind is recomputed here, so the order of the other edits
        // does not matter.
        var next = item with
        {
            Kind = kind,
            // armor keeps a valid slot it already has, otherwise goes on the chest
            Slot = kind switch
            {
                "weapon" => "weapon",
                "armor" => item.Slot is { } s && ItemValidator.ArmorSlots.Contains(s) ? s : "chest",
                _ => null,
            },
            Weapon = kind == "weapon" ? item.Weapon ?? new WeaponDto { DamageMin = 6, DamageMax = 10, SwingTimerTicks = 40 } : null,
            Stats = worn ? item.Stats : null,
            Guard = worn ? item.Guard : 0,
            Classes = worn || kind == "bag" ? item.Classes : null,
            BagSize = kind == "bag" ? (item.BagSize > 0 ? item.BagSize : ItemValidator.BagSizes[0]) : 0,
            StackSize = worn || kind == "bag" ? 1 : Math.Max(item.StackSize, 1),
            BuyPrice = kind == "quest" ? 0 : item.BuyPrice,
        };
        return next;
    }

    /// <summary>Toggles a class restriction (nullable list, sorted when non-empty).</summary>
    public static ItemDto ToggleClass(ItemDto item, string classId)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A null list counts as empty.
        var classes = (item.Classes ?? Array.Empty<string>()).ToList();
        // Remove returns false when the class is absent, so one call both adds and removes. Only
        // the first duplicate is removed.
        if (!classes.Remove(classId)) classes.Add(classId);
        return item with
        {
            Classes = classes.Count == 0 ? null : classes.OrderBy(s => s, StringComparer.Ordinal).ToArray(),
        };
    }

    /// <summary>The fields for an item: the common ones, then the sections its kind uses.</summary>
    public static IReadOnlyList<FormField<ItemDto>> Fields(ItemDto item)
    {
        ArgumentNullException.ThrowIfNull(item);

        var fields = new List<FormField<ItemDto>>
        {
            new FormField<ItemDto>("name", "Name", FieldKind.Text, 0f, 0f, "Display name.",
                i => i.Name, (i, v) => i with { Name = (string)v }, null),
            ContentForms.ChoiceField<ItemDto>("quality", "Quality", ItemValidator.Qualities,
                "Its name's color: poor gray, common white, uncommon green, rare blue. Only rare bags may have 25 slots.",
                i => i.Quality, (i, v) => i with { Quality = v }),
            ContentForms.ChoiceField<ItemDto>("kind", "Kind", ItemValidator.Kinds,
                "What it is. Changing it clears what the new kind doesn't use.", i => i.Kind, ChangeKind),
        };

        // Junk, quest and any other kind get only a stack size. Worn items and bags stack to 1,
        // which ChangeKind enforces.
        switch (item.Kind)
        {
            case "weapon":
                fields.Add(ContentForms.IntField<ItemDto>("requiredLevel", "Required level", 1, 60, "The level needed to equip it.",
                    i => i.RequiredLevel, (i, v) => i with { RequiredLevel = v }));
                fields.Add(ContentForms.IntField<ItemDto>("weapon", "Damage min", 1, 500, "Smallest roll, before Brawn adds its bonus.",
                    i => i.Weapon?.DamageMin ?? 0, (i, v) => i with { Weapon = Swing(i) with { DamageMin = v } }));
                fields.Add(ContentForms.IntField<ItemDto>("weapon", "Damage max", 1, 500, "Largest roll, before Brawn. At least damage min.",
                    i => i.Weapon?.DamageMax ?? 0, (i, v) => i with { Weapon = Swing(i) with { DamageMax = v } }));
                fields.Add(ContentForms.IntField<ItemDto>("weapon", "Swing timer (ticks)", 1, 200, "Ticks between swings (20 ticks = 1 s). Brawn adds more to slower swings.",
                    i => i.Weapon?.SwingTimerTicks ?? 0, (i, v) => i with { Weapon = Swing(i) with { SwingTimerTicks = v } }));
                AddWornFields(fields);
                break;
            case "armor":
                fields.Add(ContentForms.ChoiceField<ItemDto>("slot", "Slot", ItemValidator.ArmorSlots, "Where it is worn.",
                    i => i.Slot ?? "", (i, v) => i with { Slot = v }));
                fields.Add(ContentForms.IntField<ItemDto>("requiredLevel", "Required level", 1, 60, "The level needed to equip it.",
                    i => i.RequiredLevel, (i, v) => i with { RequiredLevel = v }));
                AddWornFields(fields);
                break;
            case "bag":
                var sizes = new List<string>();
                sizes.AddRange(ItemValidator.BagSizes.Select(s => s.ToString(CultureInfo.InvariantCulture)));
                // 25 is offered on top of the listed sizes; the validator keeps it to rare bags.
                sizes.Add(25.ToString(CultureInfo.InvariantCulture));
                fields.Add(ContentForms.ChoiceField<ItemDto>("bagSize", "Bag slots", sizes.ToArray(), "8, 10, 12, 16, 18 or 20 places; 25 only for a rare bag.",
                    i => i.BagSize.ToString(CultureInfo.InvariantCulture),
                    (i, v) => i with { BagSize = int.Parse(v, CultureInfo.InvariantCulture) }));
                fields.Add(ContentForms.IntField<ItemDto>("requiredLevel", "Required level", 1, 60, "The level needed to put it in a bag slot.",
                    i => i.RequiredLevel, (i, v) => i with { RequiredLevel = v }));
                break;
            default:
                fields.Add(ContentForms.IntField<ItemDto>("stackSize", "Stacks to", 1, 1000, "How many fit in one place.",
                    i => i.StackSize, (i, v) => i with { StackSize = v }));
                break;
        }

        fields.Add(ContentForms.IntField<ItemDto>("buyPrice", "Costs (copper)", 0, 400000,
            "What one costs at a vendor (100 copper = 1 silver, 100 silver = 1 gold). A vendor pays a quarter of it (rounded down); 0 = can't be sold.",
            i => i.BuyPrice, (i, v) => i with { BuyPrice = v }));
        return fields;
    }

    /// <summary>Adds one of an item to a class's starting items.</summary>
    public static ClassDto AddStartingItem(ClassDto cls, string itemId)
    {
        ArgumentNullException.ThrowIfNull(cls);
        var current = cls.StartingItems;
        // A new array is built, so the class passed in keeps its old list.
        var entries = new StartingItemDto[current.Count + 1];
        int k = 0;
        foreach (var entry in current) entries[k++] = entry;
        entries[k] = new StartingItemDto { Item = itemId, Count = 1 };
        return cls with { StartingItems = entries };
    }

    public static ClassDto RemoveStartingItem(ClassDto cls, int index)
    {
        ArgumentNullException.ThrowIfNull(cls);
        // An index out of range returns the same instance unchanged.
        return index >= 0 && index < cls.StartingItems.Count
            ? cls with { StartingItems = cls.StartingItems.Where((_, i) => i != index).ToArray() }
            : cls;
    }

    public static ClassDto SetStartingItem(ClassDto cls, int index, StartingItemDto entry)
    {
        ArgumentNullException.ThrowIfNull(cls);
        ArgumentNullException.ThrowIfNull(entry);
        // An index out of range leaves the list as it was.
        return index >= 0 && index < cls.StartingItems.Count
            ? cls with { StartingItems = cls.StartingItems.Select((k, i) => i == index ? entry : k).ToArray() }
            : cls;
    }

    public static IReadOnlyList<FormField<StartingItemDto>> StartingItemFields { get; } = new[]
    {
        ContentForms.IntField<StartingItemDto>("count", "Count", 1, 1000,
            "How many a new character gets. Worn items and bags go on where they can; the rest into the backpack (16 places).",
            k => k.Count, (k, v) => k with { Count = v }),
    };

    /// <summary>The kinds of gear weapon and armor suggestions are made for. Great
    /// weapons take both hands, so a great weapon has no off hand share.</summary>
    public static IReadOnlyList<string> WeaponGearKinds { get; } = new[] { "melee", "great", "caster" };

    public static IReadOnlyList<string> ArmorGearKinds { get; } = new[] { "light", "medium", "heavy" };

    /// <summary>The display label for a gear kind.</summary>
    public static string GearKindLabel(string gearKind)
        => gearKind == "great" ? "great (no off hand)" : gearKind;

    /// <summary>The gear kinds an item of a kind is suggested for.</summary>
    public static IReadOnlyList<string> GearKinds(ItemDto item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return item.Kind switch
        {
            "weapon" => WeaponGearKinds,
            "armor" => ArmorGearKinds,
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>Fills one item's numbers from the progression guideline: its stats and price,
    /// a weapon's damage, and armor's guard. Identity, slot, class restrictions and the
    /// required level stay the curator's.</summary>
    public static ItemDto SuggestFromLevel(ItemDto item, ProgressionDto progression, string gearKind)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(progression);

        // A weapon always counts in the weapon slot, whatever its Slot holds.
        var slot = item.Kind == "weapon" ? "weapon" : item.Slot;
        // With an unknown gear kind, a kind with no suggestions, or no valid slot, the item comes
        // back unchanged.
        if (!GearKinds(item).Contains(gearKind) || slot is null || !ItemValidator.Slots.Contains(slot))
            return item;

        var guideline = progression.GearGuideline;
        // Levels below 1 count as 1, so the squared price and the budgets never come from zero or
        // a negative level.
        long level = Math.Max(1, item.RequiredLevel);
        long quality = QualityPercent(guideline, item.Quality);
        long share = SlotPercent(guideline, slot);

        // The budget is in hundredths and share and quality are percents, so dividing by 1,000,000
        // gives whole points. Example: 1500 hundredths, slot 20, quality 100 gives 3,000,000 /
        // 1,000,000 = 3 points.
        int statPoints = (int)Divide(StatHundredths(guideline, level) * share * quality, 1_000_000);

        var next = item with
        {
            // Past the later rise, armor whose stats are still plain gets its points as Heart.
            Stats = item.Kind == "armor" && guideline.Later is { HeartPercent: { } } later && level > later.FromLevel && HasPlainStats(item.Stats, gearKind)
                ? HeartByWeight(statPoints, gearKind, later.HeartPercent)
                : SplitStats(item.Stats, statPoints, gearKind),
            BuyPrice = (int)Math.Min(
                40_000_000L,
                Math.Max(1L, Divide(guideline.PriceCopperPerLevelSquared * level * level * share * quality, 10_000))),
        };

        if (item.Kind == "weapon")
        {
            var swing = Swing(item);
            // Melee weapons use 100, so only caster and great weapons scale the damage.
            long dpsTenths = WeaponDpsTenths(guideline, level) * quality
                * (gearKind switch { "caster" => guideline.CasterWeaponPercent, "great" => guideline.GreatWeaponPercent, _ => 100 })
                * swing.SwingTimerTicks;
            // The product is tenths times three percents (quality, kind, 100 for melee) times
            // ticks, and there are 20 ticks a second, so 10 x 100 x 100 x 20 = 2,000,000 turns it
            // into average damage per swing. Example: 100 tenths (10 per second), quality 100,
            // melee, 40 ticks gives 40,000,000 / 2,000,000 = 20; a 20 spread gives min 16 and max
            // 24.
            long denominator = 2_000_000L;
            int min = (int)Math.Max(1L, Divide(dpsTenths * (100 - guideline.WeaponSpreadPercent), denominator * 100));
            // Max never drops below min, even when the spread is large or the average is small.
            int max = (int)Math.Max(min, Divide(dpsTenths * (100 + guideline.WeaponSpreadPercent), denominator * 100));
            return next with { Weapon = swing with { DamageMin = min, DamageMax = max } };
        }

        // Any gear kind other than light or medium takes the heavy share.
        int guardShare = gearKind switch { "light" => guideline.GuardPercent.Light, "medium" => guideline.GuardPercent.Medium, _ => guideline.GuardPercent.Heavy };
        long guardBase = progression.Stats.GuardBase + progression.Stats.GuardPerAttackerLevel * level;
        long slotTotal = guideline.SlotPercent.OffHand + guideline.SlotPercent.Head + guideline.SlotPercent.Chest
            + guideline.SlotPercent.Legs + guideline.SlotPercent.Feet;
        // Guard reduces damage by G / (G + base), so a target share r needs G = r x base / (1 -
        // r). The slot's share of all armor slots and the quality percent scale it. The cap
        // matches the form's 1000 limit.
        int guard = (int)Math.Min(1000,
            Divide(guardShare * guardBase * quality * share, (100 - guardShare) * 100 * slotTotal));
        return next with { Guard = guard };
    }

    /// <summary>Whether the saved stats carry no Brawn or Grace and fit the gear kind's plain
    /// fill, so the Heart split may replace them.</summary>
    public static bool HasPlainStats(StatsDto? stats, string gearKind) => stats is null
        || (stats.Brawn == 0 && stats.Grace == 0
            && (gearKind == "light" ? stats.Wits > 0 || stats.Heart == 0 : stats.Wits == 0));

    /// <summary>A worn item's stat points as Heart by the gear kind's share; light gear also
    /// keeps all its points as Wits.</summary>
    public static StatsDto? HeartByWeight(int points, string gearKind, GearHeartPercentDto share)
    {
        ArgumentNullException.ThrowIfNull(share);
        // Zero or negative points give no stats block at all rather than an all-zero one.
        if (points <= 0) return null;
        var (first, heart) = gearKind switch
        {
            "light" => (points, share.Light),
            "medium" => (0, share.Medium),
            _ => (0, share.Heavy),
        };
        // Multiplies in long before dividing and caps at 1000, so a large point count cannot
        // overflow.
        int heartPoints = (int)Math.Min(1000L, (long)points * heart / 100);
        return first == 0 && heartPoints == 0 ? null
            : new StatsDto { Brawn = 0, Grace = 0, Heart = heartPoints, Wits = first };
    }

    /// <summary>The guideline's weapon damage in tenths, at a level counted down to a
    /// rise: the early numbers run to the rise and the later ones after it.</summary>
    public static long WeaponDpsTenths(GearGuidelineDto guideline, long level)
    {
        ArgumentNullException.ThrowIfNull(guideline);
        var (early, later) = Levels(level, guideline.Later?.FromLevel);
        return guideline.WeaponDpsBaseTenths + guideline.WeaponDpsTenthsPerLevel * early
            + (guideline.Later?.WeaponDpsTenthsPerLevel ?? 0) * later;
    }

    /// <summary>The guideline's primary-stat budget at a level — the same rule <see cref="WeaponDpsTenths"/> uses.</summary>
    public static long StatHundredths(GearGuidelineDto guideline, long level)
    {
        ArgumentNullException.ThrowIfNull(guideline);
        var (early, later) = Levels(level, guideline.Later?.FromLevel);
        return guideline.StatHundredthsPerLevel * early + (guideline.Later?.StatHundredthsPerLevel ?? 0) * later;
    }

    /// <summary>A level counted at the early rate up to its rise and the later rate after.</summary>
    public static (long Early, long Later) Levels(long level, int? fromLevel)
        => fromLevel is { } rise && level > rise ? (rise, level - rise) : (level, 0);

    public static int SlotPercent(GearGuidelineDto guideline, string slot)
    {
        ArgumentNullException.ThrowIfNull(guideline);
        var slots = guideline.SlotPercent;
        return slot switch
        {
            "weapon" => slots.Weapon,
            "offHand" => slots.OffHand,
            "head" => slots.Head,
            "chest" => slots.Chest,
            "legs" => slots.Legs,
            _ => slots.Feet,
        };
    }

    public static int QualityPercent(GearGuidelineDto guideline, string quality)
    {
        ArgumentNullException.ThrowIfNull(guideline);
        var qualities = guideline.QualityPercent;
        return quality switch
        {
            "poor" => qualities.Poor,
            "uncommon" => qualities.Uncommon,
            "rare" => qualities.Rare,
            _ => qualities.Common,
        };
    }

    /// <summary>Integer division rounding half up.</summary>
    private static long Divide(long value, long by) => (2 * value + by) / (2 * by);

    /// <summary>Spreads points over the item's current stats in proportion, handing leftovers
    /// out by largest remainder and breaking ties in stat order, so regeneration stops
    /// changing the file. Without current stats, the gear kind's own stat takes them all.</summary>
    private static StatsDto? SplitStats(StatsDto? current, int points, string gearKind)
    {
        // As with the Heart split, no points means null stats.
        if (points <= 0) return null;

        var weights = current is { } s ? new[] { s.Brawn, s.Grace, s.Heart, s.Wits } : new[] { 0, 0, 0, 0 };
        // All-zero or negative totals have no proportions to follow, so the gear kind chooses one
        // stat.
        if (weights.Sum() <= 0)
        {
            // A plain slate has no proportions to keep — give the points where the gear gets its uses.
            weights = gearKind switch
            {
                "melee" or "great" => new[] { 1, 0, 0, 0 },
                "medium" or "heavy" => new[] { 0, 0, 1, 0 },
                _ => new[] { 0, 0, 0, 1 },
            };
        }

        long total = weights.Sum();
        // The long product keeps points x weight from overflowing int.
        var floors = weights.Select(w => (int)((long)points * w / total)).ToArray();
        // Largest remainder: points left after the floors (always fewer than four) go to the stats
        // with the largest remainders, ties to the lower index. Example: 10 points over weights
        // 1,1,1,0 floor to 3,3,3,0, and the one left goes to Brawn. The order is fixed, so
        // regenerating gives the same file.
        foreach (int i in Enumerable.Range(0, 4).OrderByDescending(i => (long)points * weights[i] % total).ThenBy(i => i).Take(points - floors.Sum()))
            floors[i]++;

        return new StatsDto { Brawn = floors[0], Grace = floors[1], Heart = floors[2], Wits = floors[3] };
    }

    private static WeaponDto Swing(ItemDto item) => item.Weapon ?? new WeaponDto { DamageMin = 6, DamageMax = 10, SwingTimerTicks = 40 };

    private static void AddWornFields(List<FormField<ItemDto>> fields)
    {
        fields.Add(ContentForms.IntField<ItemDto>("guard", "Guard", 0, 1000,
            "Damage taken is reduced by Guard / (Guard + 50 + 15 x the attacker's level).",
            i => i.Guard, (i, v) => i with { Guard = v }));
        fields.Add(StatField("Brawn", s => s.Brawn, (s, v) => s with { Brawn = v }));
        fields.Add(StatField("Grace", s => s.Grace, (s, v) => s with { Grace = v }));
        fields.Add(StatField("Heart", s => s.Heart, (s, v) => s with { Heart = v }));
        fields.Add(StatField("Wits", s => s.Wits, (s, v) => s with { Wits = v }));
    }

    private static FormField<ItemDto> StatField(string name, Func<StatsDto, int> get, Func<StatsDto, int, StatsDto> with)
        => ContentForms.IntField<ItemDto>("stats", "+ " + name, 0, 100,
            $"Added to {name} while worn.",
            i => i.Stats is { } s ? get(s) : 0,
            (i, v) => with(i.Stats ?? new StatsDto { Brawn = 0, Grace = 0, Heart = 0, Wits = 0 }, v) is var n
                && n.Brawn == 0 && n.Grace == 0 && n.Heart == 0 && n.Wits == 0
                    ? i with { Stats = null }
                    : i with { Stats = n });
}
