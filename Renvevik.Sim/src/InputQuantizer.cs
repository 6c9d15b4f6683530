using System.Numerics;

namespace Renvevik.Sim;

/// <summary>
/// Turns a float yaw into a fixed-point word and back. Deterministic across machines, used only
/// where client and server must agree bit for bit, never for anything that merely draws.
/// </summary>
public static class InputQuantizer
{
    /// <summary>Steps in one full turn of a direction; more than any stick can tell apart.</summary>
    public const int MoveDirSteps = 256;

    /// <summary>Steps in one full turn of facing, finer since it is checked against geometry.</summary>
    public const int FacingSteps = 65536;

    private const float TwoPi = MathF.PI * 2f;

    public static byte QuantizeMoveDir(float yaw)
    {
        return (byte)InputQuantizer.Quantize(yaw, InputQuantizer.MoveDirSteps);
    }

    public static float DequantizeMoveDir(byte value)
    {
        // Gives back a yaw in [0, 2π), whatever range was packed.
        return value * (InputQuantizer.TwoPi / InputQuantizer.MoveDirSteps);
    }

    public static ushort QuantizeFacing(float yaw)
    {
        return (ushort)InputQuantizer.Quantize(yaw, InputQuantizer.FacingSteps);
    }

    public static float DequantizeFacing(ushort value)
    {
        return value * (InputQuantizer.TwoPi / InputQuantizer.FacingSteps);
    }

    /// <summary>
    /// Forward on the horizontal plane for a yaw: at zero yaw the character faces +Z, and
    /// increasing yaw turns towards +X.
    /// </summary>
    public static Vector2 DirectionFromYaw(float yaw)
    {
        // Yaw π/2 gives (1, 0), facing +X.
        return new Vector2(MathF.Sin(yaw), MathF.Cos(yaw));
    }

    /// <summary>Inverse of <see cref="DirectionFromYaw"/> for a horizontal direction vector.</summary>
    public static float YawFromDirection(Vector2 direction)
    {
        return MathF.Atan2(direction.X, direction.Y);
    }

    private static int Quantize(float yaw, int steps)
    {
        if (!float.IsFinite(yaw))
        {
            return 0;
        }

        // Round to the nearest step, then wrap twice so negative yaws land in [0, steps); −0.1 rad
        // at 256 steps gives −4, then 252.
        return (int)((((long)MathF.Round(yaw / InputQuantizer.TwoPi * steps) % steps) + steps) % steps);
    }
}
