/*
 * Runs a typed read of each file in sixteen category folders, each paired with its Dto type, and
 * adds the read's reason string as a finding for any file that fails. The value read is discarded,
 * because only pass or fail matters here. Findings come out in the order of the Check calls,
 * category by category.
 */
using Renvevik.Content.Typed;

namespace Renvevik.Content.Validation;

/// <summary>Every JSON content file against the .NET typed Dto: an unknown field or the
/// wrong type is a finding (path and message), naming the file itself (story 8.1).</summary>
public sealed class SchemaValidator : IContentValidator
{
    public string Name => "schema";

    public void Validate(ContentSet content, ContentValidationReport report)
    {
        Check<PlayerDefaultsDto>(content, "player", report);
        Check<ZoneDto>(content, "zones", report);
        Check<MobDto>(content, "mobs", report);
        Check<PropDto>(content, "props", report);
        Check<ClassDto>(content, "classes", report);
        Check<ProgressionDto>(content, "progression", report);
        Check<AbilityDto>(content, "abilities", report);
        Check<ItemDto>(content, "items", report);
        Check<LootTableDto>(content, "loot", report);
        Check<NpcDto>(content, "npcs", report);
        Check<VendorDto>(content, "vendors", report);
        Check<QuestDto>(content, "quests", report);
        Check<TalentTreeDto>(content, "talents", report);
        Check<FactionDto>(content, "factions", report);
        Check<CompanionDto>(content, "companions", report);
        // Files under "rules" are read as WearinessDto, which matches the id that
        // WearinessValidator requires of them.
        Check<WearinessDto>(content, "rules", report);
    }

    private void Check<T>(ContentSet content, string category, ContentValidationReport report)
        where T : class
    {
        foreach (ContentFile file in ContentJson.InCategory(content, category))
        {
            // A false return is expected to come with a reason, which becomes the message for that
            // file.
            if (!ContentJson.TryRead<T>(file, out _, out string? reason))
                report.Add(this, file.RelativePath, reason!);
        }
    }
}
