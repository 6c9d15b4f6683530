namespace Renvevik.Content.Validation;

/// <summary>The outcome of validating content: a list of issues, empty when valid.</summary>
public sealed class ContentValidationReport
{
    private readonly List<ContentIssue> _issues = [];

    public IReadOnlyList<ContentIssue> Issues => _issues;

    /// <summary>
    /// Any single issue, from any validator, makes the content invalid.
    /// </summary>
    public bool IsValid => _issues.Count == 0;

    public void Add(IContentValidator validator, string relativePath, string message)
        => _issues.Add(new ContentIssue(validator.Name, relativePath, message));

    /// <summary>
    /// Issues keep the order they were added, which follows validator order and then file order.
    /// </summary>
    public override string ToString()
        => IsValid ? "Content is valid." : string.Join(Environment.NewLine, _issues);
}
