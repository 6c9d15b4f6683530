using System;
using System.Numerics;

namespace Renvevik.Sim;

/// <summary>
/// Area geometry. A cone of 180 degrees or more is the forward half-plane; a narrower
/// one is a true circular slice of that full angle around the facing (world Y not considered).
/// </summary>
public static class AreaRules
{
    public static bool InCone(Vector3 from, float facing, int angleDegrees, Vector3 target)
    {
        if (angleDegrees >= 180) return FacingRule.InFront(from, facing, target);
        var forward = InputQuantizer.DirectionFromYaw(facing);
        double dx = target.X - from.X, dz = target.Z - from.Z;
        double dist = Math.Sqrt(dx * dx + dz * dz);
        // Half the angle is compared, so a 90-degree cone accepts 45 degrees either side. A target
        // at the origin counts as inside, which keeps the division-free test defined.
        return dist == 0 || forward.X * dx + forward.Y * dz >= dist * Math.Cos(angleDegrees * Math.PI / 360);
    }
}
