/*
 * Draws the editor's ImGui windows once per frame: a toolbar for pause, step, time scale and
 * content save, undo, redo and reload; a commands panel for placing content, dev commands and a
 * log; and an inspector for whatever is selected. Draw wraps every window call between the
 * renderer's BeforeLayout and AfterLayout, and each window method pairs its Begin with an End.
 * ImGui is immediate mode, so form inputs that must outlive a frame are kept in fields. Zone edits
 * from the inspector go through Content.EditZone with a short description string. Dev commands go
 * straight to the EditorController.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using ImGuiNET;
using Microsoft.Xna.Framework;
using Renvevik.Client.Editor;
using Renvevik.Client.Input;
using Renvevik.Content.Editing;
using Renvevik.Content.Typed;
using Renvevik.Sim;
using Renvevik.WorldApi;
using Vector2 = System.Numerics.Vector2;
using Vector4 = System.Numerics.Vector4;

namespace Renvevik.Client.ImGuiUi;

/// <summary>Editor mode's ImGui interface: a toolbar, a commands panel whose log shows every
/// rejection in red, and an inspector for the selection.</summary>
internal sealed partial class ImGuiEditorUi : IEditorUi, IDisposable
{
    /// <summary>
    /// The text after "##" is part of the popup's ImGui id but is not shown, so only the text
    /// before it appears as the title.
    /// </summary>
    private const string QuitPopup = "Unsaved changes##quit";
    private const string ReloadPopup = "Reload from disk?##reload";
    /// <summary>
    /// Every command, the mode, time control, world, selection and content are reached through this
    /// controller.
    /// </summary>
    private readonly EditorController _editor;
    private readonly ImGuiRenderer _renderer;

    // Form-mode inputs (they survive frames, so they are fields).
    private string _formMobId = string.Empty;
    private string _formClassId = string.Empty;
    /// <summary>
    /// When true, the teleport X, Z fields follow the selected entity's position each frame. Typing
    /// in them sets it to false. A teleport or a change of selection sets it back to true.
    /// </summary>
    private bool _teleportFieldsFromSelection = true;
    /// <summary>
    /// The default name for a new spirit point, which the user can edit before placing one.
    /// </summary>
    private string _spiritName = "point";
    private int _setLevel = 5;
    private int _giveXp = 100;
    private string _newMobId = string.Empty;
    private string _newMobName = string.Empty;
    private string _newClassId = string.Empty;
    private string _newClassName = string.Empty;
    private string _formAbilityId = string.Empty;
    private string _newAbilityId = string.Empty;
    private string _newAbilityName = string.Empty;
    private string _addEffectKind = "weaponDamage";
    private string _addArrivalKind = "stun";
    private string _addClassAbilityId = string.Empty;
    private string _formItemId = string.Empty;
    private string _itemGearKind = "heavy";
    private string _newItemId = string.Empty;
    private string _newItemName = string.Empty;
    private string _formLootId = string.Empty;
    private string _newLootId = string.Empty;
    private string _addLootItemId = string.Empty;
    private string _formNpcId = string.Empty;
    private string _newNpcId = string.Empty;
    private string _newNpcName = string.Empty;
    private string _formVendorId = string.Empty;
    private string _newVendorId = string.Empty;
    private string _addVendorItemId = string.Empty;
    private string _formQuestId = string.Empty;
    private string _newQuestId = string.Empty;
    private string _newQuestName = string.Empty;
    private string _addQuestItemId = string.Empty;
    private string _addKitItemId = string.Empty;
    private string _formTreeId = string.Empty;
    private string _formTalentId = string.Empty;
    private string _newTreeClassId = string.Empty;
    private string _addChangeAbilityId = string.Empty;
    /// <summary>
    /// Version -1 and a null saved tree mark that no tree has been read yet; no real version is negative.
    /// </summary>
    private (string Path, int Version, bool Unsaved, TalentTreeDto? Saved) _savedTree = (string.Empty, -1, false, null);
    private string _newMobMessage;
    private string _newClassMessage;
    private string _newAbilityMessage;
    private string _rulesMessage;
    private string _newItemMessage;
    private string _newLootMessage;
    private LootPreview _lootPreview;
    private string _lootPreviewFor;
    private string _newNpcMessage;
    private string _newVendorMessage;
    private string _newQuestMessage;
    private int _formPathIndex;
    private string _confirmRemoveTree;
    private string _talentsMessage;
    private string _formFactionId = string.Empty;
    private string _newFactionId = string.Empty;
    private string _newFactionName = string.Empty;
    private string _addGuardId = string.Empty;
    private string _talentModeHint;
    private string _factionMessage;
    private string _formCompanionId = string.Empty;
    private string _newCompanionId = string.Empty;
    private string _newCompanionName = string.Empty;
    private string _previewCompanionClassId = string.Empty;
    private int _previewCompanionLevel = 10;
    private string _companionMessage;
    private string _activeField;
    private object _activeValue;

    private string _showTab;
    private string _giveItemId = string.Empty;
    private int _giveItemCount = 1;
    /// <summary>
    /// An amount in copper, as labelled by its input.
    /// </summary>
    private int _giveMoney = 10000;
    /// <summary>
    /// X holds world X and Y holds world Z, because ground positions are taken from Position.X and
    /// Position.Z and passed back as a GroundPoint.
    /// </summary>
    private Vector2 _teleportTo;
    /// <summary>
    /// The selection seen on the previous frame. SyncTeleportFields compares it with the current
    /// selection to notice a change.
    /// </summary>
    private EditorSelection _lastSelection;

    /// <summary>Creates the editor's UI over its own ImGui renderer and input routing.</summary>
    public ImGuiEditorUi(Game game, IInputSource input, EditorController editor)
        : this(new ImGuiRenderer(game, input), editor)
    {
    }

    /// <summary>Creates the editor's UI over its own renderer.</summary>
    public unsafe ImGuiEditorUi(ImGuiRenderer renderer, EditorController editor)
    {
        _editor = editor;
        _renderer = renderer;
        // The renderer is told that Tab belongs to the game only in Play mode, where the inspector
        // hint says Tab targets something. In fly mode the game does not get Tab.
        _renderer.TabBelongsToGame = () => _editor.Mode == EditorCameraMode.Play;

        // A null IniFilename stops ImGui from reading or writing window layout to an ini file.
        // That is why every window position and size below uses FirstUseEver, which resets to the
        // defaults each run.
        ImGui.GetIO().NativePtr->IniFilename = (byte*)null;
        _renderer.RebuildFontAtlas();
    }

    /// <inheritdoc />
    public bool WantsMouse
    {
        get
        {
            // Activate is called before ImGui.GetIO so the read goes to this renderer's state and
            // not to whichever one was last active.
            _renderer.Activate();
            return ImGui.GetIO().WantCaptureMouse;
        }
    }

    /// <inheritdoc />
    public bool WantsKeyboard
    {
        get
        {
            _renderer.Activate();
            return ImGui.GetIO().WantCaptureKeyboard;
        }
    }

    /// <summary>
    /// A shorthand for the controller's content editor, which the session, zone and edit calls all
    /// go through.
    /// </summary>
    private ContentEditor Content => _editor.Content;

    /// <inheritdoc />
    public void Draw(GameTime gameTime)
    {
        // BeforeLayout must come first and AfterLayout last. Every window is submitted between
        // them, in this order.
        _renderer.BeforeLayout(gameTime);

        Toolbar();
        Commands();
        Inspector();
        ContentWindow();
        Problems();
        Questions();

        _renderer.AfterLayout();
    }

    /// <inheritdoc />
    public void Dispose() => _renderer.Dispose();

    private void Toolbar()
    {
        // FirstUseEver applies this position only the first time the window appears, so a window
        // the user moves keeps its new place for the rest of the run.
        ImGui.SetNextWindowPos(new Vector2(10f, 10f), ImGuiCond.FirstUseEver);
        Widgets.Begin("Editor", ImGuiWindowFlags.AlwaysAutoResize);
        Widgets.Text(_editor.Mode == EditorCameraMode.Fly
            ? "Fly camera (WASD, Q/E, Shift, right-drag, wheel = speed)"
            : "Play mode (normal controls)");
        Widgets.TextDisabled("F1 switches.   P pause.   N step.   Esc cancels / deselects.");

        // This is read once per frame. The buttons and slider below write TimeScale through it
        // directly.
        ITimeControl time = _editor.Time;
        if (Widgets.Button(time.Paused ? "Resume (P)" : "Pause (P)"))
            _editor.TogglePause();
        ImGui.SameLine();
        // Step is enabled only while paused, because stepping one tick is meaningless while time
        // runs.
        Widgets.BeginDisabled(!time.Paused);
        if (Widgets.Button("Step (N)"))
            _editor.StepOneTick();
        Widgets.EndDisabled();
        ImGui.SameLine();
        // InvariantCulture keeps the tick number free of locale-specific digit grouping.
        Widgets.Text(string.Create(CultureInfo.InvariantCulture,
            $"tick {_editor.World.Tick}{(time.Paused ? "  PAUSED" : string.Empty)}"));

        Widgets.Text("Time scale");
        // Each preset button turns green when the current scale is within 0.0001 of it, a
        // tolerance for float comparison. The style colour is pushed and popped only in that case,
        // so the style stack stays balanced.
        foreach (float preset in ScalePresets)
        {
            ImGui.SameLine();
            bool current = MathF.Abs(time.TimeScale - preset) < 0.0001f;
            if (current)
                ImGui.PushStyleColor(ImGuiCol.Button, new Vector4(0.2f, 0.55f, 0.3f, 1f));
            // The "0.##" format drops trailing zeros: 0.5 shows as "0.5x", 1 as "1x" and 2.25 as
            // "2.25x".
            if (Widgets.Button(string.Create(CultureInfo.InvariantCulture, $"{preset:0.##}x")))
                time.TimeScale = preset;
            if (current)
                ImGui.PopStyleColor();
        }

        // TimeScale is a property and can't be passed by ref, so a local copy is slid and written
        // back only when SliderFloat reports a change, within the 0.1 to 4 range.
        float scale = time.TimeScale;
        ImGui.SetNextItemWidth(220f);
        if (ImGui.SliderFloat("##scale", ref scale, 0.1f, 4f, "%.2fx"))
            time.TimeScale = scale;

        ContentToolbar();
        ImGui.End();
    }

    private void ContentToolbar()
    {
        ImGui.SeparatorText("Content (/content)");
        ContentEditSession session = Content.Session;
        // This list drives both whether Save is enabled and the status line below.
        IReadOnlyList<string> unsaved = session.UnsavedFiles;

        Widgets.BeginDisabled(unsaved.Count == 0);
        if (Widgets.Button("Save (Ctrl+S)"))
            Content.Save();
        Widgets.EndDisabled();
        ImGui.SameLine();

        Widgets.BeginDisabled(!session.CanUndo);
        if (Widgets.Button("Undo (Ctrl+Z)"))
            Content.Undo();
        // NextUndo can be null when there is nothing to undo. The tooltip covers both cases and is
        // drawn inside the disabled block, so it still describes the greyed-out button.
        EditStep undo = session.NextUndo;
        Tooltip(undo != null ? "Undo: " + undo.Description : "Nothing to undo.");
        Widgets.EndDisabled();
        ImGui.SameLine();

        Widgets.BeginDisabled(!session.CanRedo);
        if (Widgets.Button("Redo (Ctrl+Y)"))
            Content.Redo();
        EditStep redo = session.NextRedo;
        Tooltip(redo != null ? "Redo: " + redo.Description : "Nothing to redo.");
        Widgets.EndDisabled();
        ImGui.SameLine();

        if (Widgets.Button("Reload from disk"))
            Content.RequestReloadFromDisk();
        Tooltip("Read /content again (after editing files by hand) and restart the game from it.");

        if (unsaved.Count == 0)
            Widgets.TextColored(Good, "All changes saved.");
        else
            Widgets.TextColored(Warning, "Unsaved: " + string.Join(", ", unsaved));

        // WorldIsBehind marks content that was edited but not applied to the running world. It is
        // shown in red, like rejected log lines.
        if (Content.WorldIsBehind)
            Widgets.TextColored(Error, "Not applied: the content has problems (see Problems).");
        Widgets.TextDisabled("Saving writes files only; commit them with git separately.");
    }

    private void Commands()
    {
        Vector2 display = ImGui.GetIO().DisplaySize;
        ImGui.SetNextWindowPos(new Vector2(10f, 250f), ImGuiCond.FirstUseEver);
        // The height is the display height minus 260, but never under 300. A 1080-pixel display
        // gives 820; a 500-pixel one gives 300.
        ImGui.SetNextWindowSize(new Vector2(380f, MathF.Max(300f, display.Y - 260f)), ImGuiCond.FirstUseEver);
        Widgets.Begin("Commands", ImGuiWindowFlags.None);

        ImGui.SeparatorText("Place (content, saved with Save)");
        // The getter and setter lambdas bind the combo directly to the controller's SpawnMobId,
        // which the following placement uses.
        MobCombo("Mob##place", () => _editor.SpawnMobId, id => _editor.SpawnMobId = id);
        ImGui.SameLine();
        if (Widgets.Button("Place spawn"))
            _editor.BeginPlaceSpawn();

        PropCombo();
        ImGui.SameLine();
        if (Widgets.Button("Place prop"))
            _editor.BeginPlaceProp();

        ImGui.SetNextItemWidth(170f);
        // 32u caps the text buffer for the spirit name.
        Widgets.InputText("Name##spirit", ref _spiritName, 32u);
        Tooltip("The spirit point's name: 'east' gives training_field.spirit.east_01. Dead players come back at the nearest spirit point.");
        ImGui.SameLine();
        if (Widgets.Button("Place spirit point"))
        {
            // The typed name is copied to the controller before placement starts, so the click
            // uses the text as it is now.
            _editor.SpiritName = _spiritName;
            _editor.BeginPlaceSpirit();
        }

        NpcCombo();
        ImGui.SameLine();
        if (Widgets.Button("Place NPC"))
            _editor.BeginPlaceNpc();

        Widgets.TextDisabled("Click the ground (Shift+click places more). Drag markers to move.");
        Widgets.TextDisabled("Del deletes the selection; R / Shift+R turns a prop or an NPC.");

        ImGui.SeparatorText("Dev commands (not saved)");
        if (Widgets.Button("Spawn mob at next click"))
            _editor.BeginSpawn();
        ImGui.SameLine();
        // Spawning next to the selection needs some selection of any kind, not only an entity.
        Widgets.BeginDisabled(_editor.Selection.Kind == SelectionKind.None);
        if (Widgets.Button("Spawn next to selection"))
            _editor.SpawnNearSelection();
        Widgets.EndDisabled();

        // Kill, Heal and both teleports, including the X, Z input, are disabled until an entity is
        // selected. This disabled block stays open until after the Teleport button.
        Widgets.BeginDisabled(!_editor.SelectedEntityId.HasValue);
        if (Widgets.Button("Kill"))
            _editor.KillSelected();
        ImGui.SameLine();
        if (Widgets.Button("Heal"))
            _editor.HealSelected();
        ImGui.SameLine();
        if (Widgets.Button("Teleport (click ground)"))
            _editor.BeginTeleport();

        // The fields are synced before the input is drawn, so it shows the selected entity's
        // current position this frame.
        SyncTeleportFields();
        ImGui.SetNextItemWidth(200f);
        // Once the user edits X or Z, tracking stops, so the typed values aren't overwritten on
        // the next frame.
        if (ImGui.InputFloat2("X, Z", ref _teleportTo, "%.1f"))
            _teleportFieldsFromSelection = false;
        ImGui.SameLine();
        if (Widgets.Button("Teleport"))
        {
            _editor.TeleportSelected(new GroundPoint(_teleportTo.X, _teleportTo.Y));
            // After a teleport the fields follow the selection again, so they show where the
            // entity ended up.
            _teleportFieldsFromSelection = true;
        }
        Widgets.EndDisabled();

        if (Widgets.Button("Player to camera"))
            _editor.TeleportPlayerToCamera();

        // LevelTarget names the player that level, XP, item and money commands affect. It shows as
        // "you" for the local player, "player N" for another, and "nobody" when there is none.
        // Several tooltips and the hint below reuse it.
        string who = _editor.LevelTarget is int playerId
            ? playerId == _editor.World.LocalPlayerId ? "you" : $"player {playerId}"
            : "nobody";

        ImGui.SetNextItemWidth(100f);
        Widgets.InputInt("New level", ref _setLevel, 0);
        ImGui.SameLine();
        if (Widgets.Button("Set level"))
            _editor.SetLevel(_setLevel);

        ImGui.SetNextItemWidth(100f);
        Widgets.InputInt("XP to give", ref _giveXp, 0);
        ImGui.SameLine();
        if (Widgets.Button("Give XP"))
            _editor.GiveXp(_giveXp);

        if (Widgets.Button("Teach all"))
            _editor.TeachAll();
        Tooltip("Teaches every rank of the class's abilities the level allows, for free (players learn them from a trainer).");

        // With "###", only the text after it forms the ImGui id, so each faction button keeps its
        // own id from the faction's Id. SameLine after each one keeps them on one row with the "No
        // faction" button.
        foreach ((string _, FactionDto faction) in Content.Session.Factions)
        {
            if (Widgets.Button("Faction: " + faction.Name + "###faction" + faction.Id))
                _editor.SetFaction(faction.Id);
            ImGui.SameLine();
        }
        // Passing null takes the target out of any faction.
        if (Widgets.Button("No faction###factionNone"))
            _editor.SetFaction(null);
        Tooltip("Puts " + who + " in a faction, for testing (a dev command; real characters choose theirs at creation, for good).");

        // The button offers whichever realm type is not current and switches to it.
        bool pvp = _editor.World.RealmType == RealmType.PvP;
        if (Widgets.Button(pvp ? "Make this a PvE realm" : "Make this a PvP realm"))
            _editor.SetRealmType(pvp ? RealmType.PvE : RealmType.PvP);
        Tooltip("PvE: the other faction can be attacked only while flagged (/pvp). PvP: always. A dev switch for testing.");

        foreach ((string _, CompanionDto companion) in Content.Session.Companions)
        {
            if (Widgets.Button("Companion: " + companion.Name + "###companion" + companion.Id))
                _editor.SpawnCompanion(companion.Id);
            ImGui.SameLine();
        }
        if (Widgets.Button("Send companions away###companionNone"))
            _editor.DismissCompanions();
        Tooltip("Brings a companion to the side of " + who + ", or sends them all away, for testing (a dev command; players whistle them with a class ability).");

        // Each item is a tuple whose second element is the item's DTO.
        IReadOnlyList<(string, ItemDto)> items = Content.Session.Items;
        if (items.Count > 0)
        {
            // When the chosen id matches no item, for example the initial empty string or an item
            // since removed, the first item is chosen instead.
            if (!items.Any(i => i.Item2.Id == _giveItemId))
                _giveItemId = items[0].Item2.Id;

            ImGui.SetNextItemWidth(170f);
            if (ImGui.BeginCombo("##giveItem", _giveItemId))
            {
                foreach ((string _, ItemDto item) in items)
                {
                    if (Widgets.Selectable(item.Name + " (" + item.Id + ")", item.Id == _giveItemId))
                        _giveItemId = item.Id;
                }
                ImGui.EndCombo();
            }
            ImGui.SameLine();
            if (Widgets.Button("Give item"))
                _editor.GiveItem(_giveItemId, _giveItemCount);
            ImGui.SetNextItemWidth(100f);
            // The count input is drawn after the Give item button, so a click uses the count held
            // from earlier frames.
            Widgets.InputInt("How many", ref _giveItemCount, 0);
        }

        ImGui.SetNextItemWidth(100f);
        Widgets.InputInt("Copper", ref _giveMoney, 0);
        ImGui.SameLine();
        if (Widgets.Button("Give money"))
            _editor.GiveMoney(_giveMoney);

        Widgets.TextDisabled("Level, XP, abilities, items and money go to " + who + ".");

        if (_editor.PendingClick != ClickAction.None)
        {
            // Any pending action not listed falls to the last arm, which describes placing the
            // chosen prop.
            string prompt = _editor.PendingClick switch
            {
                ClickAction.SpawnMob => "Click the ground to spawn (not saved).",
                ClickAction.Teleport => "Click the ground to teleport.",
                ClickAction.PlaceSpawn => "Click the ground to place a " + _editor.SpawnMobId + " spawn.",
                ClickAction.PlaceSpirit => "Click the ground to place a spirit point.",
                ClickAction.PlaceNpc => "Click the ground to place a " + _editor.PlaceNpcId + ".",
                _ => "Click the ground to place a " + _editor.PlacePropId + ".",
            };
            Widgets.TextColored(Warning, prompt);
            ImGui.SameLine();
            if (ImGui.SmallButton("Cancel"))
                _editor.CancelClick();
        }

        // These are commands queued for the simulation; the count shows until the next tick takes
        // them.
        if (_editor.Dev.PendingCommands > 0)
            Widgets.TextDisabled($"{_editor.Dev.PendingCommands} command(s) waiting for the next tick.");

        ImGui.SeparatorText("Log");
        ImGui.BeginChild("log", new Vector2(0f, 0f), ImGuiChildFlags.Borders);
        // A line shows in red when it contains "REJECTED" or "refused" or starts with "Not
        // applied". The checks are ordinal and case-sensitive, so "rejected" in lower case stays
        // plain.
        foreach (string line in _editor.Log)
        {
            if (line.Contains("REJECTED", StringComparison.Ordinal)
                || line.Contains("refused", StringComparison.Ordinal)
                || line.StartsWith("Not applied", StringComparison.Ordinal))
                Widgets.TextColored(Error, line);
            else
                ImGui.TextUnformatted(line);
        }
        // The log scrolls to the bottom only when it was already there, so a user who has scrolled
        // up to read older lines is not pulled back down.
        if (ImGui.GetScrollY() >= ImGui.GetScrollMaxY())
            ImGui.SetScrollHereY(1f);
        ImGui.EndChild();

        ImGui.End();
    }

    /// <summary>
    /// A changed selection resets tracking first. Then, if tracking is on and the entity can still
    /// be inspected, its X and Z are copied into the fields. If the inspection fails, the fields
    /// keep their old values.
    /// </summary>
    private void SyncTeleportFields()
    {
        if (_editor.Selection != _lastSelection)
        {
            _lastSelection = _editor.Selection;
            _teleportFieldsFromSelection = true;
        }

        if (_teleportFieldsFromSelection
            && _editor.SelectedEntityId is int entityId
            && _editor.Inspector.TryInspect(entityId, out EntityDetails details))
            _teleportTo = new Vector2(details.State.Position.X, details.State.Position.Z);
    }

    private void Inspector()
    {
        // The window is placed 400 pixels in from the right edge, leaving room for its 390-pixel
        // width.
        ImGui.SetNextWindowPos(new Vector2(ImGui.GetIO().DisplaySize.X - 400f, 10f), ImGuiCond.FirstUseEver);
        ImGui.SetNextWindowSize(new Vector2(390f, 400f), ImGuiCond.FirstUseEver);
        Widgets.Begin("Inspector", ImGuiWindowFlags.None);

        EditorSelection selection = _editor.Selection;
        ZoneDto zone = Content.Zone;
        bool shown = true;
        // If a guard fails, such as an entity no longer inspectable or a placement key not found
        // in the zone, no other case matches that kind. Control reaches default and the hint text
        // shows instead.
        switch (selection.Kind)
        {
            case SelectionKind.Entity when _editor.Inspector.TryInspect(selection.Value, out EntityDetails details):
                EntityRows(details);
                break;
            case SelectionKind.SpawnPoint when ZoneEdits.FindSpawn(zone, selection.Key) is { } spawn:
                SpawnRows(spawn);
                break;
            case SelectionKind.Prop when ZoneEdits.FindProp(zone, selection.Key) is { } prop:
                PropRows(prop);
                break;
            case SelectionKind.SpiritPoint when ZoneEdits.FindSpiritPoint(zone, selection.Key) is { } spirit:
                SpiritRows(spirit);
                break;
            case SelectionKind.Npc when ZoneEdits.FindNpc(zone, selection.Key) is { } npc:
                NpcRows(npc);
                break;
            case SelectionKind.PlayerSpawn:
                Widgets.Text("Player spawn point (content)");
                // The point callback gets X and Z as p.X and p.Y, which are passed on to
                // MovePlayerSpawn.
                PointField("playerSpawn", "Position X, Z", zone.PlayerSpawn,
                    p => Content.EditZone(z => ZoneEdits.MovePlayerSpawn(z, p.X, p.Y), "move player spawn"));
                Widgets.TextDisabled("Drag the teal flag to move it.");
                break;
            case SelectionKind.Zone:
                Widgets.Text("Zone '" + zone.Id + "' (content)");
                // The zone form edits the DTO and is given the zone's file path.
                Form<ZoneDto>(Content.ZonePath, zone, ContentForms.Zone);
                Widgets.TextDisabled("Drag the purple corner post to resize.");
                break;
            default:
                shown = false;
                break;
        }

        if (!shown)
            Widgets.TextWrapped(_editor.Mode == EditorCameraMode.Fly
                ? "Click a mob, the player, a flag (orange = mob spawn, teal = player spawn), a yellow NPC post, a prop, or the purple zone corner post."
                : "Target something (click or Tab) to inspect it.");

        ImGui.End();
    }

    private void SpawnRows(MobSpawnDto spawn)
    {
        Widgets.Text("Mob spawn (content)");
        if (ImGui.BeginTable("spawn", 2, ImGuiTableFlags.BordersInnerV | ImGuiTableFlags.RowBg))
        {
            Row("Id", spawn.Id);
            Row("Mob", spawn.Mob);
            // A spawn whose content has not yet been applied has no entity, so the row says so
            // instead of showing an id.
            Row("Its entity", _editor.EntityOfSpawn(spawn.Id) is int entity
                ? entity.ToString(CultureInfo.InvariantCulture)
                : "none yet (not applied)");
            ImGui.EndTable();
        }

        // The id is copied to a local so the edit lambda captures a plain string and not the DTO.
        string id = spawn.Id;
        PointField("mobSpawns", "Position X, Z", spawn.Position,
            p => Content.EditZone(z => ZoneEdits.MovePlacement(z, id, p.X, p.Y), "move " + id));

        // The button is drawn only when the spawn has an entity, because the && skips Button
        // otherwise.
        if (_editor.EntityOfSpawn(spawn.Id) is int mob && Widgets.Button("Select its mob"))
            _editor.Select(EditorSelection.Entity(mob));
        ImGui.SameLine();
        if (Widgets.Button("Delete (Del)"))
            _editor.DeleteSelected();
    }

    private void SpiritRows(SpiritPointDto spirit)
    {
        Widgets.Text("Spirit point (content)");
        Widgets.TextWrapped("Dead players come back at the spirit point nearest to where they fell.");
        if (ImGui.BeginTable("spirit", 2, ImGuiTableFlags.BordersInnerV | ImGuiTableFlags.RowBg))
        {
            Row("Id", spirit.Id);
            ImGui.EndTable();
        }

        string id = spirit.Id;
        PointField("spiritPoints", "Position X, Z", spirit.Position,
            p => Content.EditZone(z => ZoneEdits.MovePlacement(z, id, p.X, p.Y), "move " + id));

        ImGui.SetNextItemWidth(160f);
        // A faction of null shows as "(none)". An edit is made only when ChoiceWidget returns a
        // string.
        if (ChoiceWidget("Faction##" + id, spirit.Faction ?? "(none)", FactionEdits.Options(FactionIds())) is string faction)
            Content.EditZone(z => ZoneEdits.SetSpiritFaction(z, id, faction), "faction of " + id + " = " + faction);
        Tooltip("The faction whose dead come back here (a camp's own point), or (none) for anyone. Used from slice 5.12 Part B.");

        if (Widgets.Button("Delete (Del)"))
            _editor.DeleteSelected();
    }

    private void NpcRows(NpcPlacementDto npc)
    {
        Widgets.Text("NPC (content)");
        // FirstOrDefault on a tuple list returns the default tuple when no kind matches, and its
        // Item2 is null. So a null kind means the placement names an NPC kind that doesn't exist.
        NpcDto kind = Content.Session.Npcs.FirstOrDefault(n => n.Item2.Id == npc.Npc).Item2;
        if (ImGui.BeginTable("npc", 2, ImGuiTableFlags.BordersInnerV | ImGuiTableFlags.RowBg))
        {
            Row("Id", npc.Id);
            Row("NPC", kind == null ? npc.Npc + " (missing)" : kind.Name + " (" + npc.Npc + ")");
            Row("Roles", kind == null ? "?" : NpcRoles(kind));
            ImGui.EndTable();
        }

        string id = npc.Id;
        PointField("npcs", "Position X, Z", npc.Position,
            p => Content.EditZone(z => ZoneEdits.MovePlacement(z, id, p.X, p.Y), "move " + id));
        // Facing is edited in degrees between 0 and 359, and each change is sent as a zone edit
        // for this placement.
        FloatField(id + "#rot", "npcs", "Facing (deg)", npc.RotationDeg, 0f, 359f,
            v => Content.EditZone(z => ZoneEdits.SetNpcRotation(z, id, v), "turn " + id));

        Widgets.TextDisabled("Edit its kind in Content > NPCs.");
        if (Widgets.Button("Delete (Del)"))
            _editor.DeleteSelected();
    }

    /// <summary>
    /// The ids of the session's factions, in session order, for the faction choices.
    /// </summary>
    private string[] FactionIds() => Content.Session.Factions.Select(f => f.Item2.Id).ToArray();

    /// <summary>
    /// Lists what an NPC kind does. With a vendor "v1" and trainer class "warrior" this gives
    /// "sells v1, trains warrior". With neither, it returns "none (it needs one)".
    /// </summary>
    private static string NpcRoles(NpcDto npc)
    {
        var roles = new List<string>();
        if (npc.Vendor != null)
            roles.Add("sells " + npc.Vendor);
        if (npc.TrainerClass != null)
            roles.Add("trains " + npc.TrainerClass);
        return roles.Count != 0 ? string.Join(", ", roles) : "none (it needs one)";
    }
}
