using Renvevik.Content.Typed;
using Renvevik.Content.Validation;

namespace Renvevik.Content.Editing;

/// <summary>D-20: NPC content editing. The pure half of the NPC authoring cycle. Trainer class and wrong-class line go together: clearing the class clears the line.</summary>
public static class NpcEdits
{
    /// <summary>
    /// Sentinel shown in choice lists for "no value"; the vendor and class setters map it back to
    /// null, so it is never stored on the NPC.
    /// </summary>
    public const string None = "(none)";

    public static string NpcPath(string id) => $"npcs/{id}.json";

    public static NpcDto NewNpc(string id, string name) =>
        new() { Id = id, Name = name, Greeting = "PLACEHOLDER: Well met." };

    /// <summary>The forms. Vendor shows "(none)" plus every authored vendor, trainerClass "(none)" plus every class, where the class choice reveals Wrong-class line exactly when chosen.</summary>
    public static IReadOnlyList<FormField<NpcDto>> Fields(
        NpcDto npc,
        IReadOnlyList<string> vendorIds,
        IReadOnlyList<string> classIds)
    {
        ArgumentNullException.ThrowIfNull(npc);
        ArgumentNullException.ThrowIfNull(vendorIds);
        ArgumentNullException.ThrowIfNull(classIds);

        var fields = new List<FormField<NpcDto>>
        {
            ContentForms.LongTextField<NpcDto>("name", "Name", 40, "What players see over its head, 1 to 40 characters.",
                n => n.Name, (n, v) => n with { Name = v }),
            ContentForms.LongTextField<NpcDto>("greeting", "Greeting", 400, "What it says when you talk to it (right-click).",
                n => n.Greeting, (n, v) => n with { Greeting = v }),
            ContentForms.ChoiceField<NpcDto>("vendor", "Sells from", [None, .. vendorIds],
                "The vendor list it sells (Content > Vendors), or (none).",
                n => n.Vendor ?? None, (n, v) => SetVendor(n, v == None ? null : v)),
            ContentForms.ChoiceField<NpcDto>("trainerClass", "Trains class", [None, .. classIds],
                "The class it teaches abilities and ranks to, or (none).",
                n => n.TrainerClass ?? None, (n, v) => SetTrainerClass(n, v == None ? null : v)),
        };
        // The wrong-class field is built from the NPC as passed in, so choosing a class only
        // reveals it once the form is rebuilt from the edited NPC.
        if (npc.TrainerClass is not null)
            fields.Add(ContentForms.LongTextField<NpcDto>("wrongClassLine", "Wrong-class line", 400,
                "What it says to a character of another class. Empty: a default line.",
                n => n.WrongClassLine ?? string.Empty, (n, v) => SetWrongClassLine(n, v)));
        return fields;
    }

    public static NpcDto SetVendor(NpcDto npc, string? vendorId)
    {
        ArgumentNullException.ThrowIfNull(npc);
        // Null and empty both mean no vendor, so the stored Vendor is either null or a non-empty
        // id.
        return npc with { Vendor = string.IsNullOrEmpty(vendorId) ? null : vendorId };
    }

    /// <summary>Choosing "(none)" also clears a now-orphaned wrong-class line.</summary>
    public static NpcDto SetTrainerClass(NpcDto npc, string? classId)
    {
        ArgumentNullException.ThrowIfNull(npc);
        // Clearing the class also drops the wrong-class line, keeping the rule that a line exists
        // only alongside a trainer class.
        return string.IsNullOrEmpty(classId)
            ? npc with { TrainerClass = null, WrongClassLine = null }
            : npc with { TrainerClass = classId };
    }

    public static NpcDto SetWrongClassLine(NpcDto npc, string? line)
    {
        ArgumentNullException.ThrowIfNull(npc);
        // Whitespace-only text counts as empty and is stored as null, which leaves the default
        // line in effect.
        return npc with { WrongClassLine = string.IsNullOrWhiteSpace(line) ? null : line };
    }

    /// <summary>
    /// D-21: the NpcValidator sweep for one NPC against the authored vendors and classes. <paramref name="questNpcs"/>, when given, is the set of npcs the quests talk to.
    /// </summary>
    public static IReadOnlyList<string> Problems(
        NpcDto npc,
        IEnumerable<string> vendorIds,
        IEnumerable<string> classIds,
        IEnumerable<string>? questNpcs = null)
    {
        ArgumentNullException.ThrowIfNull(vendorIds);
        ArgumentNullException.ThrowIfNull(classIds);
        // Copies the inputs into ordinal hash sets, so lookups are case-sensitive and duplicates
        // collapse; a null questNpcs stays null.
        return
        [
            .. NpcValidator.Problems(
                npc,
                vendorIds.ToHashSet(StringComparer.Ordinal),
                classIds.ToHashSet(StringComparer.Ordinal),
                questNpcs?.ToHashSet(StringComparer.Ordinal)),
        ];
    }

    /// <summary>The npcs a quest set talks to: every quest's giver, turn-in, and talkTo objective targets.</summary>
    public static IReadOnlyList<string> QuestNpcs(IEnumerable<QuestDto> quests)
    {
        ArgumentNullException.ThrowIfNull(quests);
        // Giver and turn-in are taken as they stand for every quest; only objectives of kind
        // "talkTo" add targets, and ordinal Distinct keeps the first occurrence of each id.
        return
        [
            .. quests
                .SelectMany(q => new[] { q.Giver, q.TurnIn }
                    .Concat(q.Objectives.Where(o => o.Kind == "talkTo").Select(o => o.Target)))
                .Distinct(StringComparer.Ordinal),
        ];
    }
}
