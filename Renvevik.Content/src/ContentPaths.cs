namespace Renvevik.Content;

/// <summary>Where the game's content lives, found the same way no matter the cwd.</summary>
public static class ContentPaths
{
    public const string SolutionFileName = "Renvevik.slnx";
    public const string ContentFolderName = "content";

    /// <summary>
    /// Resolves the content folder from any start directory: a <c>content</c> folder
    /// holding game data below the start itself, else the <c>content</c> folder beside
    /// the solution file in the start or the nearest ancestor that carries it.
    /// Throws naming what was looked for.
    /// </summary>
    public static string FindContentRoot(string startDirectory)
    {
        var direct = Path.Combine(startDirectory, ContentFolderName);
        // A content folder counts here only if it holds at least one JSON file somewhere below it;
        // an empty one falls through to the solution search.
        if (Directory.Exists(direct)
            && Directory.EnumerateFiles(direct, "*.json", SearchOption.AllDirectories).Any())
        {
            return direct;
        }
        // The walk starts at the start directory itself and stops after the file system root,
        // whose Parent is null.
        for (var dir = new DirectoryInfo(startDirectory); dir is not null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, SolutionFileName)))
                return Path.Combine(dir.FullName, ContentFolderName);
        }
        throw new DirectoryNotFoundException(
            $"Could not find a {ContentFolderName} folder with game data in {startDirectory}, "
            + $"or {SolutionFileName} in it or any parent folder.");
    }
}
