using System;
using System.Numerics;
using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// Plane and box picking: where a view ray meets the floor, or how far
/// along it an entity's box starts. Pure geometry.
/// </summary>
public static class GroundRay
{
    /// <summary>
    /// Where the ray meets the horizontal plane at <paramref name="groundY"/>,
    /// as (X, Z) on the ground. Null when the ray runs parallel to the plane
    /// or points away from it.
    /// </summary>
    public static GroundPoint? Hit(Vector3 origin, Vector3 direction, float groundY = 0f)
    {
        // The negated comparison also rejects a NaN Y, which a plain "< 1e-9" test would let
        // through.
        if (!(MathF.Abs(direction.Y) > 1e-9f))
            return null;
        // For example, origin Y 10, direction Y -0.5 and ground 0 give t = 20, so the hit is 20
        // direction-lengths along.
        var t = (groundY - origin.Y) / direction.Y;
        // A negative t means the plane is behind the origin. A non-finite t can come from extreme
        // coordinates.
        if (t < 0f || !float.IsFinite(t))
            return null;
        var point = origin + direction * t;
        return new(point.X, point.Z);
    }

    /// <summary>
    /// Distance along the ray to the nearest entry into the box
    /// <paramref name="center"/> ± <paramref name="halfExtents"/>; null on a miss.
    /// </summary>
    public static float? PickBox(Vector3 origin, Vector3 direction, Vector3 center, Vector3 halfExtents)
        => EntityPicker.RayHitsBox(origin, direction, center - halfExtents, center + halfExtents, out var distance)
            ? distance
            : null;
}
