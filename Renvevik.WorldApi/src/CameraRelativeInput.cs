using System.Numerics;

namespace Renvevik.WorldApi;

/// <summary>
/// Movement keys pressed relative to where the camera faces: forward is into the
/// screen, right to the character's right.
/// </summary>
public static class CameraRelativeInput
{
    /// <summary>
    /// Turns two ±1 key axes into a unit direction on the ground, in the world's
    /// own terms: with the camera at <paramref name="cameraYaw"/>, the camera
    /// forward is <c>(sin yaw, cos yaw)</c> and right is
    /// <c>(-cos yaw, sin yaw)</c>. Forward and right together are
    /// diagonal movement at unit length; no key pressed is no direction at all,
    /// so the character holds still rather than drifting.
    /// </summary>
    public static Vector2 ToWorldDirection(float cameraYaw, int forward, int right)
    {
        // Clamping keeps any larger key axis from counting more than a single press.
        forward = Math.Clamp(forward, -1, 1);
        right = Math.Clamp(right, -1, 1);
        // Normalizing a zero vector would produce NaN, so the case with no keys pressed must
        // return before that happens.
        if (forward == 0 && right == 0)
        {
            return Vector2.Zero;
        }
        var (sin, cos) = MathF.SinCos(cameraYaw);
        var cameraForward = new Vector2(sin, cos);
        var cameraRight = new Vector2(-cos, sin);
        // Normalizing makes a diagonal unit length instead of about 1.41, so moving diagonally is
        // no faster. With yaw 0, forward alone gives (0, 1).
        return Vector2.Normalize((cameraForward * forward) + (cameraRight * right));
    }
}
