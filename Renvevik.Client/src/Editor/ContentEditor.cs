using Renvevik.Content;
using Renvevik.Content.Editing;
using Renvevik.Content.Typed;
using Renvevik.Content.Validation;
using Renvevik.Sim;
using Renvevik.WorldApi;

namespace Renvevik.Client.Editor;

/// <summary>
/// The client end of the editor: it owns the <see cref="ContentEditSession"/>, keeps the
/// running World's <see cref="SimContent"/> in step with it, and decides when Quit may
/// proceed. It exists once; scene changes replace the world, never the editor.
/// </summary>
/// <remarks>
/// This type knows nothing of drawing or input devices, so the same object can be exercised
/// off-device. The plain <c>HasUnsavedChanges</c> boolean funnels through one place:
/// <see cref="TryQuit"/>.
/// </remarks>
internal sealed class ContentEditor
{
    private readonly IContentReload _reload;
    private readonly Action<string> _log;

    /// <summary>
    /// Together these record what the running World was last built from: the session version it
    /// matched and that content's fingerprint. A version mismatch makes WorldIsBehind true; a
    /// matching fingerprint lets ApplyToWorld skip a rebuild.
    /// </summary>
    private int _appliedVersion;
    private string _appliedFingerprint;

    /// <summary>Creates an editor around a loaded, valid working copy of the content.</summary>
    public ContentEditor(ContentEditSession session, IContentReload reload, Action<string> log)
    {
        Session = session;
        _reload = reload;
        _log = log;
        // Starts in step because the session is taken to be loaded and valid, and the World to be
        // running this same content already, so nothing is reloaded here.
        _appliedVersion = session.Version;
        _appliedFingerprint = session.ContentFingerprint();
    }

    /// <summary>The held working copy.</summary>
    public ContentEditSession Session { get; private set; }

    /// <summary>The working copy's problems, validated on read so the value is always current.</summary>
    public IReadOnlyList<ContentIssue> Problems => Session.Validate().Issues;

    /// <summary>Why the last save or reload was refused; <c>null</c> when the last one succeeded.</summary>
    public string? LastRefusal { get; private set; }

    /// <summary>True when the working copy has moved on but the running World has not caught up.</summary>
    public bool WorldIsBehind => _appliedVersion != Session.Version;

    /// <summary>Whether there are changes a quit would lose.</summary>
    public bool HasUnsavedChanges => Session.HasUnsavedChanges;

    /// <summary>The question currently awaiting an answer, if any.</summary>
    public PendingConfirmation Confirmation { get; private set; }

    /// <summary>True once a quit has been decided; the game runs its normal shutdown.</summary>
    public bool QuitApproved { get; private set; }

    /// <summary>The start zone's current value.</summary>
    public ZoneDto Zone => Session.StartZone.Zone;

    /// <summary>The project-relative path of the start zone.</summary>
    public string ZonePath => Session.StartZone.Path;

    /// <summary>Proposes an edit to the start zone.</summary>
    /// <param name="change">The whole zone value as it should be after the edit.</param>
    /// <param name="description">A short, human sentence for the history and the log.</param>
    public void EditZone(Func<ZoneDto, ZoneDto> change, string description)
        => Edit(ZonePath, change(Zone), description);

    /// <summary>Proposes an edit to any file; <paramref name="path"/> is project-relative.</summary>
    /// <remarks>
    /// <paramref name="after"/> is the file's value after the edit, or <c>null</c> to delete
    /// it. On success the change is applied to the running World immediately, so walking into
    /// an edited area shows the edit with no separate apply step.
    /// </remarks>
    public void Edit(string path, object? after, string description)
    {
        // Only an accepted edit reaches the World; a refused one leaves both the session and the
        // World untouched, and no log line is written from here.
        if (Session.Apply(path, after, description)) ApplyToWorld(description);
    }

    /// <summary>
    /// Proposes level-appropriate numbers for an item, scaled against the progression curve.
    /// Refuses — returning the sentence — when there is no item at <paramref name="path"/> or
    /// when <paramref name="gearKind"/> is not one of the item's gear kinds.
    /// </summary>
    public string? SuggestItemFromLevel(string path, string gearKind)
    {
        // Session.Items holds value pairs, so FirstOrDefault on a miss gives a default pair whose
        // Item is null; the pattern turns that into the refusal.
        if (Session.Items.FirstOrDefault(i => i.Path == path).Item is not { } item)
            return $"There is no item at {path}.";
        if (!ItemEdits.GearKinds(item).Contains(gearKind))
            return $"'{gearKind}' isn't a kind for {item.Kind} (choose {string.Join(", ", ItemEdits.GearKinds(item))}).";
        // The suggestion goes through Edit like any proposal, so it is validated, recorded for
        // undo and applied to the World the same way.
        Edit(path, ItemEdits.SuggestFromLevel(item, Session.Progression.Progression, gearKind),
            $"suggest {gearKind} numbers for level {item.RequiredLevel} in {path}");
        return null;
    }

    /// <summary>
    /// Proposes a new mob — a blank one, or a working copy of <paramref name="copyOf"/>
    /// under the new id and name — at its default path.
    /// </summary>
    /// <remarks>
    /// Refuses, returning the sentence, when the id is not a valid <c>ContentIds</c> identifier
    /// or when a mob with that id already exists: nothing is created.
    /// </remarks>
    public string? CreateMob(string id, string name, MobDto? copyOf)
    {
        // Checked before the path is built, so an invalid id never reaches ContentForms.MobPath.
        if (!ContentIds.IsSnakeCase(id))
            return $"'{id}' is not a valid id: use lowercase letters and digits joined by single '_', like marsh_biter.";
        var path = ContentForms.MobPath(id);
        if (Session.Exists(path)) return $"A mob '{id}' already exists.";
        // A blank or whitespace-only name falls back to the id; otherwise surrounding spaces are
        // trimmed, so "  Marsh Biter " is stored as "Marsh Biter".
        var displayName = string.IsNullOrWhiteSpace(name) ? id : name.Trim();
        var mob = copyOf is null
            ? ContentForms.NewMob(id, displayName)
            : copyOf with { Id = id, Name = displayName };
        Edit(path, mob, copyOf is null ? $"new mob {id}" : $"duplicate {copyOf.Id} as {id}");
        return null;
    }

    /// <summary>
    /// Proposes a starting <c>weariness.json</c>. Like every proposal this editor makes, it
    /// reaches the running World as soon as it is accepted.
    /// </summary>
    /// <remarks>
    /// Refuses, returning the sentence, when one already exists: there is only ever one rule.
    /// </remarks>
    public string? CreateWeariness()
    {
        if (Session.Weariness is not null) return "Weariness already exists.";
        Edit(ContentForms.WearinessPath, ContentForms.NewWeariness(), "new Weariness");
        return null;
    }

    /// <summary>Removes <c>weariness.json</c>.</summary>
    /// <remarks>
    /// Refuses, returning the sentence, when there is nothing to remove.
    /// </remarks>
    public string? RemoveWeariness()
    {
        // Both the record and its Path must be present: a Weariness with no path gives nothing to
        // delete, so that case refuses too.
        if (Session.Weariness is not { } found || found.Path is not { } path)
            return "There is no Weariness to remove.";
        Edit(path, null, "remove Weariness");
        return null;
    }

    /// <summary>
    /// Proposes a new class — the real, small <c>walker</c>, or a working copy of
    /// <paramref name="copyOf"/> under the new id and name — at its default path.
    /// </summary>
    /// <remarks>
    /// Refuses, returning the sentence, when the id is not a valid snake_case id or when a class
    /// with that id already exists.
    /// </remarks>
    public string? CreateClass(string id, string name, ClassDto? copyOf)
    {
        if (!ContentIds.IsSnakeCase(id))
            return $"'{id}' is not a valid id: use lowercase letters and digits joined by single '_', like vowblade.";
        var path = ContentForms.ClassPath(id);
        if (Session.Exists(path)) return $"A class '{id}' already exists.";
        var displayName = string.IsNullOrWhiteSpace(name) ? id : name.Trim();
        var cls = copyOf is null
            ? ContentForms.NewClass(id, displayName)
            : copyOf with { Id = id, Name = displayName };
        Edit(path, cls, copyOf is null ? $"new class {id}" : $"duplicate {copyOf.Id} as {id}");
        return null;
    }

    /// <summary>
    /// Proposes a new ability — the minimal <c>strike</c>, or a working copy of
    /// <paramref name="copyOf"/> under the new id and name — at its default path.
    /// </summary>
    /// <remarks>
    /// Refuses, returning the sentence, when the id is not a valid snake_case id or when an
    /// ability with that id already exists.
    /// </remarks>
    public string? CreateAbility(string id, string name, AbilityDto? copyOf)
    {
        if (!ContentIds.IsSnakeCase(id))
            return $"'{id}' is not a valid id: use lowercase letters and digits joined by single '_', like shoulder_check.";
        var path = ContentForms.AbilityPath(id);
        if (Session.Exists(path)) return $"An ability '{id}' already exists.";
        var displayName = string.IsNullOrWhiteSpace(name) ? id : name.Trim();
        var ability = copyOf is null
            ? ContentForms.NewAbility(id, displayName)
            : copyOf with { Id = id, Name = displayName };
        Edit(path, ability, copyOf is null ? $"new ability {id}" : $"duplicate {copyOf.Id} as {id}");
        return null;
    }

    /// <summary>
    /// Proposes a new item — the kindless <c>reedgnaw_tooth</c>, or a working copy of
    /// <paramref name="copyOf"/> under the new id and name.
    /// </summary>
    /// <remarks>
    /// Refuses, returning the sentence, when the id is not a valid snake_case id or when an item
    /// with that id already exists.
    /// </remarks>
    public string? CreateItem(string id, string name, ItemDto? copyOf)
    {
        if (!ContentIds.IsSnakeCase(id))
            return $"'{id}' is not a valid id: use lowercase letters and digits joined by single '_', like reedgnaw_tooth.";
        var path = ItemEdits.ItemPath(id);
        if (Session.Exists(path)) return $"An item '{id}' already exists.";
        var displayName = string.IsNullOrWhiteSpace(name) ? id : name.Trim();
        var item = copyOf is null
            ? ItemEdits.NewItem(id, displayName)
            : copyOf with { Id = id, Name = displayName };
        Edit(path, item, copyOf is null ? $"new item {id}" : $"duplicate {copyOf.Id} as {id}");
        return null;
    }

    /// <summary>
    /// Proposes a new loot table — empty, or a working copy of <paramref name="copyOf"/> under
    /// the new id (entries and all, so the duplicate starts life the same as its source).
    /// </summary>
    /// <remarks>
    /// Refuses, returning the sentence, when the id is not a valid snake_case id or when a
    /// table with that id already exists.
    /// </remarks>
    public string? CreateLootTable(string id, LootTableDto? copyOf)
    {
        if (!ContentIds.IsSnakeCase(id))
            return $"'{id}' is not a valid id: use lowercase letters and digits joined by single '_', like reedgnaw_common.";
        var path = LootEdits.LootPath(id);
        if (Session.Exists(path)) return $"A loot table '{id}' already exists.";
        var table = copyOf is null
            ? LootEdits.NewTable(id)
            : copyOf with { Id = id };
        Edit(path, table, copyOf is null ? $"new loot table {id}" : $"duplicate {copyOf.Id} as {id}");
        return null;
    }

    /// <summary>
    /// Proposes a new NPC — the dialogue-only <c>peddler</c>, or a working copy of
    /// <paramref name="copyOf"/> under the new id and name.
    /// </summary>
    /// <remarks>
    /// Refuses, returning the sentence, when the id is not a valid snake_case id or when an NPC
    /// with that id already exists.
    /// </remarks>
    public string? CreateNpc(string id, string name, NpcDto? copyOf)
    {
        if (!ContentIds.IsSnakeCase(id))
            return $"'{id}' is not a valid id: use lowercase letters and digits joined by single '_', like peddler.";
        var path = NpcEdits.NpcPath(id);
        if (Session.Exists(path)) return $"An NPC '{id}' already exists.";
        var displayName = string.IsNullOrWhiteSpace(name) ? id : name.Trim();
        var npc = copyOf is null
            ? NpcEdits.NewNpc(id, displayName)
            : copyOf with { Id = id, Name = displayName };
        Edit(path, npc, copyOf is null ? $"new NPC {id}" : $"duplicate {copyOf.Id} as {id}");
        return null;
    }

    /// <summary>
    /// Proposes a new named vendor list — a one-line <c>training_field_goods</c>, or a working
    /// copy of <paramref name="copyOf"/> under the new id.
    /// </summary>
    /// <remarks>
    /// Refuses, returning the sentence, when the id is not a valid snake_case id or when a
    /// vendor with that id already exists.
    /// </remarks>
    public string? CreateVendor(string id, VendorDto? copyOf)
    {
        if (!ContentIds.IsSnakeCase(id))
            return $"'{id}' is not a valid id: use lowercase letters and digits joined by single '_', like training_field_goods.";
        var path = VendorEdits.VendorPath(id);
        if (Session.Exists(path)) return $"A vendor list '{id}' already exists.";
        var vendor = copyOf is null
            ? VendorEdits.NewVendor(id, Session.Items.Select(i => i.Item.Id).FirstOrDefault())
            : copyOf with { Id = id };
        Edit(path, vendor, copyOf is null ? $"new vendor list {id}" : $"duplicate {copyOf.Id} as {id}");
        return null;
    }

    /// <summary>
    /// Proposes a new quest — a talk-to-the-giver <c>reedgnaw_cull</c> given by
    /// <paramref name="giverNpcId"/>, or a working copy of <paramref name="copyOf"/> under the
    /// new id and name.
    /// </summary>
    /// <remarks>
    /// Refuses, returning the sentence, when the id is not a valid snake_case id or when a
    /// quest with that id already exists.
    /// </remarks>
    public string? CreateQuest(string id, string name, string giverNpcId, QuestDto? copyOf)
    {
        if (!ContentIds.IsSnakeCase(id))
            return $"'{id}' is not a valid id: use lowercase letters and digits joined by single '_', like reedgnaw_cull.";
        var path = QuestEdits.QuestPath(id);
        if (Session.Exists(path)) return $"A quest '{id}' already exists.";
        var displayName = string.IsNullOrWhiteSpace(name) ? id : name.Trim();
        var quest = copyOf is null
            ? QuestEdits.NewQuest(id, displayName, giverNpcId)
            : copyOf with { Id = id, Name = displayName };
        Edit(path, quest, copyOf is null ? $"new quest {id}" : $"duplicate {copyOf.Id} as {id}");
        return null;
    }

    /// <summary>
    /// Proposes a whole-tree edit for the talent tree at <paramref name="path"/>.
    /// </summary>
    /// <remarks>
    /// <paramref name="draft"/> is routed through <see cref="TalentEdits.FollowVersionRule"/>,
    /// against the tree as last saved, before the edit reaches the session.
    /// </remarks>
    public void EditTalentTree(string path, TalentTreeDto draft, string description)
        => Edit(path, TalentEdits.FollowVersionRule(Session.Saved<TalentTreeDto>(path), draft), description);

    /// <summary>
    /// Proposes a new, minimal talent tree for an existing class at its default path. Refuses,
    /// returning the sentence, when <paramref name="classId"/> names no class or when that
    /// class already has a tree at that path, so Create never overwrites it.
    /// </summary>
    public string? CreateTalentTree(string classId)
    {
        // The class is found by its Id field, not by its path, so a class file whose id differs
        // from its file name still counts.
        if (!Session.Classes.Any(c => c.Class.Id == classId))
            return $"'{classId}' is not a class; a talent tree is named after its class.";
        var path = TalentEdits.TreePath(classId);
        if (Session.Exists(path)) return $"The class '{classId}' already has a talent tree.";
        // The new tree receives every talent id already loaded, taken from TalentIds.
        Edit(path, TalentEdits.NewTree(classId, TalentIds()), $"new talent tree {classId}");
        return null;
    }

    /// <summary>
    /// Removes a class's talent tree. Refuses, returning the sentence, when there is no tree
    /// for that class.
    /// </summary>
    public string? RemoveTalentTree(string classId)
    {
        var path = TalentEdits.TreePath(classId);
        if (!Session.Exists(path)) return $"The class '{classId}' has no talent tree.";
        Edit(path, null, $"remove talent tree {classId}");
        return null;
    }

    /// <summary>Every talent id across the loaded trees, for the gear editor's grant picker.</summary>
    public IReadOnlyList<string> TalentIds()
        => [.. Session.TalentTrees.SelectMany(t => t.Tree.Paths).SelectMany(p => p.Talents).Select(t => t.Id)];

    /// <summary>
    /// Proposes a new faction seeded with <paramref name="startLike"/>'s relationships.
    /// Refuses, returning the sentence, when the id is not a valid snake_case identifier (or is
    /// longer than 32 characters) or when a faction with that id already exists.
    /// </summary>
    public string? CreateFaction(string id, string name, FactionDto startLike)
    {
        // This is the only Create method that also limits id length; 32 characters passes, 33
        // refuses.
        if (!ContentIds.IsSnakeCase(id) || id.Length > 32)
            return $"'{id}' is not a valid id: use lowercase letters and digits joined by single '_' (at most 32), like tidewardens.";
        var path = FactionEdits.FactionPath(id);
        if (Session.Exists(path)) return $"A faction '{id}' already exists.";
        var displayName = string.IsNullOrWhiteSpace(name) ? id : name.Trim();
        Edit(path, FactionEdits.NewFaction(id, displayName, startLike), $"new faction {id}");
        return null;
    }

    /// <summary>
    /// Proposes a new companion, or a working copy of <paramref name="copyOf"/> under the new
    /// id and name.
    /// </summary>
    /// <remarks>
    /// Refuses, returning the sentence, when the id is not a valid snake_case id or when a
    /// companion with it already exists — and also when a mob with the same id already exists,
    /// because the companion's stub mob would clash with it.
    /// </remarks>
    public string? CreateCompanion(string id, string name, CompanionDto? copyOf)
    {
        if (!ContentIds.IsSnakeCase(id))
            return $"'{id}' is not a valid id: use lowercase letters and digits joined by single '_', like fen_hound.";
        var path = CompanionEdits.CompanionPath(id);
        if (Session.Exists(path)) return $"A companion '{id}' already exists.";
        // Mob ids are matched against Session.Mobs directly instead of a mob path, so a mob stored
        // under any path still blocks the id.
        if (Session.Mobs.Any(m => m.Mob.Id == id))
            return $"A mob '{id}' already exists (a companion's stub mob would clash with it).";
        var displayName = string.IsNullOrWhiteSpace(name) ? id : name.Trim();
        var companion = copyOf is null
            ? CompanionEdits.NewCompanion(id, displayName)
            : copyOf with { Id = id, Name = displayName };
        Edit(path, companion, copyOf is null ? $"new companion {id}" : $"duplicate {copyOf.Id} as {id}");
        return null;
    }

    /// <summary>One-tap "make this mob a guard": join <paramref name="factionId"/>, or leave.</summary>
    public void SetGuard(string mobId, string? factionId)
    {
        // Every mob record with this id is edited, each as its own change with its own undo step
        // and World apply; when none match, nothing happens.
        foreach (var (path, mob) in Session.Mobs.Where(m => m.Mob.Id == mobId))
            Edit(path, FactionEdits.SetMobFaction(mob, factionId),
                factionId is null ? $"{mobId} leaves its faction" : $"{mobId} joins {factionId}");
    }

    /// <summary>Steps back one applied change.</summary>
    public void Undo()
    {
        // Undo and Redo return null when there is no step to take, and then the World is left
        // alone.
        if (Session.Undo() is { } step) ApplyToWorld($"undo {step.Description}");
    }

    /// <summary>Re-applies the most recently undone change.</summary>
    public void Redo()
    {
        if (Session.Redo() is { } step) ApplyToWorld($"redo {step.Description}");
    }

    /// <summary>
    /// Writes the working copy back to <c>content/</c>, atomically, one file per section.
    /// </summary>
    /// <remarks>
    /// With no unsaved changes, writes nothing and reports success. On a refusal, writes
    /// nothing and reports why; the working copy is left exactly as it was.
    /// </remarks>
    public bool Save()
    {
        // Checked first so that a clean session never calls Session.Save and never clears
        // LastRefusal.
        if (!Session.HasUnsavedChanges)
        {
            _log("Nothing to save.");
            return true;
        }

        var result = Session.Save();
        if (!result.Saved)
        {
            // A valid report means validation passed but the write failed, so the error text is
            // shown; an invalid report means nothing was attempted.
            LastRefusal = result.Report.IsValid
                ? $"Save refused: {result.Error}"
                : $"Save refused: {result.Report.Issues.Count} problem(s); nothing was written. Fix them (see Problems) or undo.";
            _log(LastRefusal);
            return false;
        }

        // Cleared only on success; an earlier refusal stays visible until a later save or reload
        // succeeds or a change is applied.
        LastRefusal = null;
        foreach (var path in result.Written) _log($"Saved content/{path}");
        foreach (var path in result.Deleted) _log($"Removed content/{path}");
        return true;
    }

    /// <summary>
    /// Asks to discard the working copy and reload from disk, confirming first when that would
    /// lose unsaved changes.
    /// </summary>
    public void RequestReloadFromDisk()
    {
        // Only Reload gets a confirmation; without unsaved changes it reloads at once.
        if (Session.HasUnsavedChanges) Confirmation = PendingConfirmation.ReloadFromDisk;
        else ReloadFromDisk();
    }

    /// <summary>
    /// Discards the working copy and what was applied with it, reopening from disk outright.
    /// </summary>
    /// <remarks>
    /// Refuses — keeping everything as it is — when the files on disk no longer validate: the
    /// game's last good content still stands, and the log carries the disk's own problems.
    /// The undo history goes with the discarded copy.
    /// </remarks>
    public void ReloadFromDisk()
    {
        // Cleared before the attempt, so a refused reload also closes the question.
        Confirmation = PendingConfirmation.None;
        if (!ContentEditSession.TryOpenValid(Session.RootPath, out var fresh, out var report))
        {
            LastRefusal = $"Reload refused: the files on disk have {report.Issues.Count} problem(s); the game keeps the content it had.";
            _log(LastRefusal);
            foreach (var issue in report.Issues) _log($"  {issue}");
            return;
        }

        Session = fresh;
        LastRefusal = null;
        // Reset even when the reopened content reads identical: what was applied may not be.
        _appliedVersion = -1;
        _appliedFingerprint = string.Empty;
        ApplyToWorld("reload from disk (undo history cleared)");
    }

    /// <summary>
    /// Decides whether a quit may proceed; call it wherever the window is about to close.
    /// </summary>
    /// <remarks>
    /// With nothing to lose, approves at once. Otherwise it opens the Save? / Quit without
    /// saving? / Cancel question and denies — the game's main loop keeps running until the
    /// answer arrives and <see cref="QuitApproved"/> holds.
    /// </remarks>
    public bool TryQuit()
    {
        // Once approved, later calls approve without asking again, even if edits are made after
        // the approval.
        if (QuitApproved || !Session.HasUnsavedChanges) return true;
        Confirmation = PendingConfirmation.Quit;
        return false;
    }

    /// <summary>Answers the quit question with a save first.</summary>
    public void SaveAndQuit()
    {
        Confirmation = PendingConfirmation.None;
        // When the save is refused, QuitApproved stays false, the question is closed and
        // LastRefusal holds the reason; the game keeps running.
        QuitApproved = Save();
    }

    /// <summary>Answers the quit question by quitting without saving.</summary>
    public void QuitWithoutSaving()
    {
        Confirmation = PendingConfirmation.None;
        QuitApproved = true;
        _log("Quitting without saving.");
    }

    /// <summary>Closes the question, and the quit with it.</summary>
    public void CancelConfirmation() => Confirmation = PendingConfirmation.None;

    private void ApplyToWorld(string what)
    {
        // Cleared at the start, so an applied edit hides an earlier save or reload refusal even
        // when the rebuild below fails.
        LastRefusal = null;
        var fingerprint = Session.ContentFingerprint();
        // Comparing fingerprints catches an undo followed by a redo, or an edit that restores
        // earlier content: the version moves but the content matches what is running.
        if (fingerprint == _appliedFingerprint)
        {
            // The running World already has this content; only the version catches up.
            _appliedVersion = Session.Version;
            _log($"Done: {what} (the game already runs this content).");
            return;
        }
        // When the build fails, neither the version nor the fingerprint moves, so WorldIsBehind
        // stays true and the next successful apply rebuilds from the whole session.
        if (Session.TryBuildSimContent(out var content, out var report))
        {
            // Reload runs before the fields are updated; if it throws, the editor still records
            // the World as behind.
            _reload.Reload(content);
            _appliedVersion = Session.Version;
            _appliedFingerprint = fingerprint;
            _log($"Applied: {what}.");
        }
        else
        {
            _log($"Not applied: {what}: {report.Issues.Count} problem(s); the game keeps the last valid content.");
        }
    }
}
