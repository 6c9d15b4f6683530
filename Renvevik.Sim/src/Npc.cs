namespace Renvevik.Sim;

/// <summary>An NPC definition: display data plus the services and kind switches it enables.</summary>
public sealed record NpcDef(string Id, string Name)
{
    /// <summary>The default greeting line.</summary>
    public string Greeting { get; init; } = string.Empty;

    /// <summary>The vendor the NPC sells from, if it offers vendor service.</summary>
    public string? VendorId { get; init; }

    /// <summary>The class line used when the NPC teaches a class.</summary>
    public string? TrainerClassId { get; init; }

    /// <summary>Reply given to a player of a class the NPC can't teach.</summary>
    public string WrongClassLine { get; init; } = "I can't teach you.";
}

/// <summary>A fixed NPC spawn.</summary>
public sealed record NpcPlacementDef(string Id, string NpcId, GroundPoint Position, float Facing = 0f);
