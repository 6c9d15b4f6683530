using System.Collections.Generic;

namespace Renvevik.Sim;

/// <summary>A quest: a set of objectives, what is given up front, the fixed reward, and who offers
/// it and who it is turned in to. A main-line step carries a Level and a PreviousQuestId; a side
/// quest carries MinLevel.</summary>
public sealed record QuestDef(string Id, string Name)
{
    /// <summary>Prefix marking text that is still a placeholder.</summary>
    public const string Placeholder = "PLACEHOLDER:";

    /// <summary>Id of the NPC who offers the quest, or empty.</summary>
    public string GiverNpcId { get; init; } = string.Empty;

    /// <summary>Id of the NPC the quest is turned in to, or empty.</summary>
    public string TurnInNpcId { get; init; } = string.Empty;

    /// <summary>The main-line step number.</summary>
    public int Level { get; init; } = 1;

    /// <summary>A side quest's lower level gate.</summary>
    public int MinLevel { get; init; } = 1;

    /// <summary>The quest whose completion opens this one, or null.</summary>
    public string? PreviousQuestId { get; init; }

    /// <summary>In display order, which is the order the player does them.</summary>
    public IReadOnlyList<QuestObjectiveDef> Objectives { get; init; } = [];

    /// <summary>Given on taking the quest.</summary>
    public IReadOnlyList<QuestItemDef> ProvidedItems { get; init; } = [];

    /// <summary>Fixed experience.</summary>
    public int RewardXp { get; init; }

    /// <summary>Money reward.</summary>
    public int RewardMoney { get; init; }

    /// <summary>Granted on top of the choice.</summary>
    public IReadOnlyList<QuestItemDef> RewardItems { get; init; } = [];

    /// <summary>Mutually exclusive reward options.</summary>
    public IReadOnlyList<QuestItemDef> RewardChoices { get; init; } = [];

    /// <summary>Offer voice.</summary>
    public string OfferText { get; init; } = string.Empty;

    /// <summary>The reminder voice.</summary>
    public string ProgressText { get; init; } = string.Empty;

    /// <summary>Turn-in voice.</summary>
    public string DoneText { get; init; } = string.Empty;

    /// <summary>Short summary line.</summary>
    public string Summary { get; init; } = string.Empty;
}
