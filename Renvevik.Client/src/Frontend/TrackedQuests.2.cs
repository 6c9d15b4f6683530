using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvevik.Client.Frontend;

/// <summary>
/// Quests the player has flagged to follow on the tracker (HUD panel +
/// in-world ground beacon). Per-character, persisted as the QuestMgr-side
/// <c>quest_code</c> list per character id.
/// </summary>
public class TrackedQuests
{
    /// <summary>
    /// Ordinal comparison, so codes differing only in case are separate entries.
    /// </summary>
    public HashSet<string> Codes { get; } = new(StringComparer.Ordinal);

    /// <summary>Key of the character whose tracked quests are loaded and saved.</summary>
    public string CharacterKey { get; set; } = "";

    private SortedDictionary<string, string[]> _all = new(StringComparer.Ordinal);

    public bool Toggle(string questMgrCode)
    {
        if (string.IsNullOrEmpty(questMgrCode)) return false;
        // Remove returns false only when the code was absent, so one lookup decides the direction;
        // true means the quest is now tracked.
        if (!Codes.Remove(questMgrCode))
        {
            Codes.Add(questMgrCode);
            return true;
        }
        return false;
    }

    public bool IsTracked(string questMgrCode) =>
        !string.IsNullOrEmpty(questMgrCode) && Codes.Contains(questMgrCode);

    public void Load()
    {
        // Cleared first so a missing, empty or unreadable file leaves nothing tracked instead of
        // the previous character's list.
        Codes.Clear();
        if (!File.Exists(ClientPaths.ConfigFile)) return;
        try
        {
            var stored = JsonSerializer.Deserialize(File.ReadAllText(ClientPaths.ConfigFile), TrackedQuestsJson.Default.Stored);
            if (stored?.Tracked is null) return;
            // Copied with an ordinal comparer so lookups match Save, whatever comparer
            // deserialization produced.
            _all = new SortedDictionary<string, string[]>(stored.Tracked, StringComparer.Ordinal);
            if (_all.TryGetValue(CharacterKey ?? "", out var codes) && codes is not null)
                foreach (var code in codes)
                    if (!string.IsNullOrEmpty(code)) Codes.Add(code);
        }
        catch { /* ignore corrupt file */ }
    }
    public void Save()
    {
        // Other characters' lists are written back only if Load read them first.
        _all[CharacterKey ?? ""] = Codes.ToArray();
        ClientPaths.Save(ClientPaths.ConfigFile, new Stored(_all), TrackedQuestsJson.Default.Stored);
    }

    public sealed record Stored(SortedDictionary<string, string[]> Tracked);
}

[JsonSerializable(typeof(TrackedQuests.Stored))]
internal partial class TrackedQuestsJson : JsonSerializerContext { }
