using Renvevik.Content.Typed;

namespace Renvevik.Content.Validation;

/// <summary>Every prop's own numbers: a real name, a shape the scene knows about, a
/// positive size, and a color written the one accepted way (story 4.2).</summary>
public sealed class PropValidator : IContentValidator
{
    /// <summary>What props/{id}.json's shape may be: the pieces the gray-box scene draws.</summary>
    public static IReadOnlyList<string> Shapes { get; } = ["box", "cone", "cylinder", "rock"];

    public string Name => "prop";

    public void Validate(ContentSet content, ContentValidationReport report)
    {
        foreach ((ContentFile file, PropDto prop) in ContentJson.ReadValid<PropDto>(content, "props"))
        {
            if (string.IsNullOrWhiteSpace(prop.Name))
                report.Add(this, file.RelativePath, "name must not be empty.");

            if (!Shapes.Contains(prop.Shape))
                report.Add(this, file.RelativePath,
                    $"shape '{prop.Shape}' is not one of: {string.Join(", ", Shapes)}.");

            if (!PlayerDefaultsValidator.IsPositive(prop.Size.X) ||
                !PlayerDefaultsValidator.IsPositive(prop.Size.Y) ||
                !PlayerDefaultsValidator.IsPositive(prop.Size.Z))
                report.Add(this, file.RelativePath,
                    $"size x, y and z must be positive numbers, were {prop.Size.X}, {prop.Size.Y} and {prop.Size.Z}.");

            if (!TryParseColor(prop.Color, out _))
                report.Add(this, file.RelativePath,
                    $"color '{prop.Color}' must be written #rrggbb in lowercase hex, like #3c7a3a.");
        }
    }

    /// <summary>A color reads as #rrggbb on disk. Exact six digits, lowercase, no alpha or
    /// short form: one way to write a color, so the content diffs are the ones that matter.</summary>
    public static bool TryParseColor(string text, out int rgb)
    {
        rgb = 0;
        // A null, the wrong length or a missing '#' fails before any digit is read.
        if (text is null || text.Length != 7 || text[0] != '#')
            return false;
        for (int i = 1; i < 7; i++)
        {
            char c = text[i];
            // Uppercase hex maps to -1 and is rejected, so "#3C7A3A" fails while "#3c7a3a" passes.
            int digit = c is >= '0' and <= '9' ? c - '0'
                : c is >= 'a' and <= 'f' ? c - 'a' + 10
                : -1;
            if (digit < 0)
                return false;
            // Each digit shifts in four bits, so "#3c7a3a" builds 0x3c7a3a after six digits.
            rgb = (rgb << 4) | digit;
        }
        return true;
    }
}
