/*
 * Draws the editor forms for ranked casts, dash and area previews, the Weariness rules file and
 * talent trees, each frame from the current content session. Every button or field change passes
 * the current DTO to AbilityEdits or TalentEdits and hands the result to Content.Edit or
 * Content.EditTalentTree, with a short description of the change. Selection state lives in fields
 * shared with the rest of the partial class: the chosen tree, path and talent, the pending arrival
 * kind, confirmation flags and result messages. Each form first brings a stale selection back into
 * range before indexing with it. Talent edits are compared with a cached disk copy so the version
 * rule can be shown and applied.
 */
using System.Globalization;
using System.Linq;
using System.Numerics;
using ImGuiNET;
using Renvevik.Client.Editor;
using Renvevik.Content;
using Renvevik.Content.Editing;
using Renvevik.Content.Typed;
using Renvevik.Content.Validation;
using Renvevik.WorldApi;

namespace Renvevik.Client.ImGuiUi;

/// <summary>
/// The editor's window on the ImGui backend: menus, a tree selector, and one
/// field per DTO property.
/// All the content-aware logic lives in Editor/ (ADR-0033); this file only draws it.
/// </summary>
internal sealed partial class ImGuiEditorUi : IEditorUi, IDisposable
{
    /// <summary>The cast's rank table and per-rank forms.</summary>
    private void RankTable(string path, AbilityDto ability)
    {
        ImGui.SeparatorText("Ranks (learned from the class's trainer)");
        // The progression data supplies the suggested prices and the maximum level that the rank
        // checks at the end of this method use.
        ProgressionDto progression = Content.Session.Progression.Progression;
        // The level at which a class list grants this ability; it may be null, and it is passed
        // unchanged to MakeRanked and RankProblems.
        int? classLevel = AbilityEdits.ClassLevel(Content.Session.Classes.Select(c => c.Class), ability.Id);
        IReadOnlyList<AbilityRankDto>? ranks = ability.Ranks;
        // A null rank list stands for a single implicit rank, so only the conversion button is
        // offered and the method returns early; everything below can rely on a non-null list.
        if (ranks is null)
        {
            Widgets.TextDisabled("One rank, known from the class level for free.");
            if (Widgets.Button("Make ranked"))
            {
                Content.Edit(
                    path,
                    AbilityEdits.MakeRanked(ability, classLevel, progression),
                    $"make {ability.Id} ranked in {path}");
            }
            Tooltip(
                "Rank 1 at the class list's level (free at level 1, else the suggested price); then add ranks.");
            return;
        }
        // ImGui requires EndTable only when BeginTable returned true, which is why EndTable sits
        // inside this block; a clipped or hidden table skips the whole body.
        if (ImGui.BeginTable("ranks", 4, ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersInnerV))
        {
            foreach (var header in new[] { "Rank", "Level", "Price", "Changes" })
            {
                ImGui.TableSetupColumn(header);
            }
            ImGui.TableHeadersRow();
            for (int i = 0; i < ranks.Count; i++)
            {
                ImGui.TableNextRow();
                ImGui.TableNextColumn();
                // Ranks are numbered from 1 on screen, so row i shows rank i + 1.
                ImGui.TextUnformatted((i + 1).ToString(CultureInfo.InvariantCulture));
                ImGui.TableNextColumn();
                ImGui.TextUnformatted(ranks[i].Level.ToString(CultureInfo.InvariantCulture));
                ImGui.TableNextColumn();
                ImGui.TextUnformatted(ItemText.Money(ranks[i].Price));
                ImGui.TableNextColumn();
                ImGui.TextUnformatted(AbilityEdits.RankChangeText(ranks[i]));
            }
            ImGui.EndTable();
        }

        // The second pass draws an editable form per rank under the read-only summary table.
        for (int i = 0; i < ranks.Count; i++)
        {
            // The lambda below must capture a per-iteration copy; a for-loop variable is shared,
            // so a closure over i would see its final value if it ran later.
            int index = i;
            // Each rank gets its own ID scope so repeated labels such as the Suggest price button
            // stay distinct across ranks; the matching PopID closes the scope at the end of the
            // iteration.
            ImGui.PushID(5000 + i);
            ImGui.TextUnformatted($"Rank {i + 1}");
            // The rank's fields are keyed by path plus rank index, and any change rebuilds the
            // whole ability with SetRank, so the edit always lands on the ability stored at path.
            Fields(
                path,
                $"{path}#rank{i}",
                ranks[i],
                AbilityEdits.RankFields(ability, index),
                changed => AbilityEdits.SetRank(ability, index, changed));
            // The suggestion depends only on the rank's level and the progression data; when the
            // price already equals it, the button is disabled because pressing it would change
            // nothing.
            int suggested = AbilityEdits.SuggestedPrice(ranks[i].Level, progression);
            Widgets.BeginDisabled(ranks[i].Price == suggested);
            if (Widgets.Button($"Suggest price ({ItemText.Money(suggested)})"))
            {
                Content.Edit(
                    path,
                    AbilityEdits.SuggestRankPrice(ability, index, progression),
                    $"suggest the price of rank {index + 1} in {path}");
            }
            Widgets.EndDisabled();
            Tooltip("The progression file's guideline: training x level x level copper (free at level 1).");
            // The rank text is shown only from rank 2 onward, and only when the target and every
            // effect kind are in the validator's lists. It describes the ability as AtRank builds
            // it for the 1-based rank number.
            if (i > 0 && AbilityValidator.Targets.Contains(ability.Target)
                && ability.Effects.All(e => AbilityValidator.EffectKinds.Contains(e.Kind)))
            {
                Widgets.TextDisabled(AbilityText.Describe(
                    SimContentLoader.MapAbility(AbilityEdits.AtRank(ability, i + 1)),
                    "resource"));
            }
            ImGui.PopID();
            ImGui.Separator();
        }

        if (Widgets.Button("Add rank"))
        {
            // The description names the rank to be created, which is the current count plus one.
            Content.Edit(path, AbilityEdits.AddRank(ability, progression), $"add rank {ranks.Count + 1} to {path}");
        }
        ImGui.SameLine();
        // Removal is disabled below two ranks, so this button never empties the list; returning to
        // no rank list goes through Single rank.
        Widgets.BeginDisabled(ranks.Count < 2);
        if (Widgets.Button("Remove last rank"))
        {
            Content.Edit(path, AbilityEdits.RemoveLastRank(ability), $"remove rank {ranks.Count} from {path}");
        }
        Widgets.EndDisabled();
        ImGui.SameLine();
        if (Widgets.Button("Single rank"))
        {
            Content.Edit(path, AbilityEdits.MakeSingleRank(ability), $"make {ability.Id} single-rank in {path}");
        }
        Tooltip("Drops every rank: one rank, known from the class level for free.");

        // Each problem, checked against the maximum level and the class level, is printed in the
        // error colour; an empty result prints nothing.
        foreach (string problem in AbilityEdits.RankProblems(ability, progression.MaxLevel, classLevel))
        {
            Widgets.TextColored(Error, problem);
        }
    }


    /// <summary>One movement effect's block inside the cast form.</summary>
    private void MovementBlock(string path, AbilityDto ability, int index, AbilityEffectDto move)
    {
        // The text preview comes first, then the drawn bar, which uses the ability's range limits
        // and the player's default attack range as reach.
        Widgets.TextDisabled(AbilityEdits.MovePreview(move));
        MovePreview(
            move,
            ability.MinRange,
            ability.Range,
            Content.Session.PlayerDefaults.Player.AttackRange);

        ImGui.SeparatorText("On arrival (lands on the target)");
        // A null arrival list is treated as empty, so a dash with no arrival effects still shows
        // the prompt and the add controls.
        IReadOnlyList<AbilityEffectDto> arrivals = move.OnArrival ?? Array.Empty<AbilityEffectDto>();
        if (arrivals.Count == 0)
        {
            Widgets.TextDisabled("Nothing lands: a plain dash.");
        }
        for (int arrivalIndex = 0; arrivalIndex < arrivals.Count; arrivalIndex++)
        {
            AbilityEffectDto arrival = arrivals[arrivalIndex];
            // The arrival index is copied for the closures for the same reason as the rank index
            // above.
            int at = arrivalIndex;
            // A separate ID scope per arrival row keeps the combo and the Remove button unique
            // between rows.
            ImGui.PushID(1000 + arrivalIndex);
            ImGui.SetNextItemWidth(140);
            if (ImGui.BeginCombo($"On arrival {arrivalIndex + 1}", arrival.Kind))
            {
                foreach (string kind in AbilityValidator.ArrivalKinds)
                {
                    if (Widgets.Selectable(kind, kind == arrival.Kind))
                    {
                        Content.Edit(
                            path,
                            AbilityEdits.ChangeArrivalKind(ability, index, at, kind),
                            $"arrival effect {at + 1} = {kind} in {path}");
                    }
                }
                ImGui.EndCombo();
            }
            ImGui.SameLine();
            if (Widgets.Button("Remove##arrival"))
            {
                Content.Edit(
                    path,
                    AbilityEdits.RemoveArrival(ability, index, at),
                    $"remove arrival effect {at + 1} from {path}");
            }
            // The fields are keyed by both the effect index and the arrival index, and a change
            // replaces only arrival at within effect index. The session's companion ids are passed
            // to EffectFields.
            Fields(
                path,
                $"{path}#effect{index}arrival{arrivalIndex}",
                arrival,
                AbilityEdits.EffectFields(
                    arrival,
                    ability,
                    Content.Session.Companions.Select(c => c.Companion.Id).ToList()),
                changed => AbilityEdits.SetArrival(ability, index, at, changed));
            // The aura line is shown only when AuraPreview returns some text.
            string auraPreview = AbilityEdits.AuraPreview(arrival);
            if (auraPreview.Length > 0)
            {
                Widgets.TextDisabled(auraPreview);
            }
            ImGui.PopID();
        }
        ImGui.SetNextItemWidth(140);
        // The chosen kind persists in a field across frames and edits nothing by itself; it only
        // sets what the Add on arrival button creates.
        if (ImGui.BeginCombo("##addArrivalKind", _addArrivalKind))
        {
            foreach (string kind in AbilityValidator.ArrivalKinds)
            {
                if (Widgets.Selectable(kind, kind == _addArrivalKind))
                {
                    _addArrivalKind = kind;
                }
            }
            ImGui.EndCombo();
        }
        ImGui.SameLine();
        if (Widgets.Button("Add on arrival"))
        {
            Content.Edit(
                path,
                AbilityEdits.AddArrival(ability, index, _addArrivalKind),
                $"add a {_addArrivalKind} arrival effect to {path}");
        }
        ImGui.Separator();
    }

    /// <summary>
    /// Draws the dash's path: own range from the cast, a tick where the glide
    /// ends (reach minus the stop distance), the landing, and the arrival
    /// range's edges. Scaled to the dash's own distance.
    /// </summary>
    private static void MovePreview(AbilityEffectDto move, float minRange, float range, float reach)
    {
        // Dummy reserves the 260 by 44 area in the layout so the next widgets start below it; all
        // drawing uses the cursor position saved before that call.
        Vector2 origin = ImGui.GetCursorScreenPos();
        ImGui.Dummy(new Vector2(260, 44));
        ImDrawListPtr draw = ImGui.GetWindowDrawList();
        uint background = ImGui.GetColorU32(new Vector4(0.1f, 0.1f, 0.12f, 1f));
        uint dash = ImGui.GetColorU32(new Vector4(1f, 0.7f, 0.3f, 1f));
        uint edge = ImGui.GetColorU32(new Vector4(1f, 1f, 1f, 0.35f));
        uint start = ImGui.GetColorU32(new Vector4(0.4f, 0.7f, 1f, 1f));
        uint land = ImGui.GetColorU32(new Vector4(1f, 0.4f, 0.35f, 1f));
        draw.AddRectFilled(origin, origin + new Vector2(260, 44), background);
        // A non-finite or non-positive maximum distance falls back to 1 so the scale below stays
        // finite.
        float distance = float.IsFinite(move.MaxDistance) && move.MaxDistance > 0f ? move.MaxDistance : 1f;
        // The whole dash is mapped onto 240 pixels; for a 12 m dash that is 20 pixels per metre.
        float scale = 240f / distance;
        float y = origin.Y + 26.4f;
        Vector2 left = new(origin.X + 10f, y);
        Vector2 right = left + new Vector2(distance * scale, 0f);
        // With StopAtReach the glide stops at 98% of reach, otherwise at StopDistance clamped to
        // zero. For example, reach 2 gives stop 1.96, which at 20 pixels per metre puts the
        // landing tick 39.2 pixels left of the right end.
        float stop = move.StopAtReach ? reach * 0.98f : Math.Max(0f, move.StopDistance);
        // Clamping stop to the distance keeps the landing tick from passing left of the start
        // point.
        Vector2 landing = right - new Vector2(Math.Min(stop, distance) * scale, 0f);
        // The minimum-range tick is drawn only when it falls strictly inside the dash.
        if (minRange > 0f && minRange < distance)
        {
            float x = left.X + minRange * scale;
            draw.AddLine(new Vector2(x, y - 10), new Vector2(x, y + 10), edge, 1f);
        }
        draw.AddLine(left, landing, dash, 3f);
        draw.AddLine(landing, right, edge, 1f);
        draw.AddCircleFilled(left, 4f, start);
        draw.AddCircleFilled(right, 4f, land);
        draw.AddLine(new Vector2(landing.X, y - 6), new Vector2(landing.X, y + 6), dash, 2f);
        // Ticks are counted for the glide length only (distance minus stop, never below zero), and
        // the label divides them by 20 to print seconds; for example, 30 ticks prints 1.50 s.
        int ticks = AbilityEdits.DashTicks(Math.Max(0f, distance - stop), move.Speed);
        // Without a positive speed the label asks for one instead of printing a timing.
        string timing = move.Speed > 0f
            ? $"{distance.ToString("0.#", CultureInfo.InvariantCulture)} m in " +
              $"{(ticks / 20.0).ToString("0.00", CultureInfo.InvariantCulture)} s " +
              $"(range {(minRange > 0f ? $"{minRange:0.#}-" : string.Empty)}{range.ToString("0.#", CultureInfo.InvariantCulture)} m)"
            : "set a speed";
        draw.AddText(origin + new Vector2(4f, 2f), dash, timing);
    }

    /// <summary>
    /// Draws the area around the cast: the radius band at the shape's place
    /// (around the caster, a cone along its facing, or around the target),
    /// scaled to the effect's own radius.
    /// </summary>
    private static void AreaPreview(AbilityEffectDto area, float range)
    {
        Vector2 origin = ImGui.GetCursorScreenPos();
        ImGui.Dummy(new Vector2(140, 140));
        ImDrawListPtr draw = ImGui.GetWindowDrawList();
        uint background = ImGui.GetColorU32(new Vector4(0.1f, 0.1f, 0.12f, 1f));
        uint blast = ImGui.GetColorU32(new Vector4(1f, 0.6f, 0.2f, 0.3f));
        uint edge = ImGui.GetColorU32(new Vector4(1f, 0.7f, 0.3f, 1f));
        uint caster = ImGui.GetColorU32(new Vector4(0.4f, 0.7f, 1f, 1f));
        uint target = ImGui.GetColorU32(new Vector4(1f, 0.4f, 0.35f, 1f));
        draw.AddRectFilled(origin, origin + new Vector2(140, 140), background);
        // A non-positive or non-finite radius falls back to 1 so the scales below stay finite.
        float radius = area.Radius > 0f && float.IsFinite(area.Radius) ? area.Radius : 1f;

        Vector2 center;
        if (area.Shape == "circleAtTarget")
        {
            // Caster bottom centre, the target up the forward axis; all on screen.
            float cast = float.IsFinite(range) ? Math.Max(0f, range) : 0f;
            // The scale is the smaller of two fits: cast range plus radius into 124 pixels, and
            // the radius into 62 pixels. For range 30 and radius 5 that is min(3.54, 12.4) = 3.54,
            // so the target sits about 106 pixels above the caster and the circle's radius is
            // about 17.7 pixels.
            float scale = Math.Min(124f / (cast + radius), 62f / radius);
            center = origin + new Vector2(70f, 132f);
            Vector2 aim = center - new Vector2(0f, cast * scale);
            draw.AddCircleFilled(aim, radius * scale, blast, 48);
            draw.AddCircle(aim, radius * scale, edge, 48, 1.5f);
            draw.AddCircleFilled(aim, 4f, target);
        }
        else
        {
            // Shapes centred on the caster simply scale the radius to 62 pixels, half the inner
            // width.
            float scale = 62f / radius;
            center = origin + new Vector2(70f, 70f);
            if (area.Shape == "frontCone")
            {
                // The angle is clamped to 1 to 180 degrees and halved while being converted to
                // radians; 90 degrees gives a quarter-pi on each side of forward.
                float half = Math.Clamp(area.Angle, 1, 180) * MathF.PI / 360f;
                // ImGui clears the path after a fill or a stroke, so the wedge is built twice:
                // once to fill it and once to outline it.
                for (int pass = 0; pass < 2; pass++)
                {
                    draw.PathLineTo(center);
                    // Screen space: north (the caster's forward) is up.
                    draw.PathArcTo(center, radius * scale, -MathF.PI / 2f - half, -MathF.PI / 2f + half, 32);
                    if (pass == 0)
                    {
                        draw.PathFillConvex(blast);
                    }
                    else
                    {
                        draw.PathStroke(edge, ImDrawFlags.Closed, 1.5f);
                    }
                }
            }
            else if (area.Shape == "circleAroundCaster")
            {
                draw.AddCircleFilled(center, radius * scale, blast, 48);
                draw.AddCircle(center, radius * scale, edge, 48, 1.5f);
            }
        }
        // The short line from the caster points up, the forward direction used by the cone.
        draw.AddLine(center, center - new Vector2(0f, 12f), caster, 2f);
        draw.AddCircleFilled(center, 4f, caster);
        string text = AbilityValidator.Shapes.Contains(area.Shape)
            ? $"r {area.Radius.ToString("0.#", CultureInfo.InvariantCulture)} m"
            : "pick a shape";
        draw.AddText(origin + new Vector2(4f, 2f), edge, text);
    }

    /// <summary>
    /// Creates an ability from the trimmed id and the typed name, copying copyOf when it is given.
    /// A null message means success, and only then does the form switch to the new id and clear the
    /// inputs; a failed attempt keeps what was typed.
    /// </summary>
    private void CreateAbility(AbilityDto? copyOf)
    {
        string newId = _newAbilityId.Trim();
        _newAbilityMessage = Content.CreateAbility(newId, _newAbilityName, copyOf);
        if (_newAbilityMessage is null)
        {
            _formAbilityId = newId;
            _newAbilityId = string.Empty;
            _newAbilityName = string.Empty;
        }
    }

    /// <summary>
    /// The Weariness form, or the Create button when the file does not exist.
    /// </summary>
    private void RulesForm()
    {
        ImGui.SeparatorText("Weariness: healing received shrinks the longer a duel's fight lasts");
        // The positional pattern deconstructs the Weariness entry; the form is shown only when
        // both the path and the DTO are non-null, otherwise the create branch runs.
        if (Content.Session.Weariness is var (path, dto) && path is not null && dto is not null)
        {
            Widgets.TextDisabled(path + (Content.Session.IsUnsaved(path) ? "  (unsaved)" : string.Empty));
            Form(path, dto, ContentForms.Weariness);
            if (Widgets.Button("Remove Weariness"))
            {
                _rulesMessage = Content.RemoveWeariness();
            }
        }
        else
        {
            Widgets.TextDisabled("No Weariness: duels heal at full strength however long they last.");
            if (Widgets.Button($"Create {ContentForms.WearinessPath}"))
            {
                _rulesMessage = Content.CreateWeariness();
            }
        }
        // The message survives across frames in a field and stays on screen until the next remove
        // or create call replaces it; a null result hides it.
        if (_rulesMessage is not null)
        {
            Widgets.TextColored(Error, _rulesMessage);
        }
    }

    /// <summary>
    /// The talent-tree form: one tree at a time with its version rule, its paths
    /// and each path's talents, plus the button that opens a tree for a class
    /// (ADR-0039).
    /// </summary>
    private void TalentForm()
    {
        IReadOnlyList<(string Path, TalentTreeDto Dto)> trees = Content.Session.TalentTrees;
        if (trees.Count == 0)
        {
            Widgets.Text("No talent trees yet.");
        }
        else
        {
            // When the selected tree id matches no tree (first use or after a removal), the first
            // tree is selected and the path index reset, so the lookup by id further down always
            // finds a match.
            if (!trees.Any(t => t.Dto.Id == _formTreeId))
            {
                _formTreeId = trees[0].Dto.Id;
                _formPathIndex = 0;
            }
            ImGui.SetNextItemWidth(220);
            if (ImGui.BeginCombo("Tree##talents", _formTreeId))
            {
                foreach ((string _, TalentTreeDto option) in trees)
                {
                    if (Widgets.Selectable(option.Id, option.Id == _formTreeId))
                    {
                        _formTreeId = option.Id;
                        _formPathIndex = 0;
                    }
                }
                ImGui.EndCombo();
            }

            (string path, TalentTreeDto tree) = trees.First(t => t.Dto.Id == _formTreeId);
            // SavedTree has just asked whether the file is unsaved, so the label reads its answer.
            TalentTreeDto? saved = SavedTree(path);
            Widgets.TextDisabled(path + (_savedTree.Unsaved ? "  (unsaved)" : string.Empty));

            // The version rule on the read-only tick box, so the author sees it
            // move without being asked to make it.
            bool bump = TalentEdits.NeedsNewVersion(saved, tree);
            // The tick box is disabled, so the value written back through ref is thrown away; it
            // only displays what NeedsNewVersion computes each frame.
            Widgets.BeginDisabled(true);
            Widgets.Checkbox("Raise the tree version (free talent reset at next login)", ref bump);
            Widgets.EndDisabled();
            Tooltip(
                "Ticked by itself once anything but a name or description differs from the file on disk: " +
                "saved talents may no longer fit, so every character of the class gets its points back for " +
                "free at next login (ADR-0039).");
            // A null disk copy means the tree has never been saved, so no on-disk version is
            // shown.
            Widgets.TextDisabled(
                saved is null
                    ? $"Version {tree.Version} (a new tree)"
                    : $"Version {tree.Version} (on disk: {saved.Version})");

            TalentPaths(path, tree);

            // Only problems reported for this tree's file are listed under it.
            foreach (ContentIssue problem in Content.Problems.Where(p => p.RelativePath == path))
            {
                Widgets.TextColored(Error, problem.Message);
            }
            // Removal takes two steps: the first click stores the tree id, and later frames show
            // the prompt while that id matches. Yes removes the tree and clears the flag, No only
            // clears it, and switching to another tree hides the prompt because the ids differ.
            if (_confirmRemoveTree == tree.Id)
            {
                Widgets.TextColored(
                    Warning,
                    $"Remove the {tree.Id} tree? Its characters get every talent point back at next login.");
                if (Widgets.Button("Yes, remove it"))
                {
                    _talentsMessage = Content.RemoveTalentTree(tree.Id);
                    _confirmRemoveTree = null;
                }
                ImGui.SameLine();
                if (Widgets.Button("No##removetree"))
                {
                    _confirmRemoveTree = null;
                }
            }
            else if (Widgets.Button($"Remove the {tree.Id} tree"))
            {
                _confirmRemoveTree = tree.Id;
            }
        }

        ImGui.SeparatorText("New tree");
        // A class needs a tree when no tree carries its id, so tree ids and class ids are compared
        // directly.
        var needing = Content.Session.Classes.Select(c => c.Class.Id)
            .Where(id => !trees.Any(t => t.Dto.Id == id))
            .ToArray();
        if (needing.Length == 0)
        {
            Widgets.TextDisabled("Every class has a tree.");
        }
        else
        {
            // A stale or empty choice is replaced by the first class still without a tree.
            if (!needing.Contains(_newTreeClassId))
            {
                _newTreeClassId = needing[0];
            }
            // The dropdown only offers classes without a tree.
            if (ChoiceWidget("Class##newtree", _newTreeClassId, needing) is string chosen)
            {
                _newTreeClassId = chosen;
            }
            if (Widgets.Button("New tree"))
            {
                // On success the form selects the new tree by the class id it was created for.
                _talentsMessage = Content.CreateTalentTree(_newTreeClassId);
                if (_talentsMessage is null)
                {
                    _formTreeId = _newTreeClassId;
                    _formPathIndex = 0;
                }
            }
        }
        if (_talentsMessage is not null)
        {
            Widgets.TextColored(Error, _talentsMessage);
        }
    }

    /// <summary>A tree's file on disk as last read, cached per path, session version and unsaved state.</summary>
    private TalentTreeDto? SavedTree(string path)
    {
        // The disk copy is reread only when the path, the session version or the unsaved state
        // changes, not on every frame. A save leaves the version alone but clears the unsaved state.
        bool unsaved = Content.Session.IsUnsaved(path);
        // Saved may return null, and that null is cached too, so a tree with no disk copy is not
        // reread every frame either.
        if (_savedTree.Path != path || _savedTree.Version != Content.Session.Version || _savedTree.Unsaved != unsaved)
        {
            _savedTree = (path, Content.Session.Version, unsaved, Content.Session.Saved<TalentTreeDto>(path));
        }
        return _savedTree.Saved;
    }

    /// <summary>
    /// The version rule applied to one edited copy, so a field change made here
    /// shows its tick the moment it lands.
    /// </summary>
    private TalentTreeDto Ruled(string path, TalentTreeDto draft) =>
        TalentEdits.FollowVersionRule(SavedTree(path), draft);

    /// <summary>
    /// Draws one tree's path selector, the selected path's fields and its move and remove buttons,
    /// then that path's talents.
    /// </summary>
    private void TalentPaths(string path, TalentTreeDto tree)
    {
        ImGui.SeparatorText("Paths");
        for (int i = 0; i < tree.Paths.Count; i++)
        {
            if (i > 0)
            {
                ImGui.SameLine();
            }
            // The suffix after ## makes each selectable unique even when two paths share a name.
            if (Widgets.Selectable($"{tree.Paths[i].Name}##path{i}", i == _formPathIndex, size: new Vector2(110, 0)))
            {
                _formPathIndex = i;
            }
        }
        if (Widgets.Button("Add path"))
        {
            Content.EditTalentTree(path, TalentEdits.AddPath(tree, Content.TalentIds()), $"add a path to {path}");
            // The tree here is still this frame's copy, so its old count is the index the new path
            // will have once the edit lands; the clamp below handles any frame in which it is not
            // there yet.
            _formPathIndex = tree.Paths.Count;
        }
        if (tree.Paths.Count == 0)
        {
            return;
        }
        // The index can be stale after a removal, a tree switch or an add, so it is clamped first;
        // with 3 paths an index of 5 becomes 2.
        _formPathIndex = Math.Clamp(_formPathIndex, 0, tree.Paths.Count - 1);
        int index = _formPathIndex;
        TalentPathDto talentPath = tree.Paths[index];
        string what = $"path '{talentPath.Id}'";

        // Field changes pass the edited tree through Ruled, so the version rule is applied against
        // the disk copy before the tree is stored.
        Fields(path, $"{path}#path{index}", talentPath, TalentEdits.PathFields, changed => Ruled(path, TalentEdits.SetPath(tree, index, changed)), what);
        Widgets.BeginDisabled(index == 0);
        if (Widgets.Button("Move path left"))
        {
            Content.EditTalentTree(path, TalentEdits.MovePath(tree, index, -1), $"move path {talentPath.Id} left in {path}");
            // The selection follows the moved path so the same path stays open.
            _formPathIndex--;
        }
        Widgets.EndDisabled();
        ImGui.SameLine();
        Widgets.BeginDisabled(index == tree.Paths.Count - 1);
        if (Widgets.Button("Move path right"))
        {
            Content.EditTalentTree(path, TalentEdits.MovePath(tree, index, 1), $"move path {talentPath.Id} right in {path}");
            _formPathIndex++;
        }
        Widgets.EndDisabled();
        ImGui.SameLine();
        if (Widgets.Button($"Remove path {talentPath.Id}"))
        {
            Content.EditTalentTree(path, TalentEdits.RemovePath(tree, index), $"remove path {talentPath.Id} from {path}");
            // Returning skips drawing the talents of the path just removed from this frame's copy;
            // on the next frame the clamp repairs the index.
            return;
        }

        PathTalents(path, tree, index);
    }

    /// <summary>
    /// Lists one path's talents as selectable rows, adds talents, and opens the details of the
    /// talent whose id matches the selection.
    /// </summary>
    private void PathTalents(string path, TalentTreeDto tree, int pathIndex)
    {
        TalentPathDto palettePath = tree.Paths[pathIndex];
        ImGui.SeparatorText($"Talents of {palettePath.Name}");
        for (int i = 0; i < palettePath.Talents.Count; i++)
        {
            TalentDto talent = palettePath.Talents[i];
            // Each row shows tier, name, id, rank count and kind, and appends the unlock text only
            // when it is set.
            string row = $"Tier {talent.Tier}  {talent.Name} ({talent.Id})  x{talent.Ranks}  " +
                         $"{TalentEdits.KindOf(talent)}{(talent.Unlocks is null ? string.Empty : $" {talent.Unlocks}")}";
            // The selection is stored by talent id rather than by row index, so it is not tied to
            // a talent's position in the list.
            if (Widgets.Selectable($"{row}##talent{i}", talent.Id == _formTalentId))
            {
                _formTalentId = talent.Id;
            }
        }
        if (Widgets.Button("Add talent"))
        {
            TalentTreeDto edited = TalentEdits.AddTalent(tree, pathIndex, Content.TalentIds());
            Content.EditTalentTree(path, edited, $"add a talent to path {palettePath.Id} in {path}");
            // After adding, the last talent of the edited path in the new copy becomes the
            // selection.
            _formTalentId = edited.Paths[pathIndex].Talents[^1].Id;
        }

        // Scanning the whole list means that if two talents share the id, the last match wins;
        // when the selected id belongs to another path, nothing is found and no details are drawn.
        int selected = -1;
        for (int i = 0; i < palettePath.Talents.Count; i++)
        {
            if (palettePath.Talents[i].Id == _formTalentId)
            {
                selected = i;
            }
        }
        if (selected < 0)
        {
            return;
        }
        TalentDetails(path, tree, pathIndex, selected);
    }
}
