/*
 * Feeds one ContentSet through a sequence of validators that all append to one shared report.
 * Issues therefore appear grouped in validator order. A validator that finds problems does not
 * stop later validators from running.
 */
namespace Renvevik.Content.Validation;

/// <summary>Runs content validators over a <see cref="ContentSet"/> and collects the report.</summary>
public static class ContentValidationRunner
{
    /// <summary>The validators used by the console tool and the server startup gate.</summary>
    public static IReadOnlyList<IContentValidator> Default { get; } =
    [
        new JsonParseValidator(),
        new DuplicateIdValidator(),
        new SchemaValidator(),
        new IdFormatValidator(),
        new PlayerDefaultsValidator(),
        new MobValidator(),
        new PropValidator(),
        new ZoneValidator(),
        new ClassValidator(),
        new ProgressionValidator(),
        new AbilityValidator(),
        new ItemValidator(),
        new LootTableValidator(),
        new NpcValidator(),
        new VendorValidator(),
        new QuestValidator(),
        new TalentTreeValidator(),
        new FactionValidator(),
        new CompanionValidator(),
        new WearinessValidator(),
    ];

    /// <summary>
    /// Uses the Default list, whose validator instances are created once and reused on every call.
    /// </summary>
    public static ContentValidationReport Run(ContentSet content)
        => Run(content, Default);

    public static ContentValidationReport Run(ContentSet content, IEnumerable<IContentValidator> validators)
    {
        // A fresh report for each run, so separate calls never share issues.
        var report = new ContentValidationReport();
        // Runs in enumeration order; with Default, JSON parse errors come first and duplicate ids
        // second.
        foreach (IContentValidator validator in validators)
            validator.Validate(content, report);
        return report;
    }
}
