namespace Renvevik.Sim;

/// <summary>
/// Places one prop type by PropId, with Yaw rotation and uniform Scale, at a ground position.
/// </summary>
public sealed record PropPlacementDef(
    string Id,
    string PropId,
    GroundPoint Position,
    float Yaw,
    float Scale,
    /// <summary>
    /// Optional height offset on top of Z derived from Position:
    /// use positive to lift a prop above the derived ground, negative to sink it.
    /// </summary>
    float HeightOffset = 0f);
