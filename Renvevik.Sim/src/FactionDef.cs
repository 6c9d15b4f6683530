namespace Renvevik.Sim;

/// <summary>The player-facing story for one faction.</summary>
public sealed record FactionDef(
    string Id,
    string Name,
    string Description,
    string Capital,
    string StartArea,
    int ColorRgb,          // identity colour, 0xRRGGBB
    string StartZone,      // where this faction's characters spawn
    GroundPoint StartPosition,
    float StartFacing);
