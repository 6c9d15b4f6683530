/*
 * Declares byte-sized enums for entity kinds, duel phases, and duel failures, endings and
 * declines. Most start at 1; DuelPhase keeps None at zero, so an unset field reads as None.
 */
using System.Numerics;

namespace Renvevik.Sim;

public enum EntityKind : byte
{
    Player = 1,
    Mob,
    Npc,
}

/// <summary>
/// A duel moves through these values in order, from an offer to a countdown to the fight.
/// </summary>
public enum DuelPhase : byte
{
    None = 0,
    Offered,
    Countdown,
    Fighting,
}

/// <summary>Why a challenge did not go through.</summary>
public enum DuelFailure : byte
{
    InvalidTarget = 1,
    TooFar,
    InCombat,
    TargetInCombat,
    Dead,
    TargetDead,
    InDuel,
    TargetInDuel,
    NoChallenge,
    NotInDuel,
}

public enum DuelEndReason : byte
{
    Defeated = 1,
    Yielded,
    Fled,
    Left,
    Died,
}

public enum DuelDeclineReason : byte
{
    Declined = 1,
    TimedOut,
    Withdrawn,
    Cancelled,
}
