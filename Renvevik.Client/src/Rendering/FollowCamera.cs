using Microsoft.Xna.Framework;

namespace Renvevik.Client.Rendering;

/// <summary>
/// The third-person camera: it orbits <see cref="Target"/> at <see cref="Distance"/>, behind the
/// direction <see cref="Yaw"/> faces (yaw 0 looks along +Z), raised by <see cref="Pitch"/>.
/// </summary>
public sealed class FollowCamera
{
    private const float LookHeight = 1.5f;
    private const float MinPitch = -0.3f;
    private const float MaxPitch = 1.4f;
    private const float MinDistance = 2f;
    private const float MaxDistance = 40f;

    private float _pitch = 0.35f;
    private float _distance = 9f;

    public float Yaw { get; set; }

    public float Pitch
    {
        get => _pitch;
        set => _pitch = Math.Clamp(value, MinPitch, MaxPitch);
    }

    public float Distance
    {
        get => _distance;
        set => _distance = Math.Clamp(value, MinDistance, MaxDistance);
    }

    /// <summary>The point followed: the player's feet.</summary>
    public Vector3 Target { get; set; }

    private Vector3 LookAt => Target + new Vector3(0f, LookHeight, 0f);

    public Vector3 Position
    {
        get
        {
            var (sinYaw, cosYaw) = MathF.SinCos(Yaw);
            var (sinPitch, cosPitch) = MathF.SinCos(Pitch);
            return LookAt - new Vector3(sinYaw, 0f, cosYaw) * (Distance * cosPitch) + Vector3.Up * (Distance * sinPitch);
        }
    }

    public Matrix View => Matrix.CreateLookAt(Position, LookAt, Vector3.Up);

    public static Matrix Projection(float aspectRatio) =>
        Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, aspectRatio, 0.1f, 1000f);
}
