namespace Renvevik.Content;

using System.Text.Json;

/// <summary>
/// Reads a content folder into a <see cref="ContentSet"/>: every <c>*.json</c> found
/// recursively becomes a <see cref="ContentFile"/> keyed by its relative path. Parsing
/// tolerates comments and trailing commas.
/// </summary>
public static class ContentLoader
{
    public static ContentSet Load(string contentRoot)
    {
        var root = Path.GetFullPath(contentRoot);
        return FromTexts(root, ReadTexts(root));
    }

    /// <summary>The raw text of every content file under a root, ordinally keyed ascending
    /// by relative path, forward-slashed. <see cref="FromTexts"/> is the inverse, so both
    /// ends share this one reading.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> ReadTexts(string contentRoot)
    {
        var root = Path.GetFullPath(contentRoot);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException("Content folder not found: " + root);
        // Sorting here fixes the order independent of how the file system enumerates, so the same
        // folder always yields the same list.
        return Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories)
            .Select(path => KeyValuePair.Create(
                Path.GetRelativePath(root, path).Replace('\\', '/'), File.ReadAllText(path)))
            .OrderBy(f => f.Key, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Builds a content set from in-memory file texts keyed by forward-slashed relative
    /// path, with exactly the loader's parsing rules (comments and trailing commas
    /// tolerated; keys ordered ordinally; parse failures become errors, never throws).
    /// </summary>
    public static ContentSet FromTexts(string rootPath,
        IEnumerable<KeyValuePair<string, string>> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var parsed = new List<ContentFile>();
        var errors = new List<ContentLoadError>();
        // Sorting again keeps the ordinal order for callers that hand in unsorted texts, not only
        // for ReadTexts output.
        foreach (var (path, text) in files.OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            // The category is the first path segment, so this relies on keys already being
            // forward-slashed; a backslashed key lands with an empty category.
            var slash = path.IndexOf('/');
            var category = slash < 0 ? string.Empty : path[..slash];
            try
            {
                using var doc = JsonDocument.Parse(text, ParseOptions);
                // Clone detaches the element from the document, which the using disposes at the
                // end of this block.
                parsed.Add(new ContentFile(path, category, doc.RootElement.Clone()));
            }
            catch (JsonException ex)
            {
                // Only JsonException is caught; any other failure, such as a null key, still
                // propagates.
                errors.Add(new ContentLoadError(path, ex.Message));
            }
        }
        return new ContentSet(rootPath, parsed, errors);
    }

    private static readonly JsonDocumentOptions ParseOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };
}
