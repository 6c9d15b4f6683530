namespace Renvevik.Sim;

/// <summary>One sale which may be repurchased within the same trader's ledger.</summary>
public readonly record struct BuybackEntry(int Item, int Count, long Price);
