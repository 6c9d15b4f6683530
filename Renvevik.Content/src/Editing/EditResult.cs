using Renvevik.Content.Validation;

namespace Renvevik.Content.Editing;

/// <summary>
/// One file a mutation writes: the content it is about to replace (null for a file it creates) and what it
/// writes.
/// </summary>
/// <param name="Description">One line the screen shows above the step's diff; grouped steps (an ability's hit spot)
/// describe the whole change.</param>
public sealed record EditStep(string RelativePath, object? Before, object? After, string Description);

/// <summary>
/// The result of a save: whether it was saved, the paths written and deleted, the validation report and the error.
/// </summary>
/// <param name="Written">The content-relative paths written.</param>
/// <param name="Deleted">The content-relative paths a removal deleted.</param>
public sealed record SaveResult(
    bool Saved,
    IReadOnlyList<string> Written,
    IReadOnlyList<string> Deleted,
    ContentValidationReport Report,
    string? Error = null);
