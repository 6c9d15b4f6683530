namespace Renvevik.Content;

using Renvevik.Content.Validation;

/// <summary>
/// Thrown when content refuses validation. Carries the validation report.
/// </summary>
public sealed class ContentValidationException : Exception
{
    public ContentValidationException(ContentValidationReport report)
        : base("Content failed validation:" + Environment.NewLine + report)
    {
        Report = report;
    }

    /// <summary>
    /// The validation report that caused this exception to be thrown.
    /// </summary>
    public ContentValidationReport Report { get; }
}
