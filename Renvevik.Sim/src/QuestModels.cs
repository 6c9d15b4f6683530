namespace Renvevik.Sim;

/// <summary>Why a quest did not start, get done or pay out; the id is 1..13.</summary>
public enum QuestFailure : byte
{
    NotThere = 1,
    TooFar,
    Dead,
    LevelTooLow,
    NeedPreviousQuest,
    AlreadyDone,
    AlreadyOnQuest,
    LogFull,
    NotOnQuest,
    NotDone,
    BagsFull,
    ChooseReward,
    PurseFull,
}

/// <summary>What the marker over an NPC's head says to this client: the NPC's best standing with them.</summary>
public enum QuestMarker : byte
{
    None = 0,
    Available,
    /// <summary>Offered, but below the level the quest suggests: a gray-toned marker.</summary>
    AvailableLow,
    InProgress,
    ReadyToTurnIn,
}

/// <summary>One NPC's standing, in order of precedence: ready beats in progress beats available.</summary>
public enum QuestStanding : byte
{
    Available = 1,
    AvailableLow,
    InProgress,
    Ready,
}
