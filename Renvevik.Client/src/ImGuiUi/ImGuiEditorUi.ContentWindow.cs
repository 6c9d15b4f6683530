/*
 * Draws the editor's detail and Content panes with ImGui: rows for a selected prop, which edit its
 * transform, the simulation's live numbers for a selected entity, and the tabbed Content window
 * holding one form per content kind. Every change goes through Content.Edit or Content.EditZone
 * with a short description of the change. ShowContentTab only records a pending tab in _showTab
 * and an entry id in that tab's selection field. On the next ContentWindow render, TabItem forces
 * that tab open and ContentWindow then clears _showTab. Each form keeps its selection field on an
 * entry that still exists and falls back to the first entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using ImGuiNET;
using Renvevik.Client.Editor;
using Renvevik.Content.Editing;
using Renvevik.Content.Typed;
using Renvevik.Sim;
using Renvevik.WorldApi;

namespace Renvevik.Client.ImGuiUi;

/// <summary>
/// The editor's ImGui window, at the design's "technician's tool" density: here the developer tunes
/// content and reads the simulation's exact numbers (health, XP, hit odds, the sums behind a mob's
/// damage), everything the player's panes hide. Widgets live in Widgets.cs.
/// </summary>
internal sealed partial class ImGuiEditorUi : IEditorUi, IDisposable
{
    /// <summary>The prop's rows (read-only: props are content, placed and moved here).</summary>
    private void PropRows(PropPlacementDto prop)
    {
        Widgets.Text("Prop (content, visual only)");

        if (ImGui.BeginTable("prop", 2, PropertyTable))
        {
            Row("Id", prop.Id);
            Row("Kind", prop.Prop);
            ImGui.EndTable();
        }

        // Copy the id into a local so the edit lambdas below use it when a field changes, after
        // this method has returned.
        var id = prop.Id;
        // The label says X, Z, so the point's second component carries the world Z coordinate and
        // is passed on as p.Y.
        PointField("props", "Position X, Z", prop.Position,
            p => Content.EditZone(z => ZoneEdits.MovePlacement(z, id, p.X, p.Y), "move " + id));
        // The widget id includes the prop id, so props do not share field state. SetPropTransform
        // takes rotation and scale together, so each of the two edits passes the other value as it
        // was read this frame.
        FloatField(id + "#rot", "props", "Rotation (deg)", prop.RotationDeg, 0f, 359f,
            v => Content.EditZone(z => ZoneEdits.SetPropTransform(z, id, v, prop.Scale), "rotate " + id));
        FloatField(id + "#scale", "props", "Scale", prop.Scale, 0.1f, 10f,
            v => Content.EditZone(z => ZoneEdits.SetPropTransform(z, id, prop.RotationDeg, v), "scale " + id));
        // The height offset range is symmetric, from -5 to +5 metres.
        const float heightRange = 5f;
        FloatField(id + "#height", "props", "Height offset (m)", prop.HeightOffset, -heightRange, heightRange,
            v => Content.EditZone(z => ZoneEdits.SetPropHeightOffset(z, id, v), "raise/sink " + id));

        // Delete acts on the editor's current selection, not on the prop argument directly.
        if (Widgets.Button("Delete (Del)"))
        {
            _editor.DeleteSelected();
        }
    }

    /// <summary>The simulation's own numbers for a mob's world entity or the player's.</summary>
    private static void EntityRows(EntityDetails details)
    {
        var state = details.State;
        // The title is the mob's name and id when a mob definition is attached, otherwise
        // "Player".
        Widgets.Text(details.Mob != null ? details.Mob.Name + " (mob '" + details.Mob.Id + "')" : "Player");

        if (ImGui.BeginTable("entity", 2, PropertyTable))
        {
            Row("Entity id", state.Id.ToString(CultureInfo.InvariantCulture));

            // Players also show the XP earned into the current level. Mobs show the level alone.
            Row("Level", state.Kind == EntityKind.Player
                ? $"{state.Level} ({state.Xp} XP into it)"
                : state.Level.ToString(CultureInfo.InvariantCulture));

            // A dead entity reads, for example, "0 / 120  DEAD".
            Row("Health", $"{state.Health} / {state.MaxHealth}{(state.IsDead ? "  DEAD" : string.Empty)}");

            if (state.IsDead)
            {
                // The respawn countdown is shown only while the entity is dead.
                Row("Respawn in", Ticks(state.RespawnTicksLeft));
            }

            Row("Position", Vec(state.Position));
            Row("Velocity", Vec(state.Velocity));
            // Facing is converted to degrees and printed with no decimals, for example "90 deg".
            Row("Facing", ToDegrees(state.Facing).ToString("F0", CultureInfo.InvariantCulture) + " deg");
            Row("On ground", state.IsGrounded ? "yes" : "no");
            // A TargetId of 0 means the entity has no target.
            Row("Target", state.TargetId != 0 ? state.TargetId.ToString(CultureInfo.InvariantCulture) : "none");
            Row("Swing ready in", Ticks(state.SwingTicksLeft));

            // Mobs get the tunables from their definition. The player branch shows combat flags
            // and the respawn home instead.
            if (details.Mob is { } mob)
            {
                Row("State", state.MobState.ToString());
                Row("Home", Vec(state.Home));
                // A null SpawnIndex means the mob was spawned by a command rather than at a spawn
                // point.
                Row("Spawn point", details.SpawnIndex is { } index ? $"#{index}" : "none (spawned by command)");
                // The "0.#" format drops a zero tenth, so 12.0 prints as "12" and 12.5 prints as
                // "12.5".
                Row("Aggro radius", mob.AggroRadius.ToString("0.#", CultureInfo.InvariantCulture) + " m (red)");
                Row("Leash", mob.LeashDistance.ToString("0.#", CultureInfo.InvariantCulture) + " m from home (yellow)");
                Row("Speed", mob.MoveSpeed.ToString("0.#", CultureInfo.InvariantCulture) + " m/s");
                Row("Reach", mob.Combat.AttackRange.ToString("0.#", CultureInfo.InvariantCulture) + " m");
                // Reads, for example, "4-7 every " followed by the swing timer formatted by Ticks.
                Row("Damage", $"{mob.Combat.DamageMin}-{mob.Combat.DamageMax} every {Ticks(mob.Combat.SwingTimerTicks)}");
                Row("XP (same level)", mob.XpBase.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                Row("Auto-attack", state.AutoAttacking ? "on" : "off");
                Row("In combat", state.InCombat ? "yes (no regeneration)" : "no");
                Row("Home (respawn)", Vec(state.Home));
            }

            ImGui.EndTable();
        }

        if (details.Mob != null)
        {
            Widgets.TextDisabled("Edit its kind in Content > Mobs.");
        }
    }

    /// <summary>The Content editor window: the mob and player tunables, each selectable and saveable.</summary>
    private void ContentWindow()
    {
        // Low, along the right edge, so a mob or prop's entries above read.
        ImGui.SetNextWindowPos(new Vector2(ImGui.GetIO().DisplaySize.X - 400f, 420f), ImGuiCond.FirstUseEver);
        // With FirstUseEver, the position and size apply only on first use, so later moves and
        // resizes by the user stay in effect.
        ImGui.SetNextWindowSize(new Vector2(390f, 440f), ImGuiCond.FirstUseEver);
        Widgets.Begin("Content");

        // Each form is drawn only while its tab is open, and EndTabItem is called only when
        // TabItem returned true, as ImGui requires.
        if (ImGui.BeginTabBar("contentTabs"))
        {
            if (TabItem("Mobs"))
            {
                MobForm();
                ImGui.EndTabItem();
            }

            if (TabItem("Player"))
            {
                var player = Content.Session.PlayerDefaults;
                Widgets.TextDisabled(player.Path);
                Form(player.Path, player.Player, ContentForms.PlayerDefaults);
                ImGui.EndTabItem();
            }

            if (TabItem("Zone"))
            {
                Widgets.TextDisabled(Content.ZonePath);
                Form(Content.ZonePath, Content.Zone, ContentForms.Zone);
                ImGui.EndTabItem();
            }

            if (TabItem("Classes"))
            {
                ClassForm();
                ImGui.EndTabItem();
            }

            if (TabItem("Progression"))
            {
                ProgressionForm();
                ImGui.EndTabItem();
            }

            if (TabItem("Abilities"))
            {
                AbilityForm();
                ImGui.EndTabItem();
            }

            if (TabItem("Items"))
            {
                ItemForm();
                ImGui.EndTabItem();
            }

            if (TabItem("Loot"))
            {
                LootForm();
                ImGui.EndTabItem();
            }

            if (TabItem("NPCs"))
            {
                NpcForm();
                ImGui.EndTabItem();
            }

            if (TabItem("Vendors"))
            {
                VendorForm();
                ImGui.EndTabItem();
            }

            if (TabItem("Quests"))
            {
                QuestForm();
                ImGui.EndTabItem();
            }

            if (TabItem("Talents"))
            {
                TalentForm();
                ImGui.EndTabItem();
            }

            if (TabItem("Factions"))
            {
                FactionForm();
                ImGui.EndTabItem();
            }

            if (TabItem("Companions"))
            {
                CompanionForm();
                ImGui.EndTabItem();
            }

            if (TabItem("Rules"))
            {
                RulesForm();
                ImGui.EndTabItem();
            }

            ImGui.EndTabBar();
        }

        // Clearing happens after the whole tab bar, so the forced selection lasts exactly one
        // render. If _showTab stayed set, the tab would be reselected every frame and the user
        // could not switch away from it.
        _showTab = null;
        ImGui.End();
    }

    /// <summary>Switch the Content window to a tab (and pick one of its entries); takes effect next render.</summary>
    public void ShowContentTab(string tab, string? entryId = null)
    {
        // The pending tab is read by TabItem during the next ContentWindow render.
        _showTab = tab;

        if (entryId != null)
        {
            // Tabs without an entry selection (Player, Zone, Progression, Rules) ignore entryId,
            // as do unknown tabs. Talents goes through ShowTalent instead of a plain field. An id
            // that does not exist is replaced by the form's first entry when the form next draws.
            switch (tab)
            {
                case "Mobs":
                    _formMobId = entryId;
                    break;

                case "Classes":
                    _formClassId = entryId;
                    break;

                case "Abilities":
                    _formAbilityId = entryId;
                    break;

                case "Items":
                    _formItemId = entryId;
                    break;

                case "Loot":
                    _formLootId = entryId;
                    break;

                case "NPCs":
                    _formNpcId = entryId;
                    break;

                case "Vendors":
                    _formVendorId = entryId;
                    break;

                case "Quests":
                    _formQuestId = entryId;
                    break;

                case "Talents":
                    ShowTalent(entryId);
                    break;

                case "Factions":
                    _formFactionId = entryId;
                    break;

                case "Companions":
                    _formCompanionId = entryId;
                    break;
            }
        }
    }

    /// <summary>A tab item, focused the render after ShowContentTab (ImGui marks the one tab adopted once).</summary>
    private bool TabItem(string label)
        => _showTab == label ? BeginSelectedTabItem(label) : ImGui.BeginTabItem(label);

    /// <summary>
    /// Calls the native igBeginTabItem directly so it can pass the SetSelected flag. The null
    /// second argument gives the tab no close button.
    /// </summary>
    private static unsafe bool BeginSelectedTabItem(string label)
    {
        // The native call expects a zero-terminated UTF-8 string. The extra byte stays zero
        // because a new array is zero-filled.
        var bytes = new byte[System.Text.Encoding.UTF8.GetByteCount(label) + 1];
        System.Text.Encoding.UTF8.GetBytes(label.AsSpan(), bytes);

        // fixed pins the array, so the garbage collector cannot move it while the native call
        // reads the pointer.
        fixed (byte* labelPtr = bytes)
        {
            // A nonzero result means the tab is open, and the caller must then call EndTabItem.
            return ImGuiNative.igBeginTabItem(labelPtr, null, ImGuiTabItemFlags.SetSelected) != 0;
        }
    }

    /// <summary>All the mob kinds and their tunables: a picker, the selected mob's rows, and New/Duplicate.</summary>
    private void MobForm()
    {
        var mobs = Content.Session.Mobs;

        // With no mobs, only a message is shown, but the New mob kind section below still draws.
        if (mobs.Count == 0)
        {
            Widgets.Text("No mobs yet.");
        }
        else
        {
            // Keep the selection on a mob that still exists (after duplicate-save and reloads).
            if (mobs.All(m => m.Mob.Id != _formMobId))
            {
                // Falls back to the first mob, for example after a reload removes the selected
                // one.
                _formMobId = mobs[0].Mob.Id;
            }

            MobCombo("Mob##form", () => _formMobId, id => _formMobId = id);
            // First cannot throw here, because the selection was just forced onto an existing mob.
            var (path, mob) = mobs.First(m => m.Mob.Id == _formMobId);
            // Adds an "(unsaved)" marker when the session holds changes to this file that have not
            // been written.
            Widgets.TextDisabled(path + (Content.Session.IsUnsaved(path) ? "  (unsaved)" : string.Empty));

            Form(path, mob, ContentForms.Mob);
            // The faction field is a separate form built from the current list of faction ids.
            Form(path, mob, [FactionEdits.MobField(FactionIds())]);
            MobLootTable(path, mob);
            MobAbilities(path, mob);

            // SuggestFromLevel builds the edit from the mob's level and the live progression data,
            // and Content.Edit applies it with a description.
            if (Widgets.Button("Suggest from level"))
            {
                Content.Edit(path, ContentForms.SuggestFromLevel(mob, Content.Session.Progression.Progression),
                    $"suggest numbers for level {mob.Level} in {path}");
            }

            Tooltip("Fills health, damage and XP from the mob guideline for this level (Progression: health base + " +
                "per level x level, an average hit per 2 s; above the \"Later mob guideline\" level each level adds " +
                "the later numbers, so the mob assumes the gear players wear by then). Change them as you like.");
        }

        ImGui.SeparatorText("New mob kind");
        ImGui.SetNextItemWidth(160);
        // The new id is limited to 48 characters.
        Widgets.InputText("Id##newmob", ref _newMobId, 48);
        Tooltip("Lowercase snake_case, e.g. marsh_biter. Saved as content/mobs/<id>.json. Can't be changed later in the editor.");
        ImGui.SetNextItemWidth(160);
        Widgets.InputText("Name##newmob", ref _newMobName, 64);

        if (Widgets.Button("New"))
        {
            // Passing null creates a blank mob, while Duplicate passes the selected mob to copy.
            CreateMob(copyOf: null);
        }

        ImGui.SameLine();
        // Duplicate is disabled with no mobs, since there would be nothing to copy.
        Widgets.BeginDisabled(mobs.Count == 0);

        if (Widgets.Button("Duplicate " + _formMobId))
        {
            CreateMob(mobs.FirstOrDefault(m => m.Mob.Id == _formMobId).Mob);
        }

        Widgets.EndDisabled();

        // A non-null message is the error from the last create attempt.
        if (_newMobMessage != null)
        {
            Widgets.TextColored(Error, _newMobMessage);
        }
    }
    /// <summary>All the classes and their parts: a picker, the selected class's rows and per-level tables, the add lists, and New.</summary>
    private void ClassForm()
    {
        var classes = Content.Session.Classes;

        // With no classes, only the New class form is drawn, and the method returns early.
        if (classes.Count == 0)
        {
            Widgets.Text("No classes.");
            NewClass(classes);
            return;
        }

        // Same fallback as the mob form: keep the selection on a class that still exists.
        if (classes.All(c => c.Class.Id != _formClassId))
        {
            _formClassId = classes[0].Class.Id;
        }

        ImGui.SetNextItemWidth(170);

        // The combo's closed preview shows the selected id, while its entries show the name with
        // the id.
        if (ImGui.BeginCombo("Class##form", _formClassId))
        {
            foreach (var (_, cls) in classes)
            {
                if (Widgets.Selectable(cls.Name + " (" + cls.Id + ")", cls.Id == _formClassId))
                {
                    _formClassId = cls.Id;
                }
            }

            ImGui.EndCombo();
        }

        // First is safe, because the selection was forced onto an existing class above.
        var (path, dto) = classes.First(c => c.Class.Id == _formClassId);
        Widgets.TextDisabled(path + (Content.Session.IsUnsaved(path) ? "  (unsaved)" : string.Empty));
        Form(path, dto, ContentForms.Class);

        // The per-level preview uses the simulation's rule, read live from Progression.json.
        var progression = TryProgression();
        // Builds the simulation's ClassDef from the document, so the preview uses the same StatsAt
        // rule as the game. The later-level gain is set only when the document defines one.
        var def = new ClassDef(
            dto.Id, dto.Name,
            new StatBlock(dto.BaseStats.Brawn, dto.BaseStats.Grace, dto.BaseStats.Heart, dto.BaseStats.Wits),
            new StatBlock(dto.GainTenthsPerLevel.Brawn, dto.GainTenthsPerLevel.Grace, dto.GainTenthsPerLevel.Heart, dto.GainTenthsPerLevel.Wits))
        {
            LaterGain = dto.LaterGain is { } later
                ? new LaterGainDef(
                    later.FromLevel,
                    new StatBlock(
                        later.GainTenthsPerLevel.Brawn, later.GainTenthsPerLevel.Grace,
                        later.GainTenthsPerLevel.Heart, later.GainTenthsPerLevel.Wits))
                : null,
        };

        // The table is skipped when TryProgression returns null.
        if (progression != null && ImGui.BeginTable("classLevels", 6, PropertyTable))
        {
            foreach (var column in new[] { "Level", "Brawn", "Grace", "Heart", "Wits", "Health" })
            {
                ImGui.TableSetupColumn(column);
            }

            ImGui.TableHeadersRow();

            // The sample levels are 1, 10, 20, 30 and the maximum. Distinct drops a repeat and
            // Where drops levels above the maximum, so with a maximum of 20 the rows are 1, 10 and
            // 20.
            foreach (var level in new[] { 1, 10, 20, 30, progression.MaxLevel }.Distinct().Where(l => l <= progression.MaxLevel))
            {
                var stats = def.StatsAt(level);
                ImGui.TableNextRow();

                // The health column comes from progression's stat rule applied to that level's
                // stats.
                foreach (var value in new[] { level, stats.Brawn, stats.Grace, stats.Heart, stats.Wits, progression.Stats.MaxHealth(stats) })
                {
                    ImGui.TableNextColumn();
                    ImGui.TextUnformatted(value.ToString(CultureInfo.InvariantCulture));
                }
            }

            ImGui.EndTable();
        }

        // The ability list and the starter kit come after the stat preview, and the New class form
        // comes last.
        ClassAbilityList(path, dto);
        StartingItemList(path, dto);

        NewClass(classes);
    }

    /// <summary>The "New class" form: a fresh class file (then duplicate the rest among the list's buttons above).</summary>
    private void NewClass(IReadOnlyList<(string Path, ClassDto Document)> classes)
    {
        ImGui.SeparatorText("New class");
        ImGui.SetNextItemWidth(160);
        Widgets.InputText("Id##newclass", ref _newClassId, 48);
        Tooltip("Lowercase snake_case, e.g. vowblade. Saved as content/classes/<id>.json. Can't be changed " +
            "later in the editor. Give it a trainer (NPCs) and a talent tree (Talents).");
        ImGui.SetNextItemWidth(160);
        Widgets.InputText("Name##newclass", ref _newClassName, 64);

        // The "##class" suffix keeps the visible label "New" while giving the button its own ImGui
        // id.
        if (Widgets.Button("New##class"))
        {
            CreateClass(copyOf: null);
        }

        ImGui.SameLine();
        Widgets.BeginDisabled(classes.Count == 0);

        if (Widgets.Button("Duplicate " + _formClassId + "##class"))
        {
            // Duplicate copies the currently selected class document.
            CreateClass(classes.FirstOrDefault(c => c.Document.Id == _formClassId).Document);
        }

        Widgets.EndDisabled();

        if (_newClassMessage != null)
        {
            Widgets.TextColored(Error, _newClassMessage);
        }
    }
    /// <summary>Save the "New class" form as a fresh file, and select it on success.</summary>
    private void CreateClass(ClassDto? copyOf)
    {
        // Only the id is trimmed; the name is passed exactly as typed.
        var id = _newClassId.Trim();
        // Content.CreateClass returns null on success, otherwise an error message that NewClass
        // displays.
        _newClassMessage = Content.CreateClass(id, _newClassName, copyOf);

        // On success the new class is selected and the inputs are cleared. On failure the inputs
        // are kept so they can be corrected.
        if (_newClassMessage == null)
        {
            _formClassId = id;
            _newClassId = string.Empty;
            _newClassName = string.Empty;
        }
    }

    /// <summary>The class's starter kit, editable: worn where it can be, else in the backpack when handed out.</summary>
    private void StartingItemList(string path, ClassDto cls)
    {
        ImGui.SeparatorText("Starter kit (given once to a new character: worn where it can be, the rest in the backpack)");

        for (var i = 0; i < cls.StartingItems.Count; i++)
        {
            var entry = cls.StartingItems[i];
            // Pushes an id per entry, so repeated widgets in each kit row, such as the Remove
            // buttons, do not collide.
            ImGui.PushID(1000 + i);
            // If the item no longer exists, the default tuple's Item is null and the row shows
            // "(missing)".
            var item = Content.Session.Items.FirstOrDefault(it => it.Item.Id == entry.Item).Item;
            ImGui.TextUnformatted(entry.Item + " (" + (item?.Name ?? "(missing)") + ")");
            // The for loop has a single variable i, so the lambda needs its own copy of the index,
            // or it would see the final value of i.
            var index = i;
            // The field key path plus "#kit" plus the index keeps each entry's field state
            // separate.
            Fields(path, path + "#kit" + i, entry, ItemEdits.StartingItemFields,
                changed => ItemEdits.SetStartingItem(cls, index, changed));

            if (Widgets.Button("Remove " + entry.Item))
            {
                // Removal is applied through Content.Edit, with a description naming the item and
                // the file.
                Content.Edit(path, ItemEdits.RemoveStartingItem(cls, index), $"remove {entry.Item} from {path}'s kit");
            }

            ImGui.PopID();
        }

        // Items not already in the kit.
        var addable = Content.Session.Items
            .Where(it => cls.StartingItems.All(k => k.Item != it.Item.Id))
            .ToArray();

        // When every item is already in the kit, the add controls are hidden.
        if (addable.Length == 0)
        {
            Widgets.TextDisabled("Every item is in the kit.");
            return;
        }

        // Keeps the add choice on an item that is still addable, and falls back to the first one.
        if (addable.All(it => it.Item.Id != _addKitItemId))
        {
            _addKitItemId = addable[0].Item.Id;
        }

        ImGui.SetNextItemWidth(170);

        if (ImGui.BeginCombo("##addKitItem", _addKitItemId))
        {
            foreach (var (_, it) in addable)
            {
                if (Widgets.Selectable(it.Name + " (" + it.Id + ")", it.Id == _addKitItemId))
                {
                    _addKitItemId = it.Id;
                }
            }

            ImGui.EndCombo();
        }

        ImGui.SameLine();

        // Adds the chosen item through Content.Edit, with a description naming the item and the
        // file.
        if (Widgets.Button("Add to kit"))
        {
            Content.Edit(path, ItemEdits.AddStartingItem(cls, _addKitItemId), $"add {_addKitItemId} to {path}'s kit");
        }
    }
}
