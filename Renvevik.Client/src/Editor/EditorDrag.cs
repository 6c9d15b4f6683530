namespace Renvevik.Client.Editor;

/// <summary>
/// How fast a numeric drag field moves: narrow ranges keep a fixed pace per pixel, wide ones are
/// dragged logarithmically at a pace set by their width.
/// </summary>
static class EditorDrag
{
    /// <summary>
    /// The widest range that still drags at <see cref="NarrowSpeed"/>; a wider one is logarithmic and
    /// crosses its whole range in <see cref="WidePixels"/> pixels.
    /// </summary>
    public const int LogarithmicAbove = 5_000;

    /// <summary>The dragging pixels a logarithmic field spends across its whole range.</summary>
    public const float WidePixels = 1_000f;

    /// <summary>The pace of a narrow field, in the field's own units per pixel.</summary>
    public const float NarrowSpeed = 0.25f;

    /// <summary>
    /// The drag speed — in the field's own units per pixel — and whether the drag is logarithmic, for a
    /// field whose range runs from <paramref name="min"/> to <paramref name="max"/>.
    /// </summary>
    public static (float Speed, bool Logarithmic) For(int min, int max)
    {
        // Widened to long so max - min cannot overflow int; e.g. min = int.MinValue, max =
        // int.MaxValue gives 4294967295, not a negative number.
        long extent = (long)max - min;
        // A range of exactly 5000 still drags narrow; 5001 is logarithmic at 5001 / 1000 = 5.001
        // units per pixel.
        return extent <= LogarithmicAbove
            ? (NarrowSpeed, false)
            : (extent / WidePixels, true);
    }
}
