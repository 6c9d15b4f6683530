/*
 * Runs the client's Program.Main through reflection with chosen arguments, capturing its exit code
 * and what it writes to standard error. Bad arguments must give 2 and content that fails
 * validation must give 1. CrashLog is also tested directly: a crash report is written, a run
 * closed with Dispose is not reported, and a run never disposed is named by the next Start. The
 * Program collection keeps these tests from running alongside others in that collection, since
 * they change process-wide state: the error writer and an environment variable.
 */
using System.Reflection;
using Renvevik.Client.Diagnostics;

namespace Renvevik.Tests.Client;

/// <summary>The program's start: its argument checks and content check, run through its own Main.</summary>
[Collection("Program")]
public class ProgramTests
{
    /// <summary>
    /// Main is not public, so it is found by name with the NonPublic and Static binding flags, on
    /// the assembly that holds FrontendController.
    /// </summary>
    private static readonly MethodInfo Main = typeof(Renvevik.Client.Frontend.FrontendController).Assembly
        .GetType("Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;

    private static (int Code, string Error) Run(params string[] args)
    {
        // The crash log and preferences go to a throwaway folder.
        var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "renvevik-data")).FullName;
        // The variable is set for the whole process, so every later Main run in these tests uses
        // the same temporary folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var error = new StringWriter();
        var before = Console.Error;
        // Console.Error is swapped for a StringWriter and put back in finally, even when Main
        // throws, so later output goes to the real stream.
        Console.SetError(error);
        try
        {
            return ((int)Main.Invoke(null, [args])!, error.ToString());
        }
        finally
        {
            Console.SetError(before);
        }
    }

    /// <summary>
    /// Each row is a set of arguments the program refuses; the test needs only some line giving a
    /// reason, not its exact words.
    /// </summary>
    [Theory]
    [InlineData("--dev-realm", "nowhere")]
    [InlineData("--connect", "127.0.0.1:7777")]
    [InlineData("--editor", "--connect", "127.0.0.1:7777", "--name", "Ash")]
    public void BadArgumentsExitTwoWithALineSayingWhy(params string[] args)
    {
        var (code, error) = Run(args);
        Assert.Equal(2, code);
        Assert.NotEqual(string.Empty, error.Trim());
    }

    [Fact]
    public void ARealmTypeOrFactionTheContentDoesNotKnowExitsTwo()
    {
        // Both runs use --editor with the test content; each message must list the allowed values:
        // pve or pvp, and a faction the content knows.
        var (code, error) = Run("--content", TestContent.Root, "--editor", "--realm-type", "pvx");
        Assert.Equal((2, true), (code, error.Contains("pve or pvp")));
        (code, error) = Run("--content", TestContent.Root, "--editor", "--faction", "nobody");
        Assert.Equal((2, true), (code, error.Contains("oathbound")));
    }

    [Fact]
    public void ContentThatFailsValidationExitsOneWithTheReport()
    {
        var root = TestContent.Copy();
        // A JSON file cut off mid-object fails validation, and the report names it by its path
        // relative to the content root, with forward slashes.
        File.WriteAllText(Path.Combine(root, "items", "boar_tusk.json"), "{ \"id\": ");
        var (code, error) = Run("--content", root, "--editor");
        Assert.Equal(1, code);
        Assert.Contains("items/boar_tusk.json", error);
    }

    [Fact]
    public void ACrashIsWrittenAndAnUnexpectedEndIsNamedAtTheNextStart()
    {
        var folder = Path.Combine(Path.GetTempPath(), "renvevik-crash-" + Guid.NewGuid().ToString("N"));
        using (var log = CrashLog.Start(folder, ["--editor"]))
        {
            var report = log.WriteCrash(new InvalidOperationException("boom"));
            Assert.Contains("boom", File.ReadAllText(report));
        }
        using (var clean = CrashLog.Start(folder, []))
            Assert.Null(clean.PreviousUnexpectedEnd);

        // A run that never reaches its end, as when the process is killed.
        var killed = CrashLog.Start(folder, ["--connect"]);
        // The note goes into the run started just above, which is never disposed, as with a killed
        // process; the next Start reports that run, and its file holds the note.
        CrashLog.Note("entering the world");
        using var next = CrashLog.Start(folder, []);
        Assert.NotNull(next.PreviousUnexpectedEnd);
        Assert.Contains("entering the world", File.ReadAllText(next.PreviousUnexpectedEnd!));
        // Keeps the undisposed log reachable until the assertions are done.
        GC.KeepAlive(killed);
    }
}
