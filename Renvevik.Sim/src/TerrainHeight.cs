namespace Renvevik.Sim;

/// <summary>
/// Terrain seen through one interface so gravity, placement and knockback can test the height
/// without reading from disk. Tests and anywhere the real reader is not available share
/// FlatGround rather than carry their own copy.
/// </summary>
public interface IGroundHeight
{
    float HeightAt(float x, float z);
}

/// <summary>One height everywhere, which is what every test wants.</summary>
public sealed class FlatGround : IGroundHeight
{
    /// <summary>
    /// Shared ground at height zero, used where no terrain reader is available.
    /// </summary>
    public static readonly FlatGround Zero = new(0f);

    private readonly float _height;

    public FlatGround(float height)
    {
        _height = height;
    }

    /// <summary>
    /// Coordinates are ignored; every point gives the same height.
    /// </summary>
    public float HeightAt(float x, float z) => _height;
}
