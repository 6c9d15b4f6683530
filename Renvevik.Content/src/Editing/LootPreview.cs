namespace Renvevik.Content.Editing;

/// <summary>A loot preview over a number of simulated rolls: copper total, rolls that dropped nothing, and the per-item counts.</summary>
public sealed record LootPreview(int Rolls, long Copper, int Nothing, IReadOnlyList<LootPreviewItem> Items)
{
    /// <summary>
    /// Zero rolls yields 0 instead of dividing by zero; for example 1250 copper over 100 rolls
    /// averages 12.5.
    /// </summary>
    public double AverageCopper => Rolls != 0 ? (double)Copper / Rolls : 0d;
}

/// <summary>One item in a loot preview: how many kills dropped it and how many copies dropped in total.</summary>
public sealed record LootPreviewItem(string ItemId, int Kills, long Count);
