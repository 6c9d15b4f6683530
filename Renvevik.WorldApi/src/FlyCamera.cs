using System;
using System.Numerics;

namespace Renvevik.WorldApi;

/// <summary>
/// The digging camera: a floating point you steer with WASD and the mouse.
/// Yaw turns about the world up, pitch is clamped just shy of straight up
/// and down so the view can't flip. Pure camera math with no engine types.
/// </summary>
public sealed class FlyCamera
{
    public Vector3 Position { get; set; }

    /// <summary>Radians turned about world up.</summary>
    public float Yaw { get; set; }

    private float _pitch;
    public const float MaxPitch = 1.5f; // a touch under pi/2, never on the pole

    /// <summary>Radians above (+) or below (-) the horizon, clamped to pitch limits.</summary>
    public float Pitch
    {
        get => _pitch;
        // 1.5 stays under pi/2 (about 1.5708), so the pitch cosine in Forward stays positive and
        // the view can never pass over the pole and turn upside down.
        set => _pitch = Math.Clamp(value, -MaxPitch, MaxPitch);
    }

    private float _speed = 20f;
    public const float MinSpeed = 1f;
    public const float MaxSpeed = 200f;

    /// <summary>Units a second; 4x when flying fast. Clamped into range.</summary>
    public float Speed
    {
        get => _speed;
        // Values outside 1..200 are pinned rather than rejected, so a caller scaling Speed by a
        // wheel step just stops at the ends.
        set => _speed = Math.Clamp(value, MinSpeed, MaxSpeed);
    }

    /// <summary>The way the camera is facing, unit length.</summary>
    public Vector3 Forward
    {
        get
        {
            var (yawSin, yawCos) = MathF.SinCos(Yaw);
            var (pitchSin, pitchCos) = MathF.SinCos(_pitch);
            // Yaw 0 with pitch 0 faces +Z. The yaw terms carry a factor of cos(pitch), so the
            // length is cos²+sin² = 1 and no normalizing is needed.
            return new Vector3(yawSin * pitchCos, pitchSin, yawCos * pitchCos);
        }
    }

    /// <summary>
    /// Right of the view, always level (zero height) so strafing never
    /// banks the camera or leaks altitude while you look up or down.
    /// </summary>
    public Vector3 Right
    {
        get
        {
            var (yawSin, yawCos) = MathF.SinCos(Yaw);
            // This is perpendicular to Forward for any pitch: their dot product is sin·cos·(-cos)
            // + cos·cos·sin = 0. At yaw 0 it points along -X.
            return new Vector3(-yawCos, 0f, yawSin);
        }
    }

    /// <summary>
    /// Callers integrate with their own frame delta, so this moves the camera
    /// for an arbitrary step (<paramref name="seconds"/>) along the normalized
    /// sum of whichever axes are held. No input, or a step that isn't
    /// positive, changes nothing.
    /// </summary>
    public void Fly(int forward, int right, int up, bool fast, float seconds)
    {
        var move = Forward * Math.Clamp(forward, -1, 1)
            + Right * Math.Clamp(right, -1, 1)
            + Vector3.UnitY * Math.Clamp(up, -1, 1);

        // The test is written as !(seconds > 0) so a NaN step is rejected too. A near-zero sum,
        // such as forward and back held together, can't be normalized.
        if (move.LengthSquared() < 1e-12f || !(seconds > 0f))
            return;

        // One direction per press, however many axes are held, so a diagonal
        // isn't sqrt(2) times a straight line.
        Position += Vector3.Normalize(move) * (_speed * (fast ? 4f : 1f) * seconds);
    }

    /// <summary>
    /// Mouse-look: the delta times the radians-per-pixel sensitivity the
    /// caller chose, applied straight. Pitch clamps via the property setter.
    /// </summary>
    public void Look(float deltaX, float deltaY, float radiansPerPixel)
    {
        // Positive mouse deltas lower yaw and pitch. Pitch goes through its property so it is
        // clamped, while yaw is left to grow without wrapping.
        Yaw -= deltaX * radiansPerPixel;
        Pitch -= deltaY * radiansPerPixel;
    }
}
