namespace Renvevik.Sim;

/// <summary>
/// A character's own view of where it stands: level, experience toward the next,
/// and the statistics those are built from.
/// </summary>
public readonly record struct CharacterSheet(
    string ClassId,
    string ClassName,
    int Level,
    int MaxLevel,
    int Xp,
    int XpToNext,
    StatBlock Stats,
    int MaxHealth,
    int DamageMin,
    int DamageMax,
    int SwingTicks,
    int CritTenths,
    int Guard = 0,
    int GuardTenths = 0,
    /// <summary>
    /// Talent points earned and not yet spent - the one figure a player needs to
    /// decide whether to open their book at all.
    /// </summary>
    int TalentPoints = 0,
    /// <summary>Copper a re-specification would cost at the current level.</summary>
    long RespecPrice = 0,
    /// <summary>Which kind of reset that re-specification is.</summary>
    TalentResetKind RespecKind = TalentResetKind.None);
