using System.Globalization;
using System.Numerics;
using ImGuiNET;
using Renvevik.Client.Editor;
using Renvevik.Content;
using Renvevik.Content.Editing;
using Renvevik.Content.Typed;
using Renvevik.Content.Validation;
using Renvevik.Sim;

namespace Renvevik.Client.ImGuiUi;

/// <summary>
/// The editor's shared pieces: the form fields every panel is built of, the property rows, the
/// pickers, and the Problems and question windows.
/// </summary>
internal sealed partial class ImGuiEditorUi
{
    private static readonly Vector4 Error = new(0.95f, 0.35f, 0.3f, 1f);
    private static readonly Vector4 Warning = new(0.95f, 0.75f, 0.25f, 1f);
    private static readonly Vector4 Good = new(0.45f, 0.85f, 0.45f, 1f);
    private static readonly float[] ScalePresets = [0.25f, 0.5f, 1f, 2f, 4f];
    private const ImGuiTableFlags PropertyTable = ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersInnerV;

    /// <summary>A whole document as one form; each change is saved at <paramref name="path"/>.</summary>
    private void Form<T>(string path, T document, IReadOnlyList<FormField<T>> fields) where T : class
        => Fields(path, path, document, fields, changed => changed);

    /// <summary>
    /// A part of a document as a form: <paramref name="changed"/> turns the edited part into the
    /// whole document saved at <paramref name="path"/>. A slider or a text line is saved once,
    /// when the user lets go of it, so a drag is one step of undo.
    /// </summary>
    private void Fields<T>(string path, string id, T value, IReadOnlyList<FormField<T>> fields, Func<T, object> changed,
        string? what = null)
    {
        ImGui.PushID(id);
        foreach (FormField<T> field in fields)
        {
            if (FieldWidget(id + "#" + field.JsonName, field, field.Get(value)) is { } edited)
            {
                Content.Edit(path, changed(field.With(value, edited)), $"set {field.Label} of {what ?? path}");
            }
            if (field.Help is { Length: > 0 } help) Tooltip(help);
        }
        ImGui.PopID();
    }

    /// <summary>One field's widget; the value to save once an edit is finished, else null.</summary>
    private object? FieldWidget<T>(string key, FormField<T> field, object? current)
    {
        object? shown = _activeField == key ? _activeValue : current;
        object? next = null;
        switch (field.Kind)
        {
            case FieldKind.Int:
                int number = Convert.ToInt32(shown ?? 0, CultureInfo.InvariantCulture);
                if (ImGui.SliderInt(field.Label, ref number, (int)field.Min, (int)field.Max)) next = number;
                break;
            case FieldKind.Float:
                float amount = Convert.ToSingle(shown ?? 0f, CultureInfo.InvariantCulture);
                if (ImGui.SliderFloat(field.Label, ref amount, field.Min, field.Max)) next = amount;
                break;
            case FieldKind.Text:
                string text = shown as string ?? string.Empty;
                if (ImGui.InputText(field.Label, ref text, field.Max >= 1f ? (uint)field.Max : 256u)) next = text;
                break;
            case FieldKind.Bool:
                bool on = shown is true;
                // A toggle is one click, so it is saved at once.
                return ImGui.Checkbox(field.Label, ref on) ? on : null;
            case FieldKind.Choice:
                return ChoiceWidget(field.Label, shown as string ?? string.Empty, field.Options ?? []);
        }
        if (next is not null)
        {
            _activeField = key;
            _activeValue = next;
        }
        return FinishedEdit(key);
    }

    /// <summary>The pending value of <paramref name="key"/> once its widget was let go of after an edit.</summary>
    private object? FinishedEdit(string key)
    {
        if (_activeField != key || !ImGui.IsItemDeactivatedAfterEdit()) return null;
        object? value = _activeValue;
        _activeField = null!;
        _activeValue = null!;
        return value;
    }

    /// <summary>A ground point edited as X and Z; <paramref name="move"/> gets them as a vector's X and Y.</summary>
    private void PointField(string section, string label, GroundPointDto point, Action<Vector2> move)
    {
        string key = section + "#" + label;
        Vector2 shown = _activeField == key && _activeValue is Vector2 pending ? pending : new Vector2(point.X, point.Z);
        if (ImGui.InputFloat2(label + "##" + section, ref shown))
        {
            _activeField = key;
            _activeValue = shown;
        }
        if (FinishedEdit(key) is Vector2 done) move(done);
    }

    /// <summary>A number of a placement, edited with a slider and saved when let go of.</summary>
    private void FloatField(string id, string section, string label, float value, float min, float max, Action<float> set)
    {
        string key = section + "#" + id;
        float shown = _activeField == key && _activeValue is float pending ? pending : value;
        if (ImGui.SliderFloat(label + "##" + key, ref shown, min, max))
        {
            _activeField = key;
            _activeValue = shown;
        }
        if (FinishedEdit(key) is float done) set(done);
    }

    /// <summary>A drop-down of <paramref name="options"/>; the option picked this frame, else null.</summary>
    private static string? ChoiceWidget(string label, string current, IReadOnlyList<string> options)
    {
        string? picked = null;
        if (ImGui.BeginCombo(label, current))
        {
            foreach (string option in options)
            {
                if (Widgets.Selectable(option, option == current) && option != current) picked = option;
            }
            ImGui.EndCombo();
        }
        return picked;
    }

    /// <summary>Help shown while the mouse rests on the item drawn last.</summary>
    private static void Tooltip(string text)
    {
        if (ImGui.IsItemHovered()) Widgets.SetTooltip(text);
    }

    /// <summary>One row of a two-column property table.</summary>
    private static void Row(string name, string value)
    {
        ImGui.TableNextRow();
        ImGui.TableNextColumn();
        ImGui.TextUnformatted(name);
        ImGui.TableNextColumn();
        ImGui.TextUnformatted(value);
    }

    private static string Vec(Vector3 v) => string.Create(CultureInfo.InvariantCulture, $"{v.X:F2}, {v.Y:F2}, {v.Z:F2}");

    /// <summary>Ticks as seconds, at 20 ticks a second.</summary>
    private static string Ticks(int ticks) =>
        string.Create(CultureInfo.InvariantCulture, $"{ticks / (double)Simulation.TickRate:0.##} s");

    private static float ToDegrees(float radians)
    {
        float degrees = radians * 180f / MathF.PI % 360f;
        return degrees < 0f ? degrees + 360f : degrees;
    }

    /// <summary>The progression rules as the simulation reads them, or null while the file doesn't map.</summary>
    private ProgressionDef? TryProgression()
    {
        try
        {
            return SimContentLoader.MapProgression(Content.Session.Progression.Progression);
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or NullReferenceException)
        {
            return null;
        }
    }

    private void ProgressionForm()
    {
        var (path, progression) = Content.Session.Progression;
        Widgets.TextDisabled(path + (Content.Session.IsUnsaved(path) ? "  (unsaved)" : string.Empty));
        Form(path, progression, ContentForms.Progression);
        ImGui.SeparatorText("Gear guideline");
        Form(path, progression, ContentForms.GearGuideline);
    }

    private void MobCombo(string label, Func<string> get, Action<string> set)
    {
        if (ChoiceWidget(label, get(), Content.Session.Mobs.Select(m => m.Mob.Id).ToArray()) is string picked) set(picked);
    }

    private void PropCombo()
    {
        ImGui.SetNextItemWidth(170f);
        if (ChoiceWidget("Prop##place", _editor.PlacePropId, Content.Session.Props.Select(p => p.Prop.Id).ToArray()) is string picked)
            _editor.PlacePropId = picked;
    }

    private void NpcCombo()
    {
        ImGui.SetNextItemWidth(170f);
        if (ChoiceWidget("NPC##place", _editor.PlaceNpcId, Content.Session.Npcs.Select(n => n.Npc.Id).ToArray()) is string picked)
            _editor.PlaceNpcId = picked;
    }

    private void CreateMob(MobDto? copyOf)
    {
        // As with the other kinds: the trimmed id is selected only once the new mob exists.
        var id = _newMobId.Trim();
        _newMobMessage = Content.CreateMob(id, _newMobName, copyOf);
        if (_newMobMessage == null)
        {
            _formMobId = id;
            _newMobId = string.Empty;
            _newMobName = string.Empty;
        }
    }

    /// <summary>What the content's validators say is wrong, file by file.</summary>
    private void Problems()
    {
        IReadOnlyList<ContentIssue> problems = Content.Problems;
        if (problems.Count == 0) return;
        ImGui.SetNextWindowPos(new Vector2(420f, 10f), ImGuiCond.FirstUseEver);
        Widgets.Begin($"Problems ({problems.Count})###problems", ImGuiWindowFlags.AlwaysAutoResize);
        foreach (ContentIssue problem in problems) Widgets.TextColored(Error, problem.ToString());
        ImGui.End();
    }

    /// <summary>The question the editor is waiting on: save before quitting, or drop the unsaved changes to reload.</summary>
    private void Questions()
    {
        string? popup = Content.Confirmation switch
        {
            PendingConfirmation.Quit => QuitPopup,
            PendingConfirmation.ReloadFromDisk => ReloadPopup,
            _ => null,
        };
        if (popup is null) return;
        ImGui.OpenPopup(popup);
        bool open = true;
        if (!ImGui.BeginPopupModal(popup, ref open, ImGuiWindowFlags.AlwaysAutoResize)) return;
        if (popup == QuitPopup)
        {
            Widgets.Text("There are unsaved changes.");
            if (Widgets.Button("Save and quit")) Content.SaveAndQuit();
            ImGui.SameLine();
            if (Widgets.Button("Quit without saving")) Content.QuitWithoutSaving();
        }
        else
        {
            Widgets.Text("Reloading drops the unsaved changes.");
            if (Widgets.Button("Reload")) Content.ReloadFromDisk();
        }
        ImGui.SameLine();
        if (Widgets.Button("Cancel")) Content.CancelConfirmation();
        ImGui.EndPopup();
    }
}
