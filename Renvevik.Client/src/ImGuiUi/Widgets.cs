/*
 * Forwards window, control and text calls to ImGui.NET; controls pass straight through, while each
 * text helper pairs its push or begin with the matching pop or end inside the same call, so no
 * style, wrap or tooltip state outlives it.
 */
using System.Numerics;
using ImGuiNET;

namespace Renvevik.Client.ImGuiUi;

/// <summary>
/// The ImGui calls the screens use, in one place. Text goes through TextUnformatted, so a '%' in
/// a name or a message is printed as it is rather than read as a format.
/// </summary>
internal static class Widgets
{
    /// <summary>
    /// This only opens the window: ImGui needs ImGui.End after every Begin, whatever it returned,
    /// and this class has no End of its own.
    /// </summary>
    public static bool Begin(string name, ImGuiWindowFlags flags = ImGuiWindowFlags.None) => ImGui.Begin(name, flags);

    /// <summary>
    /// The ref flag adds a close button, and ImGui sets it to false when that button is clicked.
    /// </summary>
    public static bool Begin(string name, ref bool open, ImGuiWindowFlags flags = ImGuiWindowFlags.None) => ImGui.Begin(name, ref open, flags);

    /// <summary>
    /// Every call must be matched by one EndDisabled before the frame ends.
    /// </summary>
    public static void BeginDisabled(bool disabled = true) => ImGui.BeginDisabled(disabled);

    public static void EndDisabled() => ImGui.EndDisabled();

    public static bool Button(string label) => ImGui.Button(label);

    public static bool Button(string label, Vector2 size) => ImGui.Button(label, size);

    public static bool Checkbox(string label, ref bool value) => ImGui.Checkbox(label, ref value);

    public static bool InputInt(string label, ref int value, int step = 1) => ImGui.InputInt(label, ref value, step);

    public static bool InputText(string label, ref string text, uint maxLength, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None)
        => ImGui.InputText(label, ref text, maxLength, flags);

    public static bool Selectable(string label, bool selected, ImGuiSelectableFlags flags = ImGuiSelectableFlags.None, Vector2 size = default)
        => ImGui.Selectable(label, selected, flags, size);

    public static void SetTooltip(string text)
    {
        ImGui.BeginTooltip();
        ImGui.TextUnformatted(text);
        ImGui.EndTooltip();
    }

    public static void Text(string text) => ImGui.TextUnformatted(text);

    public static void TextColored(Vector4 color, string text)
    {
        ImGui.PushStyleColor(ImGuiCol.Text, color);
        ImGui.TextUnformatted(text);
        ImGui.PopStyleColor();
    }

    public static void TextDisabled(string text) => TextColored(ImGui.GetStyle().Colors[(int)ImGuiCol.TextDisabled], text);

    public static void TextWrapped(string text)
    {
        // A wrap position of 0 wraps at the right edge of the window's content region.
        ImGui.PushTextWrapPos(0f);
        ImGui.TextUnformatted(text);
        ImGui.PopTextWrapPos();
    }
}
