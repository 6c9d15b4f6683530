namespace Renvevik.Sim;

/// <summary>
/// Definition of a prop type: shape, size and color.
/// </summary>
public sealed record PropDef(
    string Id,
    string Name,
    PropShape Shape,
    float SizeX,
    float SizeY,
    float SizeZ,
    /// <summary>RGB hex color (0..0xFFFFFF).</summary>
    int ColorRgb);
