namespace Renvevik.Sim;

/// <summary>
/// These values are explicit bytes, so appending is safe but reordering changes stored and hashed
/// codes.
/// </summary>
public enum AuraKind : byte
{
    DamageOverTime = 1,
    HealOverTime,
    Absorb,
    StatPercent,
    DamageTakenPercent,
    DamageDealtPercent,
    Stun,
    Slow,
    Silence,
    Incapacitate,
    ResourceOverTime,
    /// <summary>Direct casts become instant while this ticks.</summary>
    InstantCasts,
    Lockout,
    FasterCast,
    FreeHeals,
    HealingTakenPercent,
    Root,
    ControlImmune,
    Redirect,
    Reflect,
    /// <summary>Hostile casts and channels that land on the holder are lost outright.</summary>
    SpellReflect,
    /// <summary>The next fatal hit on the holder leaves them on a thread of life instead.</summary>
    CheatDeath,
}

/// <summary>Which stat a stat aura changes.</summary>
public enum AuraStat : byte
{
    None = 0,
    Brawn,
    Grace,
    Heart,
    Wits,
    All,
    MaxHealth,
}

/// <summary>The summed effect of every aura on one entity.</summary>
internal struct AuraTotals
{
    public int Brawn;
    public int Grace;
    public int Heart;
    public int Wits;
    public int MaxHealth;
    public int DamageTaken;
    public int DamageReduction;
    public int DamageDealt;
    public int HealingTaken;
    public int Slow;
    public int Stuns;
    public int Incapacitates;
    public int Silences;
    public int Roots;
    public int ControlImmunities;
    public int Reflect;
    public int CheatDeaths;
    public int SpellReflects;
}

public enum EquipSlot : byte
{
    None,
    Weapon,
    OffHand,
    Head,
    Chest,
    Legs,
    Feet,
}

/// <summary>Why the most recent rejection happened, for the action bar readout.</summary>
public enum AbilityFailure : byte
{
    Dead = 1,
    Stunned,
    NotKnown,
    NotReady,
    NotEnoughResource,
    NoTarget,
    InvalidTarget,
    OutOfRange,
    NotInFront,
    Replaced,
    TargetHealthTooHigh,
    Moving,
    Casting,
    Silenced,
    NothingToRemove,
    /// <summary>The channel was cut off by a hit or a stun.</summary>
    Interrupted,
    /// <summary>The ability is usable only out of combat.</summary>
    InCombat,
    TargetLockedOut,
    NoOffer,
    /// <summary>The target is closer than the ability's minimum range.</summary>
    TooClose,
    PathBlocked,
    NotInLineOfSight,
    TargetNotAttackable,
    /// <summary>Rooted: the ability needs to move the caster.</summary>
    Rooted,
}

/// <summary>Who an ability is aimed at.</summary>
public enum AbilityTarget : byte
{
    Enemy = 1,
    Friendly,
    Self,
    /// <summary>A Friendly variant that also hits downed players.</summary>
    DeadFriendly,
    /// <summary>A living player's own companion, if they have one right now.</summary>
    OwnCompanion,
}

/// <summary>Where an AOE effect lands, relative to its point.</summary>
public enum AreaShape : byte
{
    FrontCone = 1,
    /// <summary>Centred on the caster.</summary>
    CircleAroundCaster,
    /// <summary>Centred at the chosen target.</summary>
    CircleAtTarget,
}
