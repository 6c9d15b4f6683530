/*
 * Checks the weariness settings: at most one file may sit in "rules", and each one that reads as a
 * WearinessDto must have the right id and tick and percent values in range. The optional "later"
 * block's fromLevel is bounded by the level cap from the first progression file that reads, or by
 * 1000 when none does. Having no rules file at all raises no finding.
 */
using Renvevik.Content.Typed;
using Renvevik.Sim;

namespace Renvevik.Content.Validation;

/// <summary>The world's weariness rules: the one rules/weariness.json must be well formed.</summary>
public sealed class WearinessValidator : IContentValidator
{
    /// <summary>Ten minutes: weariness starts no later than this.</summary>
    public const int MaxStartAfterTicks = 12000;

    /// <summary>Five minutes a step window: much longer and there is no threshold to cross in any
    /// play session.</summary>
    public const int MaxStepTicks = 6000;

    public string Name => "weariness";

    public void Validate(ContentSet content, ContentValidationReport report)
    {
        int files = ContentJson.InCategory(content, "rules").Count();
        // The count problem is reported once against the folder, not per file. Each file found is
        // still checked below.
        if (files > 1)
            report.Add(this, "rules/", $"Expected at most one rules file (rules/weariness.json), found {files}.");

        int maxLevel = ContentJson.ReadValid<ProgressionDto>(content, "progression")
            .Select(p => (int?)p.Value.MaxLevel).FirstOrDefault() ?? 1000;

        foreach ((ContentFile file, WearinessDto dto) in ContentJson.ReadValid<WearinessDto>(content, "rules"))
        {
            string path = file.RelativePath;
            // Adds the message only when the condition fails. It closes over path, so each finding
            // lands on the file currently being checked.
            void Need(bool ok, string message) { if (!ok) report.Add(this, path, message); }

            Need(dto.Id == "weariness",
                $"the only rules file is Weariness: id must be 'weariness', was '{dto.Id}'.");
            Need(dto.StartAfterTicks is >= 0 and <= MaxStartAfterTicks,
                $"startAfterTicks must be from 0 to {MaxStartAfterTicks} (10 minutes), was {dto.StartAfterTicks}.");
            // The lower bound is one second's worth of ticks, Simulation.TickRate.
            Need(dto.StepTicks is >= Simulation.TickRate and <= MaxStepTicks,
                $"stepTicks must be from {Simulation.TickRate} (1 s) to {MaxStepTicks} (5 minutes), was {dto.StepTicks}.");
            Need(dto.StepPercent is >= 1 and <= 100,
                $"stepPercent must be from 1 to 100, was {dto.StepPercent}.");
            Need(dto.FloorPercent is >= 1 and <= 100,
                $"floorPercent must be from 1 to 100 (healing never stops entirely), was {dto.FloorPercent}.");

            WearinessLaterDto? later = dto.Later;
            if (later is not null)
            {
                // fromLevel must be strictly below the cap. With maxLevel 20, values 1 to 19 pass
                // and 20 fails.
                Need(later.FromLevel is >= 1 && later.FromLevel < maxLevel,
                    $"later.fromLevel must be from 1 to {maxLevel - 1} (below maxLevel), was {later.FromLevel}.");
                Need(later.FloorPercent is >= 1 and <= 100,
                    $"later.floorPercent must be from 1 to 100 (healing never stops entirely), was {later.FloorPercent}.");
            }
        }
    }
}
