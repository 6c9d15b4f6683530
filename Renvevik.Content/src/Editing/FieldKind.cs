namespace Renvevik.Content.Editing;

/// <summary>
/// How one editable field of a value-object section is edited in the GUI:
/// a scalar slider, a colour swatch, a toggle, a text line, or a closed-set dropdown.
/// </summary>
public enum FieldKind
{
    /// <summary>
    /// A numeric scalar edited with a slider between a min and a max.
    /// </summary>
    Slider,

    /// <summary>
    /// An RGBA colour edited with a colour swatch.
    /// </summary>
    Colour,

    /// <summary>
    /// A boolean flag edited with a toggle.
    /// </summary>
    Toggle,

    /// <summary>
    /// A free-text value.
    /// </summary>
    Text,

    /// <summary>
    /// A string drawn from a closed vocabulary edited with a dropdown.
    /// </summary>
    Choice,
}
