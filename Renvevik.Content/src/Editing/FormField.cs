namespace Renvevik.Content.Editing;

/// <summary>
/// A single editable field of a <typeparamref name="T"/> value: how it is labelled,
/// what kind of control edits it, its numeric range when scalar, and an accessor pair.
/// </summary>
public sealed record FormField<T>
{
    /// <summary>
    /// Initialise a field descriptor with its defaults.
    /// </summary>
    public FormField(string JsonName, string Label, FieldKind Kind, float Min, float Max, string? Help, Func<T, object?> Get, Func<T, object?, T> With, IReadOnlyList<string>? Options = null)
    {
        // Values are stored exactly as passed, with no checks. Min, Max and Options are kept for
        // every Kind, even where the property docs say they are unused.
        this.JsonName = JsonName;
        this.Label = Label;
        this.Kind = Kind;
        this.Min = Min;
        this.Max = Max;
        this.Help = Help;
        // Get returns object?, so slider floats and toggle booleans come back boxed. With receives
        // object? and has to cast it back to the field's own type.
        this.Get = Get;
        this.With = With;
        // Options defaults to null, so only Choice fields need to supply a list.
        this.Options = Options;
    }

    /// <summary>
    /// The section's JSON property name (e.g. <c>cameraFeel</c>).
    /// </summary>
    public string JsonName { get; init; }

    /// <summary>
    /// Human-readable label shown in the form.
    /// </summary>
    public string Label { get; init; }

    /// <summary>
    /// What kind of control this field is.
    /// </summary>
    public FieldKind Kind { get; init; }

    /// <summary>
    /// For sliders: the inclusive minimum value; unused for other kinds.
    /// </summary>
    public float Min { get; init; }

    /// <summary>
    /// For sliders: the inclusive maximum; unused for other kinds.
    /// </summary>
    public float Max { get; init; }

    /// <summary>
    /// Tooltip text, or <c>null</c> when there is none.
    /// </summary>
    public string? Help { get; init; }

    /// <summary>
    /// Reads the current value of this field from a section.
    /// </summary>
    public Func<T, object?> Get { get; init; }

    /// <summary>
    /// Returns a copy of the section with this field replaced by the given value.
    /// </summary>
    public Func<T, object?, T> With { get; init; }

    /// <summary>
    /// For <see cref="FieldKind.Choice"/>: the closed set of allowed values.
    /// </summary>
    public IReadOnlyList<string>? Options { get; init; }

    /// <summary>
    /// Splits the descriptor into its constituent values.
    /// </summary>
    public void Deconstruct(out string JsonName, out string Label, out FieldKind Kind, out float Min, out float Max, out string? Help, out Func<T, object?> Get, out Func<T, object?, T> With, out IReadOnlyList<string>? Options)
    {
        // The out parameters follow the constructor's parameter order, so positional
        // deconstruction mirrors construction. Reordering either one silently swaps same-typed
        // values such as Min and Max.
        JsonName = this.JsonName;
        Label = this.Label;
        Kind = this.Kind;
        Min = this.Min;
        Max = this.Max;
        Help = this.Help;
        Get = this.Get;
        With = this.With;
        Options = this.Options;
    }
}
