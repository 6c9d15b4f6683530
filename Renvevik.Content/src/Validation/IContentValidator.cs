/*
 * Contract for a named validator whose Validate method takes a content set and a report and
 * returns nothing.
 */
namespace Renvevik.Content.Validation;

public interface IContentValidator
{
    string Name { get; }

    void Validate(ContentSet content, ContentValidationReport report);
}
