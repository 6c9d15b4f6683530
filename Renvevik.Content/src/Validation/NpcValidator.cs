/*
 * Checks each validly read NPC: the name and greeting lengths, that it has at least one role, and
 * that its vendor list and trained class exist. Validate collects the vendor ids, the class ids
 * and the NPCs that quests name once, then runs Problems for each NPC file.
 */
namespace Renvevik.Content.Validation;

using Renvevik.Content.Typed;

public sealed class NpcValidator : IContentValidator
{
    public const int MaxNameLength = 40;
    public const int MaxLineLength = 400;

    public string Name => "npc";

    public void Validate(ContentSet content, ContentValidationReport report)
    {
        var vendors = ZoneValidator.RawIds(content, "vendors");
        var classes = ZoneValidator.RawIds(content, "classes");
        var questNpcs = QuestNpcs(content);
        foreach ((ContentFile file, NpcDto npc) in ContentJson.ReadValid<NpcDto>(content, "npcs"))
        {
            foreach (string problem in Problems(npc, vendors, classes, questNpcs))
                report.Add(this, file.RelativePath, problem);
        }
    }

    /// <summary>Every NPC a quest names: the one it is handed in at, the one that gave it and any talk target.</summary>
    public static HashSet<string> QuestNpcs(ContentSet content)
    {
        ArgumentNullException.ThrowIfNull(content);
        HashSet<string> names = new(StringComparer.Ordinal);
        foreach ((_, QuestDto quest) in ContentJson.ReadValid<QuestDto>(content, "quests"))
        {
            names.Add(quest.Giver);
            names.Add(quest.TurnIn);
            foreach (QuestObjectiveDto objective in quest.Objectives)
            {
                // Only talkTo objectives name NPCs here; targets of other objective kinds are left
                // out of the set.
                if (objective.Kind == "talkTo")
                    names.Add(objective.Target);
            }
        }
        return names;
    }

    public static IEnumerable<string> Problems(NpcDto npc,
        IReadOnlySet<string> vendors, IReadOnlySet<string> classes,
        IReadOnlySet<string>? questNpcs = null)
    {
        ArgumentNullException.ThrowIfNull(npc);
        ArgumentNullException.ThrowIfNull(vendors);
        ArgumentNullException.ThrowIfNull(classes);

        // IsNullOrWhiteSpace runs first, so Length is never read on a null name; a name of only
        // spaces fails, as does a 41-character one.
        if (string.IsNullOrWhiteSpace(npc.Name) || npc.Name.Length > MaxNameLength)
            yield return $"name must be 1 to {MaxNameLength} characters.";
        if (string.IsNullOrWhiteSpace(npc.Greeting) || npc.Greeting.Length > MaxLineLength)
            yield return $"greeting must be 1 to {MaxLineLength} characters.";
        // When no quest set is given, the null fallback treats the NPC as named by no quest, so it
        // then needs a vendor or a trainer class.
        if (npc.Vendor is null && npc.TrainerClass is null && !(questNpcs?.Contains(npc.Id) ?? false))
        {
            yield return "an NPC needs a role: a vendor list (vendor), a class it trains "
                + "(trainerClass), and/or a quest that names it.";
        }
        if (npc.Vendor is { } vendor && !vendors.Contains(vendor))
            yield return "vendor '" + vendor + "' is not a vendor list id.";
        if (npc.TrainerClass is { } trainerClass && !classes.Contains(trainerClass))
            yield return "trainerClass '" + trainerClass + "' is not a class id.";
        // On a non-trainer, a wrong-class line gets only the leave-it-out message; its length is
        // checked only for trainers.
        if (npc.WrongClassLine is { } line)
        {
            if (npc.TrainerClass is null)
                yield return "wrongClassLine is only for trainers; leave it out.";
            else if (string.IsNullOrWhiteSpace(line) || line.Length > MaxLineLength)
                yield return $"wrongClassLine must be 1 to {MaxLineLength} characters.";
        }
    }
}
