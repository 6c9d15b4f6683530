/*
 * Draws the ImGui builder forms for talents, factions and companions, each frame reading the
 * current definitions from Content.Session. Buttons and fields never change a definition in place:
 * an Edits helper builds the changed definition and hands it to Content.Edit, EditTalentTree,
 * SetGuard or a Create call, with a sentence describing the edit. Picker and form selections live
 * in fields such as _formFactionId, _formCompanionId and _addChangeAbilityId. Each frame these are
 * reset to the first available id when they no longer name existing content, so later lookups with
 * First always find a match.
 */
using Renvevik.Content.Editing;
using Renvevik.Content.Typed;
using Renvevik.Content.Validation;
using Renvevik.WorldApi;
using ImGuiNET;

namespace Renvevik.Client.ImGuiUi;

// The builder forms: one per kind of content, each changing several parts of the definition (ADR-0058).
internal sealed partial class ImGuiEditorUi
{
    /// <summary>
    /// Draws the talent at position index on path pathIndex of the tree. Every sub-form reports a
    /// changed talent, and the local with function puts it back into a whole tree at the same two
    /// indices.
    /// </summary>
    private void TalentDetails(string path, TalentTreeDto tree, int pathIndex, int index)
    {
        var t = tree.Paths[pathIndex].Talents[index];
        var savedIn = $"talent '{t.Id}'";
        // Computed once per frame and shared by the talent fields, the unlock field and the change
        // rows, so all three offer the same ability ids.
        var abilityIds = Content.Session.Abilities.Select(a => a.Item2.Id).ToArray();
        TalentTreeDto with(TalentDto changed) => TalentEdits.SetTalent(tree, pathIndex, index, changed);

        // one form per kind: a passive can't be a new ability, a change is many rows (ADR-0061)
        ImGui.SeparatorText("Talent " + t.Name);
        // The form key joins the file path with both indices, so two talents drawn in one frame
        // keep separate form state.
        Fields(path, $"{path}#talent{pathIndex}.{index}", t, TalentEdits.TalentFields(t, TalentEdits.Earlier(tree, pathIndex, t.Tier),
            abilityIds), result => with(result), savedIn);

        // KindOf yields a string, and only these three kinds get a second form; any other value
        // draws nothing extra here.
        switch (TalentEdits.KindOf(t))
        {
            case "unlocks":
                Fields(path, $"{path}#unlock{pathIndex}.{index}", t,
                    [TalentEdits.UnlockField(abilityIds)], result => with(result), savedIn);
                Widgets.TextDisabled("A new ability for it: make it in the Abilities tab first (one no class trains).");
                break;
            case "passive":
                var passive = t.Passive;
                // A passive-kind talent whose Passive is null gets no passive form rather than
                // failing.
                if (passive is null) break;
                Fields(path, $"{path}#passive{pathIndex}.{index}", passive,
                    TalentEdits.PassiveFields, changed => with(TalentEdits.SetPassive(t, changed)), savedIn);
                break;
            case "changes":
                TalentChanges(path, t, abilityIds, with, savedIn);
                break;
        }

        // Where it sits on its path (ADR-0061)
        Widgets.BeginDisabled(index == 0);
        if (Widgets.Button("Move talent up")) Content.EditTalentTree(path,
            TalentEdits.MoveTalent(tree, pathIndex, index, -1), $"move talent {t.Id} up in {path}");
        Widgets.EndDisabled();
        ImGui.SameLine();
        Widgets.BeginDisabled(index == tree.Paths[pathIndex].Talents.Count - 1);
        if (Widgets.Button("Move talent down")) Content.EditTalentTree(path,
            TalentEdits.MoveTalent(tree, pathIndex, index, 1), $"move talent {t.Id} down in {path}");
        Widgets.EndDisabled();
        ImGui.SameLine();
        // Removal applies at once; the tree edit carries a description naming the talent and the
        // file.
        if (Widgets.Button("Remove talent " + t.Id)) Content.EditTalentTree(path,
            TalentEdits.RemoveTalent(tree, pathIndex, index), $"remove talent {t.Id} from {path}");
    }

    // A changes-talent's rows: each edited in place, added with the picked ability, removed 1-based like the conditions (ADR-0061).
    private void TalentChanges(string path, TalentDto t, string[] abilityIds,
        Func<TalentDto, TalentTreeDto> with, string scope)
    {
        // Null Changes is treated as an empty list, so no rows are drawn but Add row still works.
        var changes = t.Changes ?? [];
        for (var row = 0; row < changes.Count; row++)
        {
            // A C# for loop shares one row variable across iterations, so callbacks that run later
            // would otherwise all see the final value, changes.Count.
            var at = row; // the action local closes over a copy (ADR-0033)
            // Each row's fields reuse the same labels, so a per-row ImGui ID scope keeps their
            // widget IDs apart.
            ImGui.PushID(7000 + row);
            Fields(path, $"{path}#{t.Id}change{row}", changes[row], TalentEdits.ChangeFields(abilityIds),
                changed => with(TalentEdits.SetChange(t, at, changed)), scope);
            // Labels are 1-based while the index is 0-based: row 0 shows "Remove row 1" and
            // removes index 0.
            if (Widgets.Button($"Remove row {row + 1}"))
                Content.Edit(path, with(TalentEdits.RemoveChange(t, at)),
                    $"remove change row {at + 1} of {t.Id} in {path}");
            ImGui.PopID();
        }

        // With no abilities the add picker and button are not drawn at all.
        if (abilityIds.Length == 0) return; // no ability to add onto: author one in the Abilities tab
        // A stored pick that is null or names a deleted ability falls back to the first ability,
        // so the picker always shows a listed id.
        if (!abilityIds.Contains(_addChangeAbilityId)) _addChangeAbilityId = abilityIds[0];
        // The stored pick changes only when ChoiceWidget returns a string.
        if (ChoiceWidget("Ability##addchange", _addChangeAbilityId!, abilityIds) is string picked) _addChangeAbilityId = picked;
        ImGui.SameLine();
        if (Widgets.Button("Add row"))
            Content.Edit(path, with(TalentEdits.AddChange(t, _addChangeAbilityId)),
                $"add a change row on {_addChangeAbilityId} to {t.Id} in {path}");
    }

    /// <summary>Deep-link into the Talents tab's builder (ADR-0061).</summary>
    private void ShowTalent(string entry)
    {
        // The entry is "tree" or "tree:talent", split at the first colon only. For "a:b:c" the
        // tree is "a" and the talent id is "b:c".
        var parts = entry.Split(':', 2);
        _formTreeId = parts[0];
        _formPathIndex = 0;
        if (parts.Length == 2)
        {
            // The default of the tuple sequence has a null Item2, so an unknown tree id leaves
            // only the tree selection and path 0 set.
            var tree = Content.Session.TalentTrees.FirstOrDefault(t => t.Item2.Id == parts[0]).Item2;
            if (tree is not null)
            {
                _formTalentId = parts[1];
                // FindIndex gives -1 when no path holds the talent, and Math.Max turns that into
                // path 0.
                _formPathIndex = Math.Max(0, tree.Paths.ToList().FindIndex(p => p.Talents.Any(t => t.Id == parts[1])));
            }
        }
    }

    /// <summary>One faction's builder (ADR-0055). Its guards (the mobs of this faction), the spirit points naming it across the zones,
    /// and the hostility it states, are a sentence each: none of them a box to type the file into. A new faction writes only its own
    /// id and name; the rest copies from one already there.</summary>
    private void FactionForm()
    {
        var factions = Content.Session.Factions;
        var ids = factions.Select(f => f.Item2.Id).ToArray();
        // A new faction copies an existing one, so with no factions the creation section is not
        // drawn either.
        if (factions.Count == 0) { Widgets.Text("No factions yet."); return; }
        if (!ids.Contains(_formFactionId)) _formFactionId = ids[0];

        // The family's mode: edit one, or add one (ADR-0060)
        ImGui.SetNextItemWidth(220);
        if (ImGui.BeginCombo("Faction##form", _formFactionId))
        {
            foreach (var (_, f) in factions)
                if (Widgets.Selectable($"{f.Name} ({f.Id})", f.Id == _formFactionId)) _formFactionId = f.Id;
            ImGui.EndCombo();
        }

        // The selection was checked against ids just above, and the combo can only set a listed
        // id, so First finds a match.
        var (path, faction) = factions.First(f => f.Item2.Id == _formFactionId);
        Widgets.TextDisabled(path + (Content.Session.IsUnsaved(path) ? "  (unsaved)" : string.Empty));

        Widgets.Text($"Id: {faction.Id}"); Tooltip("Fixed: saved characters hold it.");
        Form(path, faction, FactionEdits.Fields(Content.Session.Zones.Select(z => z.Item2.Id).ToList()));

        // With no local player there is no position to copy, so the button is disabled.
        Widgets.BeginDisabled(!_editor.World.LocalPlayerId.HasValue);
        if (Widgets.Button("Use the player's position"))
        {
            // The nullable cast lets a missing player come back as null from FirstOrDefault; the
            // pattern below then skips the edit.
            var player = _editor.World.Entities.Where(e => e.Id == _editor.World.LocalPlayerId).Select(e => (EntityView?)e).FirstOrDefault();
            if (player is { } p)
                Content.Edit(path, FactionEdits.MoveStart(faction, p.Position.X, p.Position.Z),
                    $"move {faction.Id}'s start to the player in {path}");
        }
        Widgets.EndDisabled();
        Tooltip("Its new characters start where your character stands now.");

        ImGui.SeparatorText("Hostile to");
        // Hostility is derived from the list of faction ids on every frame, not read from the
        // faction file.
        var hostileTo = FactionEdits.HostileTo(faction.Id, ids);
        Widgets.Text(hostileTo.Count == 0 ? "No other faction." : string.Join(", ", hostileTo));
        Widgets.TextDisabled("The rule, not a setting: every other faction, never its own (ADR-0043).");

        ImGui.SeparatorText("Guards (mobs of this faction)");
        // Both Guards and NotInAFaction take this collection of every mob definition in the
        // session.
        var mobs = new System.Collections.ObjectModel.Collection<MobDto>(Content.Session.Mobs.Select(m => m.Item2).ToList());
        var guards = FactionEdits.Guards(faction.Id, mobs);
        foreach (var g in guards)
        {
            ImGui.PushID("guard" + g.Id);
            Widgets.Text($"{g.Name} ({g.Id})");
            ImGui.SameLine();
            if (Widgets.Button("Open")) ShowContentTab("Mobs", g.Id);
            ImGui.SameLine();
            // A null faction clears the mob's guard assignment.
            if (Widgets.Button("Remove")) Content.SetGuard(g.Id, null);
            ImGui.PopID();
        }

        // Only mobs outside every faction can be added, and the picker is hidden when there are
        // none.
        var free = FactionEdits.NotInAFaction(mobs).Select(m => m.Id).ToArray();
        if (free.Length > 0)
        {
            if (!free.Contains(_addGuardId)) _addGuardId = free[0];
            if (ChoiceWidget("Mob##addguard", _addGuardId!, free) is string m) _addGuardId = m;
            ImGui.SameLine();
            // The picked mob becomes a guard of the faction shown in the form.
            if (Widgets.Button("Add guard")) Content.SetGuard(_addGuardId, faction.Id);
        }

        ImGui.SeparatorText("Spirit points (edited in the zone)");
        var sp = FactionEdits.SpiritPoints(faction.Id, Content.Session.Zones.Select(z => z.Item2));
        Widgets.TextDisabled(sp.Count == 0 ? "None." : string.Join(", ", sp.Select(s => s.Item2)));

        // Only problems reported for this faction's file are listed.
        foreach (var p in Content.Problems.Where(p => p.RelativePath == path))
            Widgets.TextColored(Error, p.Message);

        // A new faction of its own (ADR-0060)
        ImGui.SeparatorText("New faction");
        ImGui.SetNextItemWidth(160);
        Widgets.InputText("Id##newfaction", ref _newFactionId, 32);
        Tooltip("Lowercase snake_case, at most 32 characters. Saved as content/factions/<id>.json. Can't be changed later: saved characters hold it.");
        ImGui.SetNextItemWidth(160);
        Widgets.InputText("Name##newfaction", ref _newFactionName, 40);
        if (Widgets.Button("New (starts like " + faction.Id + ")"))
        {
            // The id is trimmed but the name is passed as typed.
            var id = _newFactionId.Trim();
            // A null result means success: the new faction is selected and both inputs are
            // cleared. Otherwise the message stays on screen across frames until the next attempt.
            _factionMessage = Content.CreateFaction(id, _newFactionName, faction);
            if (_factionMessage is null) { _formFactionId = id; _newFactionId = string.Empty; _newFactionName = string.Empty; }
        }
        if (_factionMessage is { } message) Widgets.TextColored(Error, message);
    }

    /// <summary>One companion's builder (ADR-0051). Its abilities are the mob family's ability form again (ADR-0059), and its preview
    /// reads the summon at one owner level.</summary>
    private void CompanionForm()
    {
        var companions = Content.Session.Companions;
        // Unlike factions, a companion can be created from nothing, so the new-companion section
        // below is drawn even when the list is empty.
        if (companions.Count == 0) Widgets.Text("No companions yet.");
        else
        {
            if (!companions.Any(c => c.Item2.Id == _formCompanionId)) _formCompanionId = companions[0].Item2.Id;
            ImGui.SetNextItemWidth(220);
            if (ImGui.BeginCombo("Companion##form", _formCompanionId))
            {
                foreach (var (_, candidate) in companions)
                    if (Widgets.Selectable($"{candidate.Name} ({candidate.Id})", candidate.Id == _formCompanionId))
                        _formCompanionId = candidate.Id;
                ImGui.EndCombo();
            }

            var (path, companion) = companions.First(c => c.Item2.Id == _formCompanionId);
            Widgets.TextDisabled(path + (Content.Session.IsUnsaved(path) ? "  (unsaved)" : string.Empty));
            Widgets.Text($"Id: {companion.Id}");
            Tooltip("Fixed: the summon abilities hold it, and its stub mob takes it.");
            Form(path, companion, CompanionEdits.Fields);
            CompanionAbilities(path, companion);
            CompanionPreview(companion);

            ImGui.SeparatorText("Validator");
            var yours = Content.Problems.Where(p => p.RelativePath == path).ToArray();
            if (yours.Length == 0) Widgets.TextDisabled("This companion passes the content rules.");
            foreach (var issue in yours) Widgets.TextColored(Error, issue.Message);
        }

        ImGui.SeparatorText("New companion");
        ImGui.SetNextItemWidth(160);
        Widgets.InputText("Id##newcompanion", ref _newCompanionId, 48);
        Tooltip("Lowercase snake_case, e.g. fen_hound. Saved as content/companions/<id>.json. Can't be changed later in the editor. Needs a summon ability to be whistled.");
        ImGui.SetNextItemWidth(160);
        Widgets.InputText("Name##newcompanion", ref _newCompanionName, 40);
        if (Widgets.Button("New##companion")) CreateCompanion(null);
        ImGui.SameLine();
        // Duplicate needs a selected companion, which exists only when the list is not empty.
        Widgets.BeginDisabled(companions.Count == 0);
        if (Widgets.Button("Duplicate " + _formCompanionId + "##companion"))
            CreateCompanion(companions.FirstOrDefault(c => c.Item2.Id == _formCompanionId).Item2);
        Widgets.EndDisabled();
        if (_companionMessage is { } message) Widgets.TextColored(Error, message);
    }

    private void CreateCompanion(CompanionDto? copyOf)
    {
        // A null result from CreateCompanion means success; copyOf null asks for a new companion
        // rather than a copy.
        var id = _newCompanionId.Trim();
        _companionMessage = Content.CreateCompanion(id, _newCompanionName, copyOf);
        if (_companionMessage is null) { _formCompanionId = id; _newCompanionId = string.Empty; _newCompanionName = string.Empty; }
    }

    /// <summary>The companion's abilities, the mob family's ability form again (ADR-0059), in order. An enemy ability is used on what
    /// it fights when in range; a self one always.</summary>
    private void CompanionAbilities(string path, CompanionDto companion)
    {
        ImGui.SeparatorText("Abilities (first ready one first)");
        // Null Abilities is treated as an empty list.
        var built = companion.Abilities ?? [];
        if (built.Count == 0) Widgets.TextDisabled("None: it only swings.");
        for (var i = 0; i < built.Count; i++)
        {
            // An id with no matching ability shows "(missing)" in place of a name instead of
            // failing.
            var ability = Content.Session.Abilities.FirstOrDefault(a => a.Item2.Id == built[i]).Item2;
            Widgets.Text($"{i + 1}. {ability?.Name ?? "(missing)"} ({built[i]})");
            ImGui.SameLine();
            // The index suffix after ## keeps each row's Up and Remove buttons distinct while
            // their visible labels are the same.
            if (Widgets.Button($"Up##companionability{i}"))
                Content.Edit(path, CompanionEdits.MoveAbility(companion, i, -1), $"move {built[i]} up in {path}");
            ImGui.SameLine();
            if (Widgets.Button($"Remove##companionability{i}"))
                Content.Edit(path, CompanionEdits.RemoveAbility(companion, i), $"remove {built[i]} from {path}");
        }

        ImGui.SetNextItemWidth(170);
        if (ImGui.BeginCombo("Add ability##companion", "(pick one)"))
        {
            // The list offers only abilities targeting "enemy" or "self" that the companion does
            // not already have, so one ability can't be added twice.
            foreach (var (_, ability) in Content.Session.Abilities.Where(a => a.Item2.Target is "enemy" or "self"
                         && !built.Contains(a.Item2.Id)))
                if (Widgets.Selectable($"{ability.Name} ({ability.Id})", false)) Content.Edit(path,
                    CompanionEdits.AddAbility(companion, ability.Id), $"add {ability.Id} to {path}");
            ImGui.EndCombo();
        }
        Tooltip("Like a mob's: enemy or self abilities that cost nothing. An enemy ability is used on what it fights when in range.");
    }

    /// <summary>The companion's numbers at one level of one owner class (ADR-0051), or a note when the content can't build them.</summary>
    private void CompanionPreview(CompanionDto companion)
    {
        ImGui.SeparatorText("Preview");
        var classIds = Content.Session.Classes.Select(c => c.Item2.Id).ToArray();
        // With no classes only the Preview heading is drawn.
        if (classIds.Length == 0) return;
        if (!classIds.Contains(_previewCompanionClassId)) _previewCompanionClassId = classIds[0];
        if (ChoiceWidget("Owner class##companionpreview", _previewCompanionClassId!, classIds) is string picked)
            _previewCompanionClassId = picked;
        ImGui.SetNextItemWidth(100);
        // The typed level goes to Preview as entered; it is not limited to a range here.
        Widgets.InputInt("Owner level##companionpreview", ref _previewCompanionLevel);
        try
        {
            // The class lookup always finds a match because the selection was reset just above.
            // Only ArgumentException and OverflowException are turned into the note below; any
            // other exception is not caught here.
            Widgets.TextWrapped(CompanionEdits.Preview(companion,
                Content.Session.Classes.First(c => c.Item2.Id == _previewCompanionClassId).Item2,
                Content.Session.PlayerDefaults.Item2, Content.Session.Progression.Item2, _previewCompanionLevel));
        }
        catch (Exception e) when (e is ArgumentException or OverflowException)
        {
            // The progression won't build, or the class's figures don't add (ADR-0051): say so, and keep the form on screen
            Widgets.TextDisabled("No preview: the progression or the class has a problem.");
        }
    }
}
