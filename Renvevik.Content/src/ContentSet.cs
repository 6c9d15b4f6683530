namespace Renvevik.Content;

using System.Text.Json;

/// <summary>
/// One content JSON file as loaded: its path relative to the content root, its
/// top-level folder category (empty for files at the root), and the parsed root element.
/// </summary>
public sealed record ContentFile(string RelativePath, string Category, JsonElement Root);

/// <summary>A content file that was not valid JSON; recorded rather than thrown.</summary>
public sealed record ContentLoadError(string RelativePath, string Message);

/// <summary>
/// The loaded content folder: every JSON data file found recursively under the root,
/// ordinally sorted by relative path, plus the files that failed to parse.
/// </summary>
public sealed class ContentSet
{
    /// <summary>
    /// The lists are stored as given, not copied, so a caller that keeps and mutates them changes
    /// this set.
    /// </summary>
    public ContentSet(string rootPath, IReadOnlyList<ContentFile> files,
        IReadOnlyList<ContentLoadError> loadErrors)
    {
        RootPath = rootPath;
        Files = files;
        LoadErrors = loadErrors;
    }

    public string RootPath { get; }
    public IReadOnlyList<ContentFile> Files { get; }
    public IReadOnlyList<ContentLoadError> LoadErrors { get; }
}
