using System.Numerics;
using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// The scene manifest: everything a client needs to build a zone's <i>fixed</i> scenery, once, when
/// it arrives.
/// </summary>
public sealed record ZoneView(string Id, string Name, float SizeX, float SizeZ,
    IReadOnlyList<PropView> Props,
    IReadOnlyList<SpiritPointDef>? SpiritPoints = null)
{
    /// <summary>The zone's Graveyards. Empty when the zone has none defined.</summary>
    public IReadOnlyList<SpiritPointDef> SpiritPoints { get; init; } = SpiritPoints ?? Array.Empty<SpiritPointDef>();
}

/// <summary>One prop's <i>resolved</i> form: bounding box, color, and ground-snapped Y.</summary>
/// <param name="BaseY">The prop's bottom height in local Y — the ground height at its <c>Position</c> plus the
/// placement's <c>HeightOffset</c>.</param>
public readonly record struct PropView(string Id, string PropId, PropShape Shape, Vector3 Size, int ColorRgb,
    GroundPoint Position, float Yaw, float BaseY = 0f)
{
    /// <summary>The height a prop at <paramref name="position"/> rests at: <c>ground.HeightAt(position) +
    /// heightOffset</c>, where <paramref name="heightOffset"/> is the placement's height offset.</summary>
    public static float BaseHeight(IGroundHeight ground, GroundPoint position, float heightOffset)
    {
        // Checked before use because the height lookup dereferences it; a null fails with the
        // parameter's name rather than a bare NullReferenceException.
        ArgumentNullException.ThrowIfNull(ground);
        // Only X and Z feed the lookup, so a prop's own height never lifts it. For example, ground
        // at 2.5 with an offset of -0.25 gives a base of 2.25.
        return ground.HeightAt(position.X, position.Z) + heightOffset;
    }

    /// <summary>Every backed prop <i>instance</i> of <paramref name="content"/> (an unbacked <c>PropId</c> is skipped),
    /// in placement order — each resolved with <see cref="BaseHeight"/> against <paramref name="ground"/>.</summary>
    public static PropView[] FromContent(SimContent content, IGroundHeight ground)
    {
        // Both arguments are checked before any work, so a bad call fails before any view is
        // built.
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(ground);
        var views = new List<PropView>();
        // Iterating the placements, not the prop definitions, keeps placement order and yields one
        // view per instance, so a prop placed twice appears twice.
        foreach (var placement in content.Zone.Props)
        {
            // A placement whose PropId has no definition is dropped silently; the result can be
            // shorter than the placement list, and is empty for a zone with no placements.
            var prop = content.FindProp(placement.PropId);
            if (prop is null)
            {
                continue;
            }
            // Size is the definition's box scaled uniformly by the placement's Scale, so a 2×1×2
            // prop at scale 1.5 becomes 3×1.5×3.
            views.Add(new PropView(
                Id: placement.Id,
                PropId: placement.PropId,
                Shape: prop.Shape,
                Size: new Vector3(prop.SizeX, prop.SizeY, prop.SizeZ) * placement.Scale,
                ColorRgb: prop.ColorRgb,
                Position: placement.Position,
                Yaw: placement.Yaw,
                BaseY: BaseHeight(ground, placement.Position, placement.HeightOffset)));
        }
        // A fresh array each call, so callers may hold it without it changing under them.
        return views.ToArray();
    }
}
