using System.Numerics;

namespace Renvevik.Sim;

/// <summary>Which number one talent rank moves.</summary>
public enum TalentChangeKind : byte
{
    DamagePercent = 1,
    HealPercent,
    AbsorbPercent,
    CostPercent,
    Cost,
    CooldownTicks,
    DurationTicks,
    CastTicks,
    Range,
    Radius,
    MaxTargets,
    Gain,
    AuraPercent,
    PerExtra,
    LockoutTicks,
}

/// <summary>What a detected change does.</summary>
public enum TalentResetKind : byte
{
    /// <summary>No reset.</summary>
    None = 0,
    /// <summary>The dump: charge the unlearning fee and put the points back.</summary>
    Paid = 1,
    /// <summary>A free reset: the flat amount owed, nothing taken.</summary>
    Free,
    /// <summary>Another trainer: a flat fee, and the build is kept as it is.</summary>
    Flat,
    /// <summary>A patch changed the tree under the build: the points are given back, nothing is charged.</summary>
    ContentChanged,
}

/// <summary>Why a talent could not be spent or reset.</summary>
public enum TalentFailure : byte
{
    Dead = 1,
    InCombat,
    NoSuchTalent,
    MaxRank,
    NoPoints,
    TierLocked,
    NeedsTalent,
    NotThere,
    TooFar,
    WrongClass,
    NotEnoughMoney,
    NothingToReset,
}

/// <summary>A stat a talent raises directly.</summary>
public enum TalentStat : byte
{
    CritChance = 1,
    Guard,
    MaxHealth,
    MaxResource,
    Threat,
    HealingReceived,
    AutoAttackDamage,
    CompanionHealth,
    CompanionDamage,
}
