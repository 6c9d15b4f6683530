/*
 * Declares the vocabulary of the simulation's event stream: chat kinds, event kinds and flags that
 * qualify an event. Each enum is byte-sized and numbered from 1, so zero is never a named kind or
 * chat value.
 */
namespace Renvevik.Sim;

public enum ChatKind : byte
{
    Say = 1,
    Yell,
    TooFast,
    System,
}

/// <summary>What happened in one simulation event.</summary>
public enum SimEventKind : byte
{
    Aggro = 1,
    Hit,
    Evade,
    EvadeStarted,
    EvadeEnded,
    Died,
    Respawned,
    Jumped,
    Landed,
    Spawned,
    Teleported,
    Healed,
    Left,
    LevelUp,
    XpGained,
    AbilityUsed,
    AbilityFailed,
    Stunned,
    StunEnded,
    AuraApplied,
    AuraRemoved,
    Taunted,
    ItemGained,
    ItemRemoved,
    MoneyChanged,
    InventoryFailed,
    LootAvailable,
    LootGone,
    LootOpened,
    LootFailed,
    NpcTalked,
    AbilityLearned,
    NpcFailed,
    QuestAccepted,
    QuestProgressed,
    QuestCompleted,
    QuestAbandoned,
    QuestFailed,
    CastStarted,
    CastInterrupted,
    Dispelled,
    RaiseOffered,
    Raised,
    RaiseDeclined,
    Cleansed,
    TalentSpent,
    TalentsReset,
    TalentFailed,
    ForcedMotionEnded,
    DuelChallenged,
    DuelRefused,
    DuelDeclined,
    DuelStarted,
    DuelEnded,
    ControlImmune,
    CheatedDeath,
    SpellMirrored,
}

/// <summary>
/// Flags take separate bits so one event can carry several at once: a critical hit that was partly
/// absorbed is Crit | Absorbed, value 3.
/// </summary>
[Flags]
public enum SimEventFlags : byte
{
    None = 0,
    Crit = 1,
    Absorbed = 2,
    Reflected = 4,
    Redirected = 8,
}
