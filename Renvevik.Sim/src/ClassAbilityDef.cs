namespace Renvevik.Sim;

/// <summary>
/// Ability id positioned at a (level, slot) coordinate on a class's line.
/// </summary>
public sealed record ClassAbilityDef(string AbilityId, int Level, int Slot);
