using Renvevik.Content.Typed;

namespace Renvevik.Content.Validation;

/// <summary>
/// Every vendor lists 1 to <see cref="MaxItems"/> items that exist, each once,
/// and each entry has a price in range or an item with a buy price of its own.
/// </summary>
public sealed class VendorValidator : IContentValidator
{
    /// <summary>The most entries one vendor may list.</summary>
    public const int MaxItems = 60;
    public string Name => "vendor";

    public void Validate(ContentSet content, ContentValidationReport report)
    {
        IReadOnlyDictionary<string, int?> prices = ItemPrices(content);
        foreach (var (file, vendor) in ContentJson.ReadValid<VendorDto>(content, "vendors"))
        {
            foreach (string problem in Problems(vendor, prices))
                report.Add(this, file.RelativePath, problem);
        }
    }

    /// <summary>
    /// What every item is sold for, by id: the declared price, or null for an
    /// item whose file did not read, which is left to the item validator.
    /// </summary>
    public static IReadOnlyDictionary<string, int?> ItemPrices(ContentSet content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var result = new Dictionary<string, int?>(StringComparer.Ordinal);
        // Ids come from the raw files first, so an item whose file failed to read still counts as
        // existing, and a vendor naming it is not reported twice.
        foreach (string id in ZoneValidator.RawIds(content, "items"))
            result[id] = null;
        // Readable items then overwrite the null with their declared buy price; a later duplicate
        // id wins.
        foreach (var (_, item) in ContentJson.ReadValid<ItemDto>(content, "items"))
            result[item.Id] = item.BuyPrice;
        return result;
    }

    /// <summary>
    /// What is wrong with <paramref name="vendor"/>, naming the entry each
    /// problem is about, or none when it is sound. <paramref name="prices"/> is
    /// <see cref="ItemPrices"/> over the content, which is where the item ids
    /// are known to be real.
    /// </summary>
    public static IEnumerable<string> Problems(VendorDto vendor,
        IReadOnlyDictionary<string, int?> prices)
    {
        ArgumentNullException.ThrowIfNull(vendor);
        ArgumentNullException.ThrowIfNull(prices);
        if (vendor.Items.Count is < 1 or > MaxItems)
            yield return $"items must have 1 to {MaxItems} entries, had {vendor.Items.Count}.";
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < vendor.Items.Count; i++)
        {
            VendorItemDto entry = vendor.Items[i];
            string where = $"items[{i}] ({entry.Item})";
            // A missing id is the only problem reported for such an entry, since its duplicate and
            // price checks would mean nothing.
            if (!prices.TryGetValue(entry.Item, out int? buyPrice))
            {
                yield return $"{where} refers to item '{entry.Item}', which does not exist.";
                continue;
            }
            // The duplicate is reported on the second and every later listing, each naming its own
            // index.
            if (!seen.Add(entry.Item))
                yield return $"{where} is listed twice.";
            if (entry.Price is { } price)
            {
                // An entry's own price overrides the item's, so only it is range-checked here.
                if (price is < 1 or > 40000000)
                    yield return $"{where} price must be from 1 to 40000000 copper, was {price}.";
            }
            else if (buyPrice == 0)
            {
                // Only a declared buy price of exactly 0 is reported; null, from an unreadable
                // item file, is left to the item validator.
                yield return $"{where} has no buyPrice; give the item one, or this entry its own price.";
            }
        }
    }
}
