/*
 * Walks every loaded file in content order and reads each string "id", either from a top-level
 * object or from each object in a top-level array. It reports any id already seen in the same
 * category and names the file that declared it first.
 */
using System.Text.Json;

namespace Renvevik.Content.Validation;

/// <summary>
/// Detects duplicate ids within a category. This scans every parsed document so duplicates
/// are caught up front.
/// </summary>
public sealed class DuplicateIdValidator : IContentValidator
{
    public string Name => "duplicate-id";

    public void Validate(ContentSet content, ContentValidationReport report)
    {
        // Maps category to (id to the relative path of the first declaring file); ordinal keys
        // mean "Wolf" and "wolf" do not clash, and neither does one id used in two categories.
        var seen = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        foreach (ContentFile file in content.Files)
        {
            if (!seen.TryGetValue(file.Category, out Dictionary<string, string>? ids))
                seen[file.Category] = ids = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (string id in ReadIds(file.Root))
            {
                // Which file counts as first follows Files order; an id repeated inside one array
                // file cites that same file's path.
                if (ids.TryGetValue(id, out string? first))
                    report.Add(this, file.RelativePath,
                        $"Duplicate id '{id}' in '{file.Category}' (first declared in {first}).");
                else
                    ids[id] = file.RelativePath;
            }
        }
    }

    private static IEnumerable<string> ReadIds(JsonElement root)
    {
        // A non-array root is treated as one record; array elements that are not objects or lack a
        // string id are skipped without a report.
        if (root.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement element in root.EnumerateArray())
                if (TryGetId(element, out string? id)) yield return id;
        }
        else if (TryGetId(root, out string? single))
        {
            yield return single;
        }
    }

    private static bool TryGetId(JsonElement element, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? id)
    {
        id = null;
        if (element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty("id", out JsonElement prop)
            && prop.ValueKind == JsonValueKind.String)
            id = prop.GetString();
        // GetString on a String-kind element returns non-null, so this is true exactly when a
        // string id was found.
        return id is not null;
    }
}
