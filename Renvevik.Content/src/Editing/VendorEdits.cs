using Renvevik.Content.Typed;
using Renvevik.Content.Validation;

namespace Renvevik.Content.Editing;

/// <summary>
/// Pure edit functions for vendor shop floors — no IO, so every line the toolbench DataForm
/// edits is unit-testable.
/// </summary>
public static class VendorEdits
{
    /// <summary>Where a new vendor's file belongs.</summary>
    public static string VendorPath(string id) => $"vendors/{id}.json";

    /// <summary>A new vendor answering to this id, stocking <paramref name="firstItemId"/> unlimited — or
    /// nothing when no first item is given.</summary>
    public static VendorDto NewVendor(string id, string? firstItemId) =>
        new()
        {
            Id = id,
            Items = firstItemId is null ? [] : [new VendorItemDto { Item = firstItemId }],
        };

    /// <summary>Form fields for one shop line. The price is OPTIONAL: off, the line trades at the item's buy
    /// price; on, the vendor's own number. Switching it off drops the override.</summary>
    public static IReadOnlyList<FormField<VendorItemDto>> ItemFields(VendorItemDto entry, IReadOnlyList<string> itemIds, int? buyPrice)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The seed price used when the override is switched on: the item's buy price if it is
        // positive, otherwise 1, the lowest value the price field accepts. A buy price of 40
        // starts the override at 40; null or 0 starts it at 1.
        var start = buyPrice is > 0 ? buyPrice.Value : 1;
        var overriding = entry.Price is not null;
        var fields = new List<FormField<VendorItemDto>>
        {
            ContentForms.ChoiceField<VendorItemDto>(
                "item", "Item", itemIds, "What it sells (unlimited stock).",
                e => e.Item, (e, v) => e with { Item = v }),
            ContentForms.BoolField<VendorItemDto>(
                "price", "Own price", "Off: the item's buy price. On: this vendor's own price for one.",
                e => e.Price is not null,
                (e, v) => e with { Price = v ? start : null }),
        };
        // The number field exists only while an override is set, so it shares the "price" key with
        // the toggle and shows up after a rebuild once the toggle has turned the override on.
        if (overriding)
        {
            fields.Add(ContentForms.IntField<VendorItemDto>(
                "price", "Price (copper)", 1, 100_000, "This vendor's price for one, in copper (100 copper = 1 silver).",
                e => e.Price ?? 0, (e, v) => e with { Price = v }));
        }

        return fields;
    }

    /// <summary>A copy with one more line, stocking <paramref name="itemId"/>.</summary>
    public static VendorDto AddItem(VendorDto vendor, string itemId)
    {
        ArgumentNullException.ThrowIfNull(vendor);
        return vendor with
        {
            Items =
                [
                    .. vendor.Items,
                    new VendorItemDto { Item = itemId },
                ],
        };
    }

    /// <summary>A copy with the line at <paramref name="index"/> removed.</summary>
    public static VendorDto RemoveItem(VendorDto vendor, int index)
    {
        ArgumentNullException.ThrowIfNull(vendor);
        // An index out of range gives back the same instance unchanged rather than throwing, and
        // callers may treat that as "nothing happened".
        return index >= 0 && index < vendor.Items.Count
            ? vendor with { Items = vendor.Items.Where((_, i) => i != index).ToArray() }
            : vendor;
    }

    /// <summary>A copy with two lines swapped.</summary>
    public static VendorDto MoveItem(VendorDto vendor, int index, int by)
    {
        ArgumentNullException.ThrowIfNull(vendor);
        // Math.Sign caps any step at one place, so by = 5 swaps with the next line and by = 0
        // makes to equal index; that swap leaves the order unchanged.
        var to = index + Math.Sign(by);
        if (index < 0 || index >= vendor.Items.Count || to < 0 || to >= vendor.Items.Count)
        {
            return vendor;
        }

        // This works on a copy, so the caller's vendor and its list are never mutated.
        var lines = vendor.Items.ToArray();
        (lines[index], lines[to]) = (lines[to], lines[index]);
        return vendor with { Items = lines };
    }

    /// <summary>A copy with the line at <paramref name="index"/> replaced.</summary>
    public static VendorDto SetItem(VendorDto vendor, int index, VendorItemDto entry)
    {
        ArgumentNullException.ThrowIfNull(vendor);
        ArgumentNullException.ThrowIfNull(entry);
        return index >= 0 && index < vendor.Items.Count
            ? vendor with { Items = vendor.Items.Select((e, i) => i == index ? entry : e).ToArray() }
            : vendor;
    }

    /// <summary>
    /// A copy with that line's price overridden — or cleared (<c>null</c>) to trade at the item's own
    /// price.
    /// </summary>
    public static VendorDto SetPrice(VendorDto vendor, int index, int? price)
    {
        ArgumentNullException.ThrowIfNull(vendor);
        return index >= 0 && index < vendor.Items.Count
            ? SetItem(vendor, index, vendor.Items[index] with { Price = price })
            : vendor;
    }

    /// <summary>
    /// The buy price per item — the reference a vendor's sell lines are checked against.
    /// </summary>
    public static IReadOnlyDictionary<string, int?> Prices(IEnumerable<ItemDto> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Ordinal comparison makes ids match case for case, so "Sword" and "sword" are different
        // keys.
        var prices = new Dictionary<string, int?>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            // The indexer rather than Add means a duplicate id overwrites, and the last item with
            // that id wins instead of throwing.
            prices[item.Id] = item.BuyPrice;
        }

        return prices;
    }

    /// <summary>The exact messages the validator would contribute to a whole-vendorpack check.</summary>
    public static IReadOnlyList<string> Problems(VendorDto vendor, IReadOnlyDictionary<string, int?> prices)
    {
        // This copies the result into a fresh list so the caller gets a stable snapshot.
        return [.. VendorValidator.Problems(vendor, prices)];
    }
}
