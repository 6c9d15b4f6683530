using System.Runtime.CompilerServices;
using System.Text;
using Renvevik.Content.Typed;
using Renvevik.Content.Validation;
using Renvevik.Sim;

namespace Renvevik.Content.Editing;

/// <summary>
/// The editing session behind the content studio: the whole content tree held open as DTOs,
/// with an undo/redo history and atomic saving back to the same .json files.
///
/// A session reads every file under the root in one pass and keeps the text last read or saved
/// for each file. Only files whose serialized content differs from that text are written on save.
///
/// Documents are shared with callers through the panel views and <see cref="Get{T}"/> — treat them
/// as read-only; change them through <see cref="Apply"/>/<see cref="Undo"/>/<see cref="Redo"/>,
/// which keep the history and the version in step. Files that don't parse as typed content
/// ride along as text and are passed to the loader unchanged.
/// </summary>
public sealed class ContentEditSession
{
    /// <summary>Undo steps kept per file; the oldest for that file are dropped past this.</summary>
    public const int MaxStepsPerFile = 200;

    /// <summary>
    /// Suffix of the scratch file each file is committed through. It is renamed over the target
    /// on success. A leftover from an interrupted write is recognisable by this suffix and safe to delete.
    /// </summary>
    public const string TempSuffix = ".saving";

    /// <summary>DTO document → its serialized text, computed once per instance.</summary>
    static readonly ConditionalWeakTable<object, string> Texts = new();

    static readonly UTF8Encoding Utf8NoBom = new(false);

    static readonly (string Category, Type Dto)[] TypedCategories =
    [
        ("player", typeof(PlayerDefaultsDto)), ("zones", typeof(ZoneDto)), ("mobs", typeof(MobDto)),
        ("props", typeof(PropDto)), ("classes", typeof(ClassDto)), ("progression", typeof(ProgressionDto)),
        ("abilities", typeof(AbilityDto)), ("items", typeof(ItemDto)), ("loot", typeof(LootTableDto)),
        ("npcs", typeof(NpcDto)), ("vendors", typeof(VendorDto)), ("quests", typeof(QuestDto)),
        ("talents", typeof(TalentTreeDto)), ("factions", typeof(FactionDto)),
        ("companions", typeof(CompanionDto)), ("rules", typeof(WearinessDto))
    ];

    /// <summary>
    /// Ordinal sorting gives UnsavedFiles, the views and the fingerprint a stable,
    /// culture-independent order.
    /// </summary>
    readonly SortedDictionary<string, object> _documents = new(StringComparer.Ordinal);
    readonly SortedDictionary<string, string> _savedText = new(StringComparer.Ordinal);
    /// <summary>
    /// Files that didn't parse as typed content live here. Their paths are barred from Apply by
    /// CheckTypedPath.
    /// </summary>
    readonly SortedDictionary<string, string> _otherText = new(StringComparer.Ordinal);
    readonly List<EditStep> _undo = [];
    readonly List<EditStep> _redo = [];
    ContentValidationReport? _report;
    /// <summary>
    /// The cache starts at -1 so the first call always computes, since Version starts at 0.
    /// </summary>
    int _reportVersion = -1;
    QuestReferences? _questRefs;
    /// <summary>
    /// This starts at -1 for the same reason as _reportVersion.
    /// </summary>
    int _questRefsVersion = -1;

    ContentEditSession(string rootPath)
    {
        RootPath = rootPath;
    }

    /// <summary>The content root the session was opened on and saves back to.</summary>
    public string RootPath { get; }

    /// <summary>Bumps on every content change; callers compare it to know when to refresh views.</summary>
    public int Version { get; private set; }

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    /// <summary>The next step an <see cref="Undo"/> will take, so a UI can confirm it.</summary>
    public EditStep? NextUndo => _undo.Count > 0 ? _undo[^1] : null;

    /// <summary>The next step a <see cref="Redo"/> will take, so a UI can confirm it.</summary>
    public EditStep? NextRedo => _redo.Count > 0 ? _redo[^1] : null;

    /// <summary>Undo steps kept for the session, across all files (capped per file by <see cref="MaxStepsPerFile"/>).</summary>
    public int UndoCount => _undo.Count;

    /// <summary>Files whose content differs from what's on disk, sorted.</summary>
    public IReadOnlyList<string> UnsavedFiles =>
        _documents.Keys.Where(IsUnsaved).ToArray();

    /// <summary>True when anything differs from what's on disk.</summary>
    public bool HasUnsavedChanges => _documents.Keys.Any(IsUnsaved);

    #region Panel views (sorted, parsed DTOs)

    /// <summary>
    /// This throws when no player file was read as typed content.
    /// </summary>
    public (string Path, PlayerDefaultsDto Player) PlayerDefaults => Typed<PlayerDefaultsDto>("player").First();

    /// <summary>The zone new characters begin in, or the first zone when the link dangles.</summary>
    public (string Path, ZoneDto Zone) StartZone
    {
        get
        {
            var startZone = PlayerDefaults.Player.StartZone;
            var zones = Typed<ZoneDto>("zones").ToArray();
            // A miss returns the default tuple with a null Zone, which the pattern rejects. First
            // throws when there are no zones at all.
            return zones.FirstOrDefault(z => z.Document.Id == startZone) is { Document: not null } hit
                ? hit
                : zones.First();
        }
    }

    public IReadOnlyList<(string Path, MobDto Mob)> Mobs =>
        Typed<MobDto>("mobs").OrderBy(m => m.Document.Id, StringComparer.Ordinal).ToArray();

    public IReadOnlyList<(string Path, ClassDto Class)> Classes =>
        Typed<ClassDto>("classes").OrderBy(c => c.Document.Id, StringComparer.Ordinal).ToArray();

    public (string Path, ProgressionDto Progression) Progression => Typed<ProgressionDto>("progression").First();

    public IReadOnlyList<(string Path, AbilityDto Ability)> Abilities =>
        Typed<AbilityDto>("abilities").OrderBy(a => a.Document.Id, StringComparer.Ordinal).ToArray();

    public IReadOnlyList<(string Path, ItemDto Item)> Items =>
        Typed<ItemDto>("items").OrderBy(i => i.Document.Id, StringComparer.Ordinal).ToArray();

    public IReadOnlyList<(string Path, LootTableDto Table)> LootTables =>
        Typed<LootTableDto>("loot").OrderBy(t => t.Document.Id, StringComparer.Ordinal).ToArray();

    public IReadOnlyList<(string Path, NpcDto Npc)> Npcs =>
        Typed<NpcDto>("npcs").OrderBy(n => n.Document.Id, StringComparer.Ordinal).ToArray();

    public IReadOnlyList<(string Path, VendorDto Vendor)> Vendors =>
        Typed<VendorDto>("vendors").OrderBy(v => v.Document.Id, StringComparer.Ordinal).ToArray();

    public IReadOnlyList<(string Path, QuestDto Quest)> Quests =>
        Typed<QuestDto>("quests").OrderBy(q => q.Document.Id, StringComparer.Ordinal).ToArray();

    public IReadOnlyList<(string Path, TalentTreeDto Tree)> TalentTrees =>
        Typed<TalentTreeDto>("talents").OrderBy(t => t.Document.Id, StringComparer.Ordinal).ToArray();

    public IReadOnlyList<(string Path, ZoneDto Zone)> Zones =>
        Typed<ZoneDto>("zones").OrderBy(z => z.Document.Id, StringComparer.Ordinal).ToArray();

    public IReadOnlyList<(string Path, CompanionDto Companion)> Companions =>
        Typed<CompanionDto>("companions").OrderBy(c => c.Document.Id, StringComparer.Ordinal).ToArray();

    public IReadOnlyList<(string Path, FactionDto Faction)> Factions =>
        Typed<FactionDto>("factions").OrderBy(f => f.Document.Id, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// The cast to a nullable tuple makes a missing rules file come back as null rather than a
    /// default tuple.
    /// </summary>
    public (string Path, WearinessDto Weariness)? Weariness =>
        Typed<WearinessDto>("rules").Select(w => ((string, WearinessDto)?)w).FirstOrDefault();

    /// <summary>
    /// The references of the current content set, for validating a quest as it's edited without
    /// rebuilding them on every keystroke. Rebuilt only when the content changes.
    /// </summary>
    public QuestReferences QuestReferences()
    {
        if (_questRefs is null || _questRefsVersion != Version)
        {
            _questRefs = Validation.QuestReferences.From(CurrentContentSet());
            _questRefsVersion = Version;
        }

        return _questRefs;
    }

    /// <summary>The props kept under props/, sorted by id.</summary>
    public IReadOnlyList<(string Path, PropDto Prop)> Props =>
        Typed<PropDto>("props").OrderBy(p => p.Document.Id, StringComparer.Ordinal).ToArray();

    #endregion

    /// <summary>
    /// Reads every content file under <paramref name="contentRoot"/> into a session — one pass through the
    /// disk — returning it even when content is broken (files that don't parse as typed content are kept
    /// as text). Check <see cref="Validate"/> to see whether what was read is loadable.
    /// </summary>
    public static ContentEditSession Open(string contentRoot)
    {
        // The root is made absolute so FullPathInside compares full paths against an absolute
        // prefix.
        var session = new ContentEditSession(Path.GetFullPath(contentRoot));

        foreach (var (relativePath, text) in ContentLoader.ReadTexts(session.RootPath))
        {
            if (TryParseDocument(session.RootPath, relativePath, text) is { } document)
            {
                session._documents[relativePath] = document;
                // Saved text is kept only for typed documents; untyped files are never written, so
                // they need no baseline.
                session._savedText[relativePath] = text;
            }
            else
            {
                // Untyped text is never edited or saved. It is only passed along to the loader.
                session._otherText[relativePath] = text;
            }
        }

        return session;
    }

    /// <summary>
    /// Opens a session only when the content is currently valid.
    /// A failing validation carries the full report back.
    /// </summary>
    public static bool TryOpenValid(string contentRoot, out ContentEditSession? session, out ContentValidationReport report)
    {
        var opened = Open(contentRoot);
        report = opened.Validate();
        // The session is dropped when the report is invalid, even though it was fully read.
        session = report.IsValid ? opened : null;
        return report.IsValid;
    }

    #region Current state

    public T? Get<T>(string relativePath) where T : class =>
        _documents.TryGetValue(relativePath, out var document) ? document as T : null;

    /// <summary>The session's last saved typed document for the same relative path.</summary>
    public T? Saved<T>(string relativePath) where T : class
    {
        var savedText = _savedText.GetValueOrDefault(relativePath);
        // This reparses on every call, so each call returns a fresh instance unrelated to the live
        // document.
        return savedText is null ? null : TryParseDocument(RootPath, relativePath, savedText) as T;
    }

    /// <summary>
    /// A key holding null is a removal pending save, so it reports as not existing.
    /// </summary>
    public bool Exists(string relativePath) => _documents.TryGetValue(relativePath, out var document) && document is not null;

    /// <summary>True when the file's serialized content differs from the text last read or saved (compared exactly).</summary>
    public bool IsUnsaved(string relativePath) =>
        _documents.TryGetValue(relativePath, out var document)
        && !string.Equals(TextOf(document), _savedText.GetValueOrDefault(relativePath), StringComparison.Ordinal);

    #endregion

    #region Editing, undo, redo

    /// <summary>
    /// Sets a file's content (null removes the file) as one undoable step — overwriting clears the
    /// redo stack, and undo keeps a bounded history per file. Returns false when nothing changed,
    /// so callers don't pollute the history with no-ops. The document must be a DTO of the kind the
    /// file's folder names.
    /// </summary>
    public bool Apply(string relativePath, object? after, string description)
    {
        CheckTypedPath(relativePath, after);

        var before = _documents.GetValueOrDefault(relativePath);
        // Apply compares serialized text, not references, so an equal copy counts as no change.
        // Removing a file that is already absent compares null with null and also returns false.
        if (string.Equals(TextOf(before), TextOf(after), StringComparison.Ordinal))
        {
            return false;
        }

        Set(relativePath, after);
        // A new edit invalidates the redo chain, since those steps assumed the state before this
        // edit.
        _redo.Clear();
        _undo.Add(new EditStep(relativePath, before, after, description));
        // Trimming runs after the add, so the cap counts the step just taken.
        TrimHistory(relativePath);
        return true;
    }

    /// <summary>Undoes the last content change; returns the step that was undone, or null when there's nothing to undo.</summary>
    public EditStep? Undo()
    {
        if (_undo.Count == 0) return null;
        var step = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // Set also bumps Version, so caches refresh after an undo.
        Set(step.RelativePath, step.Before);
        _redo.Add(step);
        return step;
    }

    /// <summary>Redoes the last undone change; returns the step that was redone, or null when there's nothing to redo.</summary>
    public EditStep? Redo()
    {
        if (_redo.Count == 0) return null;
        var step = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        // This restores the step's own After document rather than re-running the edit.
        Set(step.RelativePath, step.After);
        _undo.Add(step);
        return step;
    }

    #endregion

    #region Validation, building, saving

    /// <summary>The full validation report of the current content — recomputed only when content changes.</summary>
    public ContentValidationReport Validate()
    {
        if (_report is null || _reportVersion != Version)
        {
            _report = ContentValidationRunner.Run(CurrentContentSet());
            _reportVersion = Version;
        }

        return _report;
    }

    /// <summary>
    /// A string that changes exactly when the content changes — the paths and the file texts, not
    /// any object reference (undoing back to identical content yields an equal fingerprint).
    /// </summary>
    public string ContentFingerprint() =>
        string.Join('\u0000', CurrentTexts().Select(f => f.Key + '\u0000' + f.Value));

    /// <summary>
    /// Builds the runtime content the sim defines — only from validated content; callers must not
    /// use the result when this returns false (the report explains why).
    /// </summary>
    public bool TryBuildSimContent(out SimContent? content, out ContentValidationReport report)
    {
        report = Validate();
        // Mapping runs only on a valid report. On failure the content stays null, which is what
        // the return value reports.
        content = report.IsValid ? SimContentLoader.Map(CurrentContentSet()) : null;
        return content is not null;
    }

    /// <summary>
    /// Writes every changed file atomically (temp file in the same directory, then a move over the
    /// target), deletes files removed by edits, and leaves unchanged files alone.
    ///
    /// Saving is gated on validation: content with errors is never written (the report is returned with
    /// the refusal). A file that changed on disk since it was loaded or saved is refused too.
    /// A write that still fails partway (disk full, permissions, a locked file) leaves earlier writes
    /// done and the rest untouched — see <see cref="SaveResult.FilesFailed"/> for exactly that split;
    /// the session stays modified, so a retry picks up where it stopped.
    /// </summary>
    public SaveResult Save()
    {
        var report = Validate();
        if (!report.IsValid)
        {
            return new SaveResult(
                false,
                Array.Empty<string>(),
                Array.Empty<string>(),
                report,
                "The content has errors, so nothing was saved.");
        }

        // Take a snapshot before writing, because each write updates _savedText, and that changes
        // what UnsavedFiles returns.
        var changed = UnsavedFiles.ToArray();

        // Refuse to overwrite files that changed on disk after the session loaded them — minimal
        // external-modification protection. This runs before any disk write, so a conflict can never
        // leave a partial save behind.
        foreach (var relativePath in changed)
        {
            var fullPath = FullPathInside(relativePath);
            var diskText = File.Exists(fullPath) ? File.ReadAllText(fullPath) : null;
            // A missing file reads as null. A file that is new in this session has no saved text,
            // so it passes only while it still doesn't exist on disk.
            if (!string.Equals(diskText, _savedText.GetValueOrDefault(relativePath), StringComparison.Ordinal))
            {
                return new SaveResult(
                    false,
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    report,
                    $"{relativePath} changed on disk since the editor loaded it, so nothing was saved. Reload from disk (your unsaved edits are lost) or change the file back.");
            }
        }

        var filesWritten = new List<string>();
        var filesRemoved = new List<string>();

        try
        {
            foreach (var relativePath in changed)
            {
                var fullPath = FullPathInside(relativePath);
                var document = _documents[relativePath];

                if (document is null)
                {
                    File.Delete(fullPath);
                    filesRemoved.Add(relativePath);
                    // A null saved text marks the file as absent on disk. A later conflict check
                    // then matches a missing file, and the removed document (null) compares equal,
                    // so it no longer counts as unsaved.
                    _savedText[relativePath] = null!;
                    continue;
                }

                var text = TextOf(document);
                WriteReplacing(fullPath, text);
                filesWritten.Add(relativePath);
                _savedText[relativePath] = text;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return new SaveResult(
                false,
                filesWritten,
                filesRemoved,
                report,
                "Saving stopped: " + error.Message);
        }

        return new SaveResult(true, filesWritten, filesRemoved, report);
    }

    #endregion

    #region Helpers

    /// <summary>The exact standard JSON a typed document serializes to — the ground truth for "changed".</summary>
    static string TextOf(object? document) =>
        document is null ? null! : Texts.GetValue(document, ContentJsonWriter.Write);

    /// <summary>
    /// Writes content as <paramref name="fullPath"/> with no window in which that path is missing:
    /// new text goes to a temp file in the same directory, then renames over the target.
    /// </summary>
    internal static void WriteReplacing(string fullPath, string text)
    {
        var directory = Path.GetDirectoryName(fullPath)!;
        Directory.CreateDirectory(directory);
        // For "zones/a.json" the scratch file is "zones/.a.json.saving". It sits in the target's
        // own directory so the move stays on one volume.
        var scratch = Path.Combine(directory, "." + Path.GetFileName(fullPath) + TempSuffix);
        // The text is written as UTF-8 without a byte order mark, so the bytes on disk carry no
        // BOM ahead of the JSON.
        var bytes = Utf8NoBom.GetBytes(text);
        using (var stream = new FileStream(scratch, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            // The bytes are forced to disk before the rename, so the rename never points the
            // target at data that is still only in the write cache.
            stream.Flush(flushToDisk: true);
        }
        // Renaming within the same directory replaces the target in one step, so readers see
        // either the old file or the new one, never a missing or half-written one.
        File.Move(scratch, fullPath, overwrite: true);
    }

    /// <summary>Resolves a relative path under the session root, refusing escapes and non-JSON names.</summary>
    internal string FullPathInside(string relativePath)
    {
        // GetFullPath resolves ".." segments before the prefix check, so an escape can't hide in
        // the relative path.
        var fullPath = Path.GetFullPath(Path.Combine(RootPath, relativePath));
        // The trailing separator stops a sibling such as "/content2" from passing as inside
        // "/content".
        var rootBase = Path.EndsInDirectorySeparator(RootPath) ? RootPath : RootPath + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(rootBase, StringComparison.Ordinal)
            || !fullPath.EndsWith(".json", StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"The editor only writes .json files inside {RootPath}; refused '{relativePath}'.");
        }
        return fullPath;
    }

    static object? TryParseDocument(string rootPath, string relativePath, string text)
    {
        var set = ContentLoader.FromTexts(rootPath, [KeyValuePair.Create(relativePath, text)]);
        // Files the loader doesn't recognise produce no entry, so they are kept as untyped text.
        if (set.Files.Count == 0) return null;
        var file = set.Files[0];
        // A recognised category whose JSON fails to read as its DTO also yields null and is kept
        // as text.
        return TypeFor(file.Category) is { } dto
            ? (dto == typeof(PlayerDefaultsDto) ? Read<PlayerDefaultsDto>(file)
                : dto == typeof(ZoneDto) ? Read<ZoneDto>(file)
                : dto == typeof(MobDto) ? Read<MobDto>(file)
                : dto == typeof(PropDto) ? Read<PropDto>(file)
                : dto == typeof(ClassDto) ? Read<ClassDto>(file)
                : dto == typeof(ProgressionDto) ? Read<ProgressionDto>(file)
                : dto == typeof(AbilityDto) ? Read<AbilityDto>(file)
                : dto == typeof(ItemDto) ? Read<ItemDto>(file)
                : dto == typeof(LootTableDto) ? Read<LootTableDto>(file)
                : dto == typeof(NpcDto) ? Read<NpcDto>(file)
                : dto == typeof(VendorDto) ? Read<VendorDto>(file)
                : dto == typeof(QuestDto) ? Read<QuestDto>(file)
                : dto == typeof(TalentTreeDto) ? Read<TalentTreeDto>(file)
                : dto == typeof(FactionDto) ? Read<FactionDto>(file)
                : dto == typeof(CompanionDto) ? Read<CompanionDto>(file)
                : dto == typeof(WearinessDto) ? Read<WearinessDto>(file)
                : null)
            : null;
    }

    static T? Read<T>(ContentFile file) where T : class =>
        ContentJson.TryRead<T>(file, out var dto, out _) ? dto : null;

    /// <summary>
    /// For an unknown category, FirstOrDefault returns the default tuple, whose Dto is null.
    /// </summary>
    static Type? TypeFor(string category) =>
        TypedCategories.FirstOrDefault(c => c.Category == category).Dto;

    /// <summary>A DTO may only live in a file the loader recognizes as its own category.</summary>
    void CheckTypedPath(string relativePath, object? document)
    {
        var slash = relativePath.IndexOf('/');
        var dto = slash < 0 ? null : TypeFor(relativePath[..slash]);
        // This rejects a path with no folder, an unknown category, a DTO of the wrong type, and a
        // path held as untyped text. A null document (a removal) skips the type check.
        if (dto is null || (document is not null && document.GetType() != dto || _otherText.ContainsKey(relativePath)))
        {
            throw new ArgumentException($"'{relativePath}' can't hold a {document?.GetType().Name ?? "removal"}.", nameof(relativePath));
        }

        // FullPathInside also rejects an escaping path before it can enter the session.
        FullPathInside(relativePath);
    }

    IEnumerable<(string Path, T Document)> Typed<T>(string category) where T : class
    {
        foreach (var (path, document) in _documents)
        {
            // Matching on the folder plus "/" keeps a category from matching a longer folder name
            // that starts with it.
            if (document is T dto && path.StartsWith(category + "/", StringComparison.Ordinal))
            {
                yield return (path, dto);
            }
        }
    }

    void Set(string relativePath, object? value)
    {
        // A removal stores null but keeps the key, so IsUnsaved and Save still see the file and
        // delete it. Exists reports false for it.
        _documents[relativePath] = value!;
        // Every change bumps Version, which invalidates the cached report and quest references.
        Version++;
    }

    void TrimHistory(string relativePath)
    {
        // Only this file's steps count toward the cap, so a busy file can't push other files'
        // history out.
        var count = _undo.Count(s => s.RelativePath == relativePath);
        // This removes the oldest steps of this file from the front. For example, with 201 steps
        // for a file, its earliest step is dropped.
        for (var i = 0; count > MaxStepsPerFile && i < _undo.Count; i++)
        {
            if (_undo[i].RelativePath == relativePath)
            {
                _undo.RemoveAt(i);
                count--;
                // This steps back after RemoveAt so the element that shifted into slot i is still
                // examined.
                i--;
            }
        }
    }

    ContentSet CurrentContentSet() => ContentLoader.FromTexts(RootPath, CurrentTexts());

    List<KeyValuePair<string, string>> CurrentTexts()
    {
        var texts = new List<KeyValuePair<string, string>>();
        foreach (var (path, document) in _documents)
        {
            if (document is not null)
            {
                texts.Add(KeyValuePair.Create(path, TextOf(document)));
            }
        }
        // Untyped files follow the typed ones, so the loader always receives every file read.
        texts.AddRange(_otherText);
        return texts;
    }

    #endregion
}
