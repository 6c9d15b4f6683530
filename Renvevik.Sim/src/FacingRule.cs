using System.Numerics;

namespace Renvevik.Sim;

/// <summary>
/// Shared facing rule: an ability points where you face,
/// for the player and every mob alike.
/// </summary>
public static class FacingRule
{
    /// <summary>
    /// Whether <paramref name="target"/> is in the forward half-plane of an entity at
    /// <paramref name="from"/> facing <paramref name="facing"/> (world Y not considered).
    /// </summary>
    public static bool InFront(Vector3 from, float facing, Vector3 target)
    {
        var forward = InputQuantizer.DirectionFromYaw(facing);
        float dx = target.X - from.X, dz = target.Z - from.Z;
        // Dot product of the facing direction with the ground offset; zero counts as in front, so
        // targets exactly beside or on the entity qualify.
        return forward.X * dx + forward.Y * dz >= 0f;
    }
}
