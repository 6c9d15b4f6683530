using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
#pragma warning disable CA1720

namespace Renvevik.Sim;

/// <summary>
/// Static collision for a zone: the footprints of the props placed in it, on the ground plane.
/// Built once from the zone's content; <see cref="None"/> is a bare, flat plane.
///
/// Two questions are answered against the same footprints: whether a movement segment is clear
/// (<see cref="IsClear"/>) and whether one point can see another (<see cref="HasLineOfSight"/>).
/// Line-of-sight queries use a grid of cells so that only nearby footprints are tested.
/// </summary>
public sealed class Obstacles
{
    /// <summary>
    /// A prop whose top is at or below this height does not block.
    /// </summary>
    public const float StepHeight = 0.5f;

    /// <summary>
    /// A prop raised this high or higher above the ground does not block.
    /// </summary>
    public const float ClearHeight = 2.0f;

    /// <summary>
    /// Spacing, in metres, of the ground samples taken along a movement segment.
    /// </summary>
    public const float GroundSampleStep = 0.5f;

    /// <summary>The largest height change per metre of ground a body may walk.</summary>
    public const float MaxSlope = 1.0f;

    /// <summary>
    /// Side of one broad-phase cell of the line-of-sight grid, in metres.
    /// </summary>
    public const float SightCellSize = 8f;

    /// <summary>How close a movement segment may come to a footprint before it counts as
    /// blocked.</summary>
    public const float DasherRadius = 0.4f;

    /// <summary>A prop's blocking shape on the ground plane: a circle or a rotated box.</summary>
    private readonly struct Footprint
    {
        /// <summary>Centre, rotation and half-extents in the prop's own frame.</summary>
        private readonly float _x, _z, _cos, _sin, _halfX, _halfZ;

        /// <summary>Whether this is a circle, with its radius kept in <c>_halfX</c>.</summary>
        private readonly bool _circle;

        private Footprint(float x, float z, float cos, float sin, float halfX, float halfZ, bool circle)
        {
            _x = x;
            _z = z;
            _cos = cos;
            _sin = sin;
            _halfX = halfX;
            _halfZ = halfZ;
            _circle = circle;
        }

        public static Footprint Circle(float x, float z, float radius)
            => new(x, z, 1f, 0f, radius, radius, circle: true);

        public static Footprint Box(float x, float z, float yaw, float halfX, float halfZ)
            => new(x, z, MathF.Cos(yaw), MathF.Sin(yaw), halfX, halfZ, circle: false);

        /// <summary>Centre's X-axis coordinate, in the zone's frame.</summary>
        public float X => _x;

        /// <summary>Centre's Z-axis coordinate, in the zone's frame. Named Z for the wire's own
        /// naming; mathematically it's the plane's second coordinate, not a third dimension.</summary>
        public float Z => _z;

        /// <summary>Bounding circle's radius, from the centre: the circle's own radius for a
        /// <see cref="Circle"/>, and half the diagonal for a <see cref="Box"/>.</summary>
        public float Reach => _circle ? _halfX : MathF.Sqrt(_halfX * _halfX + _halfZ * _halfZ);

        /// <summary>How close the segment from <paramref name="a"/> to <paramref name="b"/> comes
        /// to this footprint. Zero means it crosses, or ends inside.</summary>
        public float DistanceTo(Vector2 a, Vector2 b)
        {
            var local1 = ToLocal(a);
            var local2 = ToLocal(b);
            if (_circle)
            {
                // The circle's centre is the local origin, so the distance to the segment less the
                // radius is the gap; it is clamped so that overlap reads as zero.
                return MathF.Max(0f, DistanceToSegment(Vector2.Zero, local1, local2) - _halfX);
            }

            // Outside the box, the closest approach is at a segment endpoint or at one of the four
            // corners, so the minimum of those six distances is the answer once crossing is ruled
            // out.
            return SegmentHitsBox(local1, local2)
                ? 0f
                : MathF.Min(
                    MathF.Min(
                        MathF.Min(
                            MathF.Min(
                                MathF.Min(DistanceToBox(local1), DistanceToBox(local2)),
                                DistanceToSegment(new Vector2(-_halfX, -_halfZ), local1, local2)),
                            DistanceToSegment(new Vector2(_halfX, -_halfZ), local1, local2)),
                        DistanceToSegment(new Vector2(-_halfX, _halfZ), local1, local2)),
                    DistanceToSegment(new Vector2(_halfX, _halfZ), local1, local2));
        }

        /// <summary>The point, in this footprint's own axes: origin at its centre.</summary>
        private Vector2 ToLocal(Vector2 p)
        {
            var dx = p.X - _x;
            var dz = p.Y - _z;
            // Rotates by the negative of the yaw used to build the box, taking the point into the
            // box's own axes, where it is axis-aligned.
            return new Vector2((dx * _cos) - (dz * _sin), (dx * _sin) + (dz * _cos));
        }

        /// <summary>Distance to the footprint, measured outside it: zero inside.</summary>
        private float DistanceToBox(Vector2 p)
        {
            // Per axis, only the amount beyond the half-extent counts; a point inside on both axes
            // gives zero.
            var dx = MathF.Max(MathF.Abs(p.X) - _halfX, 0f);
            var dz = MathF.Max(MathF.Abs(p.Y) - _halfZ, 0f);
            return MathF.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Whether the segment crosses the box. Slab clipping along each axis; its
        /// start and end inside counts - the box is closed.</summary>
        private bool SegmentHitsBox(Vector2 a, Vector2 b)
        {
            var enter = 0f;
            var leave = 1f;
            var delta = b - a;
            return Clip(-delta.X, a.X + _halfX, ref enter, ref leave)
                && Clip(delta.X, _halfX - a.X, ref enter, ref leave)
                && Clip(-delta.Y, a.Y + _halfZ, ref enter, ref leave)
                && Clip(delta.Y, _halfZ - a.Y, ref enter, ref leave);
        }

        /// <summary>One slab: clips the running segment against a plane's half-space. False
        /// means the segment lies wholly outside, so it can't cross the box.</summary>
        private static bool Clip(float p, float q, ref float enter, ref float leave)
        {
            // A segment parallel to this slab's planes is either wholly inside it (q not negative)
            // or wholly outside it.
            if (p == 0f)
            {
                return q >= 0f;
            }

            var distance = q / p;
            if (p < 0f)
            {
                // When the segment is entering this slab past the point where it has already left
                // another one, there is no overlap.
                if (distance > leave)
                {
                    return false;
                }

                enter = MathF.Max(enter, distance);
            }
            else
            {
                if (distance < enter)
                {
                    return false;
                }

                leave = MathF.Min(leave, distance);
            }

            return true;
        }

        private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            var lengthSquared = ab.LengthSquared();
            // A zero-length segment stands for a single point; its start is used, so the division
            // by zero never happens.
            var fraction = lengthSquared == 0f ? 0f : Math.Clamp(Vector2.Dot(p - a, ab) / lengthSquared, 0f, 1f);
            return Vector2.Distance(p, a + (ab * fraction));
        }
    }

    /// <summary>No props, flat ground, a bare plane.</summary>
    public static readonly Obstacles None = new([], FlatGround.Zero, 0f, 0f);

    private readonly Footprint[] _footprints;
    private readonly IGroundHeight _ground;

    /// <summary>Broad phase: the zone is divided into cells of <see cref="SightCellSize"/> metres,
    /// and each entry lists the footprints whose bounding circle's square overlaps that cell, so a
    /// query only looks at the cells its own segment spans.</summary>
    private readonly int _cellsX, _cellsZ;
    private readonly int[][] _cells;
    private readonly CellRange[] _ranges;

    private readonly record struct CellRange(int X0, int Z0, int X1, int Z1);

    private Obstacles(Footprint[] footprints, IGroundHeight ground, float sizeX, float sizeZ)
    {
        _footprints = footprints;
        _ground = ground;
        // At least one cell on each axis, so a zone of size zero, such as None, still has a valid
        // grid.
        _cellsX = Math.Max(1, (int)MathF.Ceiling(sizeX / SightCellSize));
        _cellsZ = Math.Max(1, (int)MathF.Ceiling(sizeZ / SightCellSize));

        // Build into lists first, one per cell, then flatten.
        List<int>[] building = new List<int>[_cellsX * _cellsZ];
        _ranges = new CellRange[footprints.Length];
        for (int i = 0; i < footprints.Length; i++)
        {
            Footprint footprint = footprints[i];
            // The bounding circle's square is listed in each cell it touches. A rotated box is
            // covered whatever its yaw, at the price of a few extra cells.
            var reach = footprint.Reach;
            CellRange range = new(
            X0: CellX(footprint.X - reach), Z0: CellZ(footprint.Z - reach),
            X1: CellX(footprint.X + reach), Z1: CellZ(footprint.Z + reach));
            // The footprint's cell range is kept so that a query can pick one cell per footprint
            // and skip the duplicates.
            _ranges[i] = range;
            for (int cellZ = range.Z0; cellZ <= range.Z1; cellZ++)
            {
                for (int cellX = range.X0; cellX <= range.X1; cellX++)
                {
                    // Cells are laid out row by row, Z first, at cellZ * _cellsX + cellX; the same
                    // indexing is used by HasLineOfSight.
                    List<int> list = building[cellZ * _cellsX + cellX] ??= [];
                    list.Add(i);
                }
            }
        }

        _cells = new int[building.Length][];
        for (int i = 0; i < building.Length; i++)
        {
            // A cell with no footprints is given an empty array, so queries never check for null.
            _cells[i] = building[i]?.ToArray() ?? Array.Empty<int>();
        }
    }

    /// <summary>The number of blocking footprints.</summary>
    public int Count => _footprints.Length;

    /// <summary>Builds the collider for a zone's content: every placed prop that blocks (see
    /// <see cref="FootprintOf"/>).</summary>
    /// <param name="ground">The zone's ground, for the walkability test of <see cref="IsClear"/>.</param>
    public static Obstacles For(SimContent content, IGroundHeight ground)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(ground);

        var footprints = new List<Footprint>();
        foreach (PropPlacementDef placed in content.Zone.Props)
        {
            PropDef? prop = content.FindProp(placed.PropId);
            // A placement whose prop id doesn't resolve is skipped, not rejected.
            if (prop is not null && FootprintOf(prop, placed) is { } footprint)
            {
                footprints.Add(footprint);
            }
        }

        return new Obstacles(footprints.ToArray(), ground, content.Zone.SizeX, content.Zone.SizeZ);
    }

    /// <summary>Whether a placed prop blocks, and covers a point on the plane.</summary>
    public static bool Covers(PropDef prop, PropPlacementDef placed, GroundPoint p)
    {
        ArgumentNullException.ThrowIfNull(prop);
        ArgumentNullException.ThrowIfNull(placed);

        var point = new Vector2(p.X, p.Z);
        // A zero-length segment turns DistanceTo into a test of a single point.
        return FootprintOf(prop, placed) is { } footprint && footprint.DistanceTo(point, point) <= 0f;
    }

    /// <summary>A placed prop's footprint, or none when the prop doesn't block.</summary>
    private static Footprint? FootprintOf(PropDef prop, PropPlacementDef placed)
    {
        // Low enough to step over, or raised high enough to pass beneath: no footprint.
        if (placed.HeightOffset + prop.SizeY * placed.Scale <= StepHeight || placed.HeightOffset >= ClearHeight)
        {
            return null;
        }

        var hx = prop.SizeX * placed.Scale * 0.5f;
        var hz = prop.SizeZ * placed.Scale * 0.5f;

        // Round shapes use a circle of the larger half-extent; everything else a rotated box.
        return prop.Shape == PropShape.Cylinder || prop.Shape == PropShape.Cone
            ? Footprint.Circle(placed.Position.X, placed.Position.Z, Math.Max(hx, hz))
            : Footprint.Box(placed.Position.X, placed.Position.Z, placed.Yaw, hx, hz);
    }

    /// <summary>
    /// Clamping puts points beyond the zone's edges into the border cells, so indexing stays in
    /// range.
    /// </summary>
    private int CellX(float x) => Math.Clamp((int)MathF.Floor(x / SightCellSize), 0, _cellsX - 1);

    /// <summary>Whether the segment passes no footprint and stays walkable: no footprint that the
    /// start is clear of comes within <see cref="DasherRadius"/> of the segment, and every
    /// <see cref="GroundSampleStep"/> of ground between the endpoints is within
    /// <see cref="MaxSlope"/>.
    /// </summary>
    public bool IsClear(Vector2 from, Vector2 to)
    {
        foreach (Footprint footprint in _footprints)
        {
            // A footprint that the start is already within DasherRadius of is ignored, so a body
            // that starts touching a prop can still move away from it.
            if (footprint.DistanceTo(from, from) >= DasherRadius
                && footprint.DistanceTo(from, to) < DasherRadius)
            {
                return false;
            }
        }

        return IsWalkableGround(from, to);
    }

    /// <summary>Whether the ground along the segment never changes height between samples by more
    /// than <see cref="MaxSlope"/> times the sample spacing.</summary>
    private bool IsWalkableGround(Vector2 from, Vector2 to)
    {
        var length = Vector2.Distance(from, to);
        // With samples no more than 0.5 m apart, a 1.2 m move gives 3 samples of 0.4 m each. A
        // zero-length move takes no samples and counts as walkable.
        var samples = (int)MathF.Ceiling(length / GroundSampleStep);
        if (samples == 0)
        {
            return true;
        }

        var spread = length / samples;
        var previous = _ground.HeightAt(from.X, from.Y);
        for (var i = 1; i <= samples; i++)
        {
            Vector2 sample = Vector2.Lerp(from, to, (float)i / samples);
            var height = _ground.HeightAt(sample.X, sample.Y);
            // For example, with 0.4 m spacing and MaxSlope 1, any rise or drop of more than 0.4 m
            // between two neighbouring samples fails.
            if (MathF.Abs(height - previous) > MaxSlope * spread)
            {
                return false;
            }

            previous = height;
        }

        return true;
    }

    private int CellZ(float z) => Math.Clamp((int)MathF.Floor(z / SightCellSize), 0, _cellsZ - 1);

    /// <summary>Whether no footprint blocks the sight line from <paramref name="from"/> to
    /// <paramref name="to"/> (see <see cref="BlocksSight"/>), using the cell grid.</summary>
    public bool HasLineOfSight(Vector2 from, Vector2 to)
    {
        if (_footprints.Length == 0)
        {
            return true;
        }

        // These four values are the cells covered by the segment's bounding rectangle. Some of
        // them may lie off the segment itself, which is conservative.
        int x0 = CellX(MathF.Min(from.X, to.X));
        int x1 = CellX(MathF.Max(from.X, to.X));
        int z0 = CellZ(MathF.Min(from.Y, to.Y));
        int z1 = CellZ(MathF.Max(from.Y, to.Y));

        // A footprint listed in several cells is tested only once, in the first cell of the
        // query's range that it appears in.
        for (int cellZ = z0; cellZ <= z1; cellZ++)
        {
            for (int cellX = x0; cellX <= x1; cellX++)
            {
                foreach (int i in _cells[cellZ * _cellsX + cellX])
                {
                    CellRange range = _ranges[i];
                    // The first cell that lies in both the footprint's range and the query's range
                    // belongs to both ranges and is visited, so every footprint is tested exactly
                    // once.
                    if (cellX == Math.Max(range.X0, x0)
                        && cellZ == Math.Max(range.Z0, z0)
                        && BlocksSight(_footprints[i], from, to))
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>The same answer as <see cref="HasLineOfSight"/>, testing every footprint without
    /// the cell grid.</summary>
    public bool HasLineOfSightByEveryProp(Vector2 from, Vector2 to)
    {
        foreach (Footprint footprint in _footprints)
        {
            if (BlocksSight(footprint, from, to))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Whether one footprint blocks a segment's sight: both endpoints lie outside it
    /// and the segment crosses it.</summary>
    private static bool BlocksSight(in Footprint f, Vector2 from, Vector2 to)
    {
        // An endpoint inside the footprint never counts as blocked.
        return f.DistanceTo(from, from) > 0f && f.DistanceTo(to, to) > 0f && f.DistanceTo(from, to) <= 0f;
    }
}
