/*
 * Pairs an ability's string id with a rank as an immutable value with value equality.
 */
namespace Renvevik.Sim;

public readonly record struct SavedAbility(string AbilityId, int Rank);
