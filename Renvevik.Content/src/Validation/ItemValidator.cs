/*
 * Checks every validly read item against fixed word lists, number ranges and two other content
 * sets, and adds each violation to the report as a message. Validate gathers the shared context
 * once: the level cap from the first readable progression entry, and the raw class ids. It then
 * runs the static Problems sequence for each item file. Problems is a yield iterator that can be
 * called with any cap and class set. It stops early only on an unknown kind or an out-of-range buy
 * price, and its null-argument checks run only once enumeration starts.
 */
using System.Globalization;
using Renvevik.Content.Typed;

namespace Renvevik.Content.Validation;

/// <summary>
/// Cross-checks the item files: quality and kind come from closed sets, the slot fits the
/// kind, stat, stack, bag and price numbers stay in range, the required level is within the
/// cap read from <c>progression</c>, and each entry of <i>classes</i> names a class from
/// <c>classes</c>, once.
/// </summary>
public sealed class ItemValidator : IContentValidator
{
    public const int MaxStackSize = 1000;
    public const int MaxStat = 1000;
    public const int MaxSwingTicks = 200;
    public const int MaxBuyPrice = 40_000_000;
    /// <summary>The one bag size only a rare bag may have.</summary>
    public const int RareBagSize = 25;

    /// <summary>
    /// These lists are searched with Enumerable.Contains on string arrays, so matching is ordinal
    /// and case-sensitive.
    /// </summary>
    public static IReadOnlyList<string> Qualities { get; } =
        new[] { "poor", "common", "uncommon", "rare" };
    public static IReadOnlyList<string> Kinds { get; } =
        new[] { "weapon", "armor", "bag", "consumable", "quest", "junk" };
    public static IReadOnlyList<string> ArmorSlots { get; } =
        new[] { "offHand", "head", "chest", "legs", "feet" };
    public static IReadOnlyList<string> Slots { get; } =
        new[] { "weapon", "offHand", "head", "chest", "legs", "feet" };
    /// <summary>The bag sizes any bag may have; a rare bag may also have <see cref="RareBagSize"/>.</summary>
    public static IReadOnlyList<int> BagSizes { get; } = new[] { 8, 10, 12, 16, 18, 20 };

    public string Name => "item";

    public void Validate(ContentSet content, ContentValidationReport report)
    {
        // The cap is null when no progression file reads validly; the upper level bound is then
        // skipped, and the message shows ? for the cap.
        int? cap = ContentJson.ReadValid<ProgressionDto>(content, "progression")
            .Select(p => (int?)p.Item2.MaxLevel).FirstOrDefault();
        var classes = ZoneValidator.RawIds(content, "classes");
        foreach ((ContentFile file, ItemDto item) in ContentJson.ReadValid<ItemDto>(content, "items"))
        {
            foreach (string problem in Problems(item, cap, classes))
                report.Add(this, file.RelativePath, problem);
        }
    }

    public static IEnumerable<string> Problems(
        ItemDto item, int? cap, IReadOnlySet<string> classIds)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(classIds);
        if (string.IsNullOrWhiteSpace(item.Name))
            yield return "name must not be empty.";
        if (!Qualities.Contains(item.Quality))
            yield return
                $"quality '{item.Quality}' is not one of: {string.Join(", ", Qualities)}.";
        if (!Kinds.Contains(item.Kind))
        {
            yield return $"kind '{item.Kind}' is not one of: {string.Join(", ", Kinds)}.";
            // An unknown kind ends the checks here, because every slot, swing, stat, bag and stack
            // rule below branches on the kind.
            yield break;
        }
        bool worn = item.Kind is "weapon" or "armor";
        // A weapon or armor piece whose slot is already valid fails its case guard and falls to
        // default, where the kind test keeps it from being reported; for example, armor in head
        // reaches default and yields nothing.
        switch (item.Kind)
        {
            case "weapon" when item.Slot != "weapon":
                yield return "a weapon's slot must be \"weapon\", was "
                    + Quoted(item.Slot) + ".";
                break;
            // The empty-string fallback lets a missing slot fail Contains and be reported, and
            // Quoted shows it as none.
            case "armor" when !ArmorSlots.Contains(item.Slot ?? string.Empty):
                yield return $"armor needs a slot: one of {string.Join(", ", ArmorSlots)} "
                    + $"(was {Quoted(item.Slot)}).";
                break;
            default:
                if (item.Kind is not ("weapon" or "armor") && item.Slot is not null)
                    yield return $"only weapons and armor have a slot; a {item.Kind} has "
                        + $"none (was {Quoted(item.Slot)}).";
                break;
        }
        if (item.Kind == "weapon")
        {
            if (item.Weapon is not { } weapon)
            {
                yield return "a weapon needs \"weapon\": { damageMin, damageMax, "
                    + "swingTimerTicks }.";
            }
            else
            {
                if (weapon.DamageMin < 1)
                    yield return $"weapon.damageMin must be at least 1, was {weapon.DamageMin}.";
                if (weapon.DamageMax < weapon.DamageMin)
                    yield return $"weapon.damageMax ({weapon.DamageMax}) must not be below "
                        + $"damageMin ({weapon.DamageMin}).";
                if (weapon.SwingTimerTicks is < 1 or > MaxSwingTicks)
                    yield return $"weapon.swingTimerTicks must be from 1 to {MaxSwingTicks}, "
                        + $"was {weapon.SwingTimerTicks}.";
            }
        }
        else if (item.Weapon is not null)
        {
            yield return "only weapons have a swing (\"weapon\"); a "
                + item.Kind + " has none.";
        }
        // && binds tighter than ||, so this reads as Guard nonzero, or Stats present with any
        // nonzero stat; the bitwise OR of the four stats is zero only when all four are zero.
        if (!worn && (item.Guard != 0 || item.Stats is { } none
            && (none.Brawn | none.Grace | none.Heart | none.Wits) != 0))
        {
            yield return "only weapons and armor give stats or Guard; a "
                + item.Kind + " gives none.";
        }
        // The range checks run for every kind, so a junk item with guard -5 gets both the message
        // above and this one.
        if (item.Guard is < 0 or > MaxStat)
            yield return $"guard must be from 0 to {MaxStat}, was {item.Guard}.";
        if (item.Stats is { } stats)
        {
            foreach ((string name, int value) in new (string, int)[]
                { ("brawn", stats.Brawn), ("grace", stats.Grace),
                  ("heart", stats.Heart), ("wits", stats.Wits) })
            {
                if (value is < 0 or > MaxStat)
                    yield return $"stats.{name} must be from 0 to {MaxStat}, was {value}.";
            }
        }
        if (item.Kind == "bag")
        {
            // Size 25 passes only at rare quality: bagSize 25 on an uncommon bag yields the first
            // message, and bagSize 14 on any bag yields the second.
            bool rare = item.BagSize == RareBagSize;
            if (rare && item.Quality != "rare")
            {
                yield return $"only a rare bag may have {RareBagSize} slots "
                    + $"(this one is {item.Quality}).";
            }
            else if (!rare && !BagSizes.Contains(item.BagSize))
            {
                yield return $"a bag's bagSize must be one of {string.Join(", ", BagSizes)} "
                    + $"(or {RareBagSize} for a rare bag), was {item.BagSize}.";
            }
        }
        else if (item.BagSize != 0)
        {
            yield return $"only bags have a bagSize; a {item.Kind} has none (was {item.BagSize}).";
        }
        // For worn items and bags, exactly 1 replaces the general 1 to 1000 range; a consumable
        // stacking to 20 passes, but armor stacking to 20 fails here.
        if ((worn || item.Kind == "bag") && item.StackSize != 1)
        {
            yield return $"anything worn and every bag stacks to 1, was {item.StackSize}.";
        }
        else if (item.StackSize is < 1 or > MaxStackSize)
        {
            yield return $"stackSize must be from 1 to {MaxStackSize}, was {item.StackSize}.";
        }
        // Parsed as RequiredLevel < 1, or (a cap exists and the level exceeds it).
        if (item.RequiredLevel < 1 || cap is { } limit && item.RequiredLevel > limit)
        {
            yield return "requiredLevel must be from 1 to the level cap ("
                + $"{cap?.ToString(CultureInfo.InvariantCulture) ?? "?"}), "
                + $"was {item.RequiredLevel}.";
        }
        if (item.Classes is { } names)
        {
            // Unknown names continue before reaching seen, so they are never called duplicates; a
            // known name listed three times yields the twice message twice.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string name in names)
            {
                if (!classIds.Contains(name))
                {
                    yield return "classes names '" + name + "', which is not a class.";
                    continue;
                }
                if (!seen.Add(name))
                {
                    yield return "classes names '" + name + "' twice.";
                }
            }
            // A present but empty list is rejected, since leaving classes out already opens the
            // item to every class.
            if (names.Count == 0)
            {
                yield return "classes is empty; leave it out so every class may use the item.";
            }
        }
        if (item.BuyPrice is < 0 or > MaxBuyPrice)
        {
            yield return $"buyPrice must be from 0 to {MaxBuyPrice} copper, "
                + $"was {item.BuyPrice}.";
            // Stops here so an out-of-range quest item gets only the range message.
            yield break;
        }
        if (item.Kind == "quest" && item.BuyPrice != 0)
        {
            yield return "a quest item has no buyPrice (vendors never trade it), "
                + $"was {item.BuyPrice}.";
        }
    }

    private static string Quoted(string? text) => text is null ? "none" : $"\"{text}\"";
}
