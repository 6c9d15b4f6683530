using Renvevik.Content;

namespace Renvevik.Tests;

/// <summary>The game's content/ folder, found the way the program finds it, and throwaway copies of it.</summary>
internal static class TestContent
{
    public static string Root { get; } = ContentPaths.FindContentRoot(AppContext.BaseDirectory);

    /// <summary>A copy of content/ in a fresh temporary folder, for tests that change files.</summary>
    public static string Copy()
    {
        var target = Path.Combine(Path.GetTempPath(), "renvevik-" + Guid.NewGuid().ToString("N"), "content");
        foreach (var file in Directory.EnumerateFiles(Root, "*.json", SearchOption.AllDirectories))
        {
            var to = Path.Combine(target, Path.GetRelativePath(Root, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
        return target;
    }
}
