namespace Renvevik.WorldApi;

using Renvevik.Sim;

/// <summary>
/// The last failed claim (layout v8), surviving until the next one: the
/// window's clicks and a remote take alike answer here.
/// </summary>
public readonly record struct LootRefusal(LootFailure Reason, int Serial);
