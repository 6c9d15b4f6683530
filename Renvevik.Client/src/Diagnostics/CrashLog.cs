using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Renvevik.Client.Diagnostics;

/// <summary>
/// A per-run diary of what the client was doing, kept in a folder so a crash report can show the
/// lines leading up to the crash, and so a run that died without an exception (inside a native
/// library, or killed from outside) is reported when the next run starts.
/// </summary>
sealed class CrashLog : IDisposable
{
    /// <summary>The name of the file the running session writes its diary to.</summary>
    public const string SessionFileName = "session.log";

    // The last line is what every death-detection rule keys on, so the two end-lines must
    // stay exactly these shapes.
    const string EndedNormally = "=== ended normally ===";
    /// <summary>
    /// A prefix only: the crash line goes on with the report's file name and a closing " ===", so
    /// the next run matches it by StartsWith.
    /// </summary>
    const string Crashed = "=== crashed: ";

    // How many of the most recent entries a crash report carries with it.
    const int RecentLines = 200;

    /// <summary>
    /// AutoFlush is on, so each line reaches the file at once and a process killed mid-run still
    /// leaves its last lines for the next start to read.
    /// </summary>
    readonly StreamWriter _session;
    /// <summary>
    /// Set once an end line is written; after that, Write adds nothing, so an end line always stays
    /// the last line.
    /// </summary>
    bool _ended;
    /// <summary>
    /// Guards _session, _recent and _ended, since crash handlers can write from a thread other than
    /// the one that logs.
    /// </summary>
    readonly Lock _lock = new();
    readonly Queue<string> _recent = [];

    CrashLog(string folder)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
        var sessionPath = Path.Combine(folder, SessionFileName);
        // Must read the old session log before the FileStream below opens it with FileMode.Create,
        // which truncates it.
        PreviousUnexpectedEnd = KeepIfUnexpected(folder, sessionPath);
        _session = new StreamWriter(
            new FileStream(sessionPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
        {
            AutoFlush = true,
        };
    }

    /// <summary>The diary crash handlers write into, once <see cref="Start"/> has run.</summary>
    public static CrashLog? Current { get; private set; }

    /// <summary>The folder this run's session log and crash reports are in.</summary>
    public string Folder { get; }

    /// <summary>
    /// The path of the crash report written because the previous run's session log did not say
    /// how it ended, or <c>null</c> if it did (or there was none).
    /// </summary>
    public string? PreviousUnexpectedEnd { get; }

    /// <summary>Opens the diary for this run, writes a header — what runtime, what OS, with what options — and returns it.</summary>
    public static CrashLog Start(string folder, IEnumerable<string> args)
    {
        var diary = new CrashLog(folder);
        // Only arguments starting with "--" go into the header; other arguments are left out of
        // the diary.
        var options = string.Join(' ', args.Where(a => a.StartsWith("--", StringComparison.Ordinal)));
        diary.Write($"Renvevik client started (.NET {Environment.Version}, {Environment.OSVersion}); options: {(options.Length == 0 ? "none" : options)}");
        // Current is set only after the header is written, so Note calls never land ahead of the
        // header.
        Current = diary;
        return diary;
    }

    /// <summary>Writes one line to the current diary, or nothing if it has not been started.</summary>
    public static void Note(string what) => Current?.Write(what);

    /// <summary>
    /// Writes a self-contained crash report — the exception, then the diary's last
    /// stretch of entries — to a fresh file in the folder, and returns its path. Never
    /// overwrites an earlier report.
    /// </summary>
    public string WriteCrash(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        lock (_lock)
        {
            // FreePath adds -2, -3 and so on, so two crashes in the same second get separate
            // files.
            var path = FreePath(Folder, $"crash-{DateTime.Now:yyyyMMdd-HHmmss}");
            var report = new StringBuilder();
            report.AppendLine(CultureInfo.InvariantCulture, $"Renvevik client crash at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            report.AppendLine("Please send this file to the director.");
            report.AppendLine();
            report.AppendLine(error.ToString());
            report.AppendLine();
            report.AppendLine(CultureInfo.InvariantCulture, $"The last {_recent.Count} things the game did:");
            foreach (var line in _recent)
            {
                report.AppendLine(line);
            }

            File.WriteAllText(path, report.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

            // Only the first crash writes an end line; a later report still gets its own file but
            // leaves the diary's ending as it was.
            if (!_ended)
            {
                WriteLine(Crashed + Path.GetFileName(path) + " ===");
                _ended = true;
            }

            return path;
        }
    }

    /// <summary>Ends the run's diary — a crash-free exit — and closes the file.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (!_ended)
            {
                WriteLine(EndedNormally);
                _ended = true;
            }

            // Closed inside the lock so a concurrent Write cannot reach the writer while it is
            // being disposed.
            _session.Dispose();
        }

        // Clears Current only if it still points here, so disposing an older diary leaves a newer
        // one in place.
        if (Current == this)
        {
            Current = null;
        }
    }

    /// <summary>Appends a timestamped <paramref name="what"/> to the diary — unless it has already ended (a crash or a clean exit).</summary>
    void Write(string what)
    {
        lock (_lock)
        {
            if (!_ended)
            {
                WriteLine($"{DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)} {what}");
            }
        }
    }

    /// <summary>
    /// Writes <paramref name="line"/> to the diary file and to the in-memory tail the next
    /// crash report carries, capped at <see cref="RecentLines"/> entries. The caller holds the lock.
    /// </summary>
    void WriteLine(string line)
    {
        _session.WriteLine(line);
        _recent.Enqueue(line);
        // Keeps at most RecentLines (200) entries: the 201st enqueue drops the oldest.
        if (_recent.Count > RecentLines)
        {
            _recent.Dequeue();
        }
    }

    /// <summary>
    /// If the previous run's <paramref name="sessionPath"/> has no end line — which is what a
    /// forcible shutdown or a native crash leaves — copies it into an unexpected-end crash report
    /// named after that run's last write and returns the report's path; otherwise returns <c>null</c>.
    /// </summary>
    static string? KeepIfUnexpected(string folder, string sessionPath)
    {
        if (!File.Exists(sessionPath))
        {
            return null;
        }

        string[] entries;
        try
        {
            entries = File.ReadAllLines(sessionPath);
        }
        catch (IOException)
        {
            // Here the previous run goes unreported, and this run's FileStream below may still
            // fail on the same file.
            return null; // still locked by a run that is not finished ending, or unreadable
        }

        // Blank lines are skipped, so a trailing empty line does not hide the end line; with no
        // non-empty line, lastEntry is empty.
        var lastEntry = entries.LastOrDefault(line => line.Length > 0) ?? string.Empty;
        // An empty file counts as having ended, so nothing is reported for it.
        if (entries.Length == 0 || lastEntry == EndedNormally || lastEntry.StartsWith(Crashed, StringComparison.Ordinal))
        {
            return null;
        }

        var reportPath = FreePath(folder,
            $"crash-{File.GetLastWriteTime(sessionPath):yyyyMMdd-HHmmss}-unexpected");
        File.WriteAllText(
            reportPath,
            "The game closed unexpectedly (a crash inside a native library, or the process was ended). Please send this file to the director." + Environment.NewLine
                   + "What it was doing, last line last:" + Environment.NewLine
                   + Environment.NewLine
                   + string.Join(Environment.NewLine, entries) + Environment.NewLine,
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        return reportPath;
    }

    /// <summary>Returns the full path of <paramref name="folder"/>/<paramref name="name"/>.log, or — if that name is taken — of the first free <c>name-N.log</c> next to it.</summary>
    static string FreePath(string folder, string name)
    {
        var path = Path.Combine(folder, name + ".log");
        var suffix = 2;
        while (File.Exists(path))
        {
            // The first clash becomes name-2.log, the next name-3.log.
            path = Path.Combine(folder, string.Create(CultureInfo.InvariantCulture, $"{name}-{suffix}.log"));
            suffix++;
        }

        return Path.GetFullPath(path);
    }
}
