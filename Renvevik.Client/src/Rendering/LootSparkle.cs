using Microsoft.Xna.Framework;

namespace Renvevik.Client.Rendering;

/// <summary>The colours of the sparkle over a corpse that has loot for the player.</summary>
public static class LootSparkle
{
    public static readonly Color PaleSilver = new(225, 230, 238);
    public static readonly Color LakeTeal = new(60, 170, 175);

    /// <summary>The diamond's tint at <paramref name="seconds"/>: silver that glints brighter and back once a second.</summary>
    public static Vector3 DiamondTint(float seconds)
    {
        float glint = 0.5f + 0.5f * MathF.Sin(seconds * MathF.Tau);
        return Vector3.Lerp(PaleSilver.ToVector3() * 0.8f, Vector3.One, glint);
    }
}
