/*
 * One finding, printed as "[validator] path: message" by ToString.
 */
namespace Renvevik.Content.Validation;

/// <summary>A single validation finding.</summary>
public sealed record ContentIssue(string Validator, string RelativePath, string Message)
{
    public override string ToString() => $"[{Validator}] {RelativePath}: {Message}";
}
