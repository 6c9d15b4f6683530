namespace Renvevik.Content.Validation;

/// <summary>Reports JSON files that failed to parse while loading.</summary>
public sealed class JsonParseValidator : IContentValidator
{
    public string Name => "json-parse";

    public void Validate(ContentSet content, ContentValidationReport report)
    {
        // Files that failed to load are reported here only; other validators see just the parsed
        // files in content.
        foreach (ContentLoadError error in content.LoadErrors)
            report.Add(this, error.RelativePath, $"Invalid JSON: {error.Message}");
    }
}
