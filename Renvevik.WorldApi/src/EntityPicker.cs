using System.Numerics;

namespace Renvevik.WorldApi;

/// <summary>
/// What a mouse click under the crosshair lands on: the nearest entity whose
/// box the ray goes through. Free of rendering types - the caller supplies how
/// big each entity is.
/// </summary>
public static class EntityPicker
{
    public static int? Pick(Vector3 origin, Vector3 direction, IReadOnlyList<EntityView> entities,
        int? ignoreId, Func<EntityView, Vector3> halfExtents)
        => PickNearest(origin, direction, entities, ignoreId, halfExtents)?.Id;

    /// <summary>
    /// Like <see cref="Pick"/>, but with the ray's parameter at the hit box's
    /// front face (zero where the eye is within the box), so a caller with its
    /// own geometry can compare its hits against the box.
    /// </summary>
    public static (int Id, float T)? PickNearest(Vector3 origin, Vector3 direction, IReadOnlyList<EntityView> entities,
        int? ignoreId, Func<EntityView, Vector3> halfExtents)
    {
        ArgumentNullException.ThrowIfNull(entities);
        ArgumentNullException.ThrowIfNull(halfExtents);
        (int Id, float T)? best = null;
        foreach (var entity in entities)
        {
            if (entity.Id == ignoreId)
            {
                continue;
            }
            var extents = halfExtents(entity);
            // Entity positions are at the feet, so the box centre is lifted by one half-height to
            // make the box sit on the ground.
            var center = entity.Position + new Vector3(0f, extents.Y, 0f); // y = the middle height
            if (RayHitsBox(origin, direction, center - extents, center + extents, out var t)
                && (best is null || t < best.Value.T))
            {
                best = (entity.Id, t);
            }
        }
        return best;
    }

    /// <summary>Slab test: does the ray hit the box, and at what parameter.</summary>
    internal static bool RayHitsBox(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max, out float t)
    {
        // Starting near at zero ignores hits behind the origin, and gives t = 0 when the origin
        // lies inside the box.
        var near = 0f;
        var far = float.PositiveInfinity;
        for (var axis = 0; axis < 3; axis++)
        {
            var start = origin[axis];
            var slope = direction[axis];
            // A ray parallel to a slab would divide by zero. It can only hit if the origin already
            // lies between that slab's two faces.
            if (MathF.Abs(slope) < 1e-12f)
            {
                if (start < min[axis] || start > max[axis])
                {
                    t = 0f;
                    return false;
                }
                continue;
            }
            var first = (min[axis] - start) / slope;
            var last = (max[axis] - start) / slope;
            // A negative direction component reverses entry and exit, so the two are swapped to
            // keep first as the entry.
            if (first > last)
            {
                (first, last) = (last, first);
            }
            near = MathF.Max(near, first);
            far = MathF.Min(far, last);
            // If the latest entry comes after the earliest exit, the slab intervals do not overlap
            // and the ray misses the box.
            if (near > far)
            {
                t = 0f;
                return false;
            }
        }
        t = near;
        return true;
    }
}
