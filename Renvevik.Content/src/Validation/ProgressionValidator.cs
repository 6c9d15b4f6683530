/*
 * Validates the progression content category: checks that there is exactly one file, then
 * range-checks every field of each file that parsed into a ProgressionDto. Every rule goes through
 * a local Need callback that records a finding against the file's path; the same callback is
 * handed to the static guideline checks in the other half of this class. Only when a file gets no
 * findings from this validator is it mapped into a ProgressionDef and its XP curve walked level by
 * level. That ordering means a single bad number produces one finding rather than also a
 * broken-curve finding.
 */
using System;
using System.Globalization;
using System.Linq;
using Renvevik.Content.Typed;
using Renvevik.Sim;

namespace Renvevik.Content.Validation;

// Validates the progression file: the one number the whole game is measured in (XP to the next
// level) must always be a number that exists.
public sealed partial class ProgressionValidator : IContentValidator
{
    /// <summary>
    /// This name is also compared against recorded issues before the curve check, to find this
    /// validator's findings for a file.
    /// </summary>
    public string Name => "progression";

    // The highest level the content may set.
    public const int MaxLevelCap = 1000;
    /// <summary>
    /// Upper bound on the length of quests.xpPercentByLevelsBelow.
    /// </summary>
    public const int MaxQuestXpSteps = 60;
    /// <summary>
    /// Caps the elite health multiplier both as set and as grown through the later mob guideline at
    /// maxLevel.
    /// </summary>
    public const int MaxEliteHealthTimes = 100;
    public const int MaxEliteDamagePercent = 1000;
    /// <summary>
    /// Upper bound on the number of talent respec price steps; MaxRespecPrice caps each step and
    /// the flat price, in copper.
    /// </summary>
    public const int MaxRespecSteps = 20;
    public const int MaxRespecPrice = 10_000_000;
    // Gear-guideline caps; the guard share stays under half a hit so guard never takes damage to zero.
    public const int MaxWeaponDpsBaseTenths = 10_000;
    public const int MaxWeaponDpsTenthsPerLevel = 1000;
    public const int MaxStatHundredthsPerLevel = 1000;
    public const int MaxGearSharePercent = 200;
    public const int MaxWeaponSpreadPercent = 90;
    public const int MaxGuardPercent = 49;
    public const int MaxPriceCopperPerLevelSquared = 10_000;
    // Per-level caps for the later mob guideline.
    public const int MaxLaterMobPerLevel = 1000;
    /// <summary>
    /// Shared by both elite growth fields: hundredths of health multiplier per level, and damage
    /// percent per level.
    /// </summary>
    public const int MaxEliteGrowthPerLevel = 100;

    public void Validate(ContentSet content, ContentValidationReport report)
    {
        // One second and one hour, in ticks.
        const int RespecMinTicks = 20;
        // 72,000 is 3,600 seconds at the 20 ticks a second implied by RespecMinTicks.
        const int CorpseMaxTicks = 72_000;

        // A count other than one is reported under the category folder, but each file that did
        // parse is still checked below.
        int progressionFiles = content.InCategory("progression").Count();
        if (progressionFiles != 1)
            report.Add(this, "progression/", $"Expected exactly one progression file, found {progressionFiles}.");

        foreach (var (file, d) in content.ReadValid<ProgressionDto>("progression"))
        {
            string path = file.RelativePath;

            // Captures path and report, so every finding, including those from the static
            // guideline checks it is passed to, lands on the current file.
            void Need(bool ok, string message)
            {
                if (!ok)
                    report.Add(this, path, message);
            }
            Need(d.MaxLevel >= 1 && d.MaxLevel <= MaxLevelCap,
                $"maxLevel must be from 1 to {MaxLevelCap}, was {d.MaxLevel}.");
            Need(d.KillXpBase >= 1, $"killXpBase must be at least 1, was {d.KillXpBase}.");
            Need(d.KillXpStep >= 0, $"killXpStep must be 0 or more, was {d.KillXpStep}.");
            Need(PlayerDefaultsValidator.IsPositive(d.KillsWorthFactor), $"killsWorthFactor must be a positive number, was {d.KillsWorthFactor}.");
            // Non-finite values such as NaN or infinity are rejected alongside values outside 0 to
            // 10 inclusive.
            Need(float.IsFinite(d.KillsWorthPower) && d.KillsWorthPower >= 0f && d.KillsWorthPower <= 10f, $"killsWorthPower must be from 0 to 10, was {d.KillsWorthPower}.");
            Need(d.KillsWorthPlateau >= 1, $"killsWorthPlateau must be at least 1, was {d.KillsWorthPlateau}.");
            var plateau = d.LaterPlateau;
            if (plateau is not null)
            {
                Need(plateau.FromLevel >= 2 && plateau.FromLevel < d.MaxLevel,
                    $"laterPlateau.fromLevel must be from 2 to {d.MaxLevel - 1} (below maxLevel), was {plateau.FromLevel}.");
                // The later plateau may only lower or keep the kills-worth plateau, never raise
                // it.
                Need(plateau.KillsWorth >= 1 && plateau.KillsWorth <= d.KillsWorthPlateau,
                    $"laterPlateau.killsWorth must be from 1 to killsWorthPlateau ({d.KillsWorthPlateau}), was {plateau.KillsWorth}.");
            }
            Need(d.XpRoundTo >= 1, $"xpRoundTo must be at least 1, was {d.XpRoundTo}.");
            Need(PlayerDefaultsValidator.IsPositive(d.PaceKillsPerHour), $"paceKillsPerHour must be a positive number, was {d.PaceKillsPerHour}.");
            Need(d.PaceGrowthPercentPerLevel >= 0, $"paceGrowthPercentPerLevel must be 0 or more, was {d.PaceGrowthPercentPerLevel}.");

            var ld = d.LevelDifference;
            Need(ld.AbovePercentPerLevel >= 0, $"levelDifference.abovePercentPerLevel must be 0 or more, was {ld.AbovePercentPerLevel}.");
            Need(ld.AboveMaxPercent >= 0, $"levelDifference.aboveMaxPercent must be 0 or more, was {ld.AboveMaxPercent}.");
            Need(ld.BelowPercentPerLevel >= 0, $"levelDifference.belowPercentPerLevel must be 0 or more, was {ld.BelowPercentPerLevel}.");
            Need(ld.GrayLevelsBelow >= 1, $"levelDifference.grayLevelsBelow must be at least 1, was {ld.GrayLevelsBelow}.");
            // Every non-gray mob must give some XP, or killing what you have outgrown quietly stops
            // helping to advance and the player stalls where the content says otherwise.
            Need((long)(ld.GrayLevelsBelow - 1) * ld.BelowPercentPerLevel < 100L,
                $"levelDifference: a mob {ld.GrayLevelsBelow - 1} levels below would give {100 - ((ld.GrayLevelsBelow - 1) * ld.BelowPercentPerLevel)}% XP; lower belowPercentPerLevel or grayLevelsBelow so every non-gray mob gives some XP.");
            Need(ld.OrangeLevelsAbove >= 1, $"levelDifference.orangeLevelsAbove must be at least 1, was {ld.OrangeLevelsAbove}.");
            // Equal values are allowed, which gives no orange band beyond its first level.
            Need(ld.RedLevelsAbove >= ld.OrangeLevelsAbove,
                $"levelDifference.redLevelsAbove ({ld.RedLevelsAbove}) must not be below orangeLevelsAbove ({ld.OrangeLevelsAbove}).");

            var stats = d.Stats;
            Need(stats.HealthBase >= 0, $"stats.healthBase must be 0 or more, was {stats.HealthBase}.");
            Need(stats.HealthPerHeart >= 1, $"stats.healthPerHeart must be at least 1, was {stats.HealthPerHeart}.");
            Need(stats.BrawnPerDamageSecond >= 1,
                $"stats.brawnPerDamageSecond must be at least 1, was {stats.BrawnPerDamageSecond}.");
            Need(stats.CritBaseTenths >= 0, $"stats.critBaseTenths must be 0 or more, was {stats.CritBaseTenths}.");
            Need(stats.CritTenthsPerGrace >= 0, $"stats.critTenthsPerGrace must be 0 or more, was {stats.CritTenthsPerGrace}.");
            Need(stats.GuardBase >= 1, $"stats.guardBase must be at least 1, was {stats.GuardBase}.");
            Need(stats.GuardPerAttackerLevel >= 0, $"stats.guardPerAttackerLevel must be 0 or more, was {stats.GuardPerAttackerLevel}.");

            var guide = d.MobGuideline;
            Need(guide.HealthBase >= 1, $"mobGuideline.healthBase must be at least 1, was {guide.HealthBase}.");
            Need(guide.HealthPerLevel >= 0, $"mobGuideline.healthPerLevel must be 0 or more, was {guide.HealthPerLevel}.");
            // Hits are in tenths, so 10 is the smallest whole hit of 1.
            Need(guide.HitBaseTenths >= 10, $"mobGuideline.hitBaseTenths must be at least 10 (a hit of 1), was {guide.HitBaseTenths}.");
            Need(guide.HitTenthsPerLevel >= 0, $"mobGuideline.hitTenthsPerLevel must be 0 or more, was {guide.HitTenthsPerLevel}.");
            Need(guide.EliteHealthTimes is >= 1 and <= MaxEliteHealthTimes,
                $"mobGuideline.eliteHealthTimes must be from 1 to {MaxEliteHealthTimes}, was {guide.EliteHealthTimes}.");
            Need(guide.EliteDamagePercent is >= 100 and <= MaxEliteDamagePercent,
                $"mobGuideline.eliteDamagePercent must be from 100 to {MaxEliteDamagePercent}, was {guide.EliteDamagePercent}.");
            // The static checks report through the same Need, so their findings count toward the
            // curve gate below.
            LaterMobProblems(guide, Need, d.MaxLevel);
            GearProblems(d.GearGuideline, Need, d.MaxLevel);

            var regen = d.OutOfCombat;
            Need(regen.HealthPercentPerSecond is >= 1 and <= 100,
                $"outOfCombat.healthPercentPerSecond must be from 1 to 100, was {regen.HealthPercentPerSecond}.");
            Need(regen.ResourcePercentPerSecond is >= 0 and <= 100,
                $"outOfCombat.resourcePercentPerSecond must be from 0 to 100, was {regen.ResourcePercentPerSecond}.");

            // The corpse window must start at one second or more and end within an hour, with
            // maxTicks never below minTicks.
            Need(d.Corpse.MinTicks is >= RespecMinTicks and <= CorpseMaxTicks,
                $"corpse.minTicks must be from {RespecMinTicks} (1 s) to {CorpseMaxTicks} (1 hour), was {d.Corpse.MinTicks}.");
            Need(d.Corpse.MaxTicks >= d.Corpse.MinTicks && d.Corpse.MaxTicks <= CorpseMaxTicks,
                $"corpse.maxTicks must be from corpse.minTicks ({d.Corpse.MinTicks}) to {CorpseMaxTicks} (1 hour), was {d.Corpse.MaxTicks}.");
            Need(d.Training.CopperPerLevelSquared >= 0,
                $"training.copperPerLevelSquared must be 0 or more, was {d.Training.CopperPerLevelSquared}.");

            Need(d.Quests.CopperPerXpPercentAtMaxLevel is >= 0 and <= 100_000,
                $"quests.copperPerXpPercentAtMaxLevel must be from 0 to 100000, was {d.Quests.CopperPerXpPercentAtMaxLevel}.");
            var xpByGap = d.Quests.XpPercentByLevelsBelow;
            Need(xpByGap.Count >= 1 && xpByGap.Count <= MaxQuestXpSteps,
                $"quests.xpPercentByLevelsBelow must have 1 to {MaxQuestXpSteps} entries, had {xpByGap.Count}.");
            // Each entry must be 1 to 100 and no higher than the one before, so [100, 90, 90, 50]
            // passes and [100, 80, 85] is reported at index 2.
            for (int i = 0; i < xpByGap.Count; i++)
            {
                Need(xpByGap[i] is >= 1 and <= 100, $"quests.xpPercentByLevelsBelow[{i}] must be from 1 to 100 (never zero), was {xpByGap[i]}.");
                // The message is built even when the check passes, so Math.Max keeps the index at
                // 0 for i == 0 instead of -1, which would throw.
                Need(i == 0 || xpByGap[i] <= xpByGap[i - 1],
                    $"quests.xpPercentByLevelsBelow[{i}] must not be above the entry before ({xpByGap[Math.Max(0, i - 1)]}), was {xpByGap[i]}.");
            }
            // A quest at your own level pays its full XP.
            Need(xpByGap.Count == 0 || xpByGap[0] == 100,
                $"quests.xpPercentByLevelsBelow[0] (a quest at your level) must be 100, was {(xpByGap.Count > 0 ? xpByGap[0] : 0)}.");

            var talents = d.Talents;
            // When maxLevel is below 1, it has already been reported, so only the lower bound on
            // firstLevel is checked.
            Need(talents.FirstLevel >= 1 && (d.MaxLevel < 1 || talents.FirstLevel <= d.MaxLevel),
                $"talents.firstLevel must be from 1 to maxLevel ({d.MaxLevel}), was {talents.FirstLevel}.");
            Need(talents.RespecPrices.Count is >= 1 and <= MaxRespecSteps,
                $"talents.respecPrices must have 1 to {MaxRespecSteps} entries, had {talents.RespecPrices.Count}.");
            for (int i = 0; i < talents.RespecPrices.Count; i++)
            {
                Need(talents.RespecPrices[i] is >= 0 and <= MaxRespecPrice,
                    $"talents.respecPrices[{i}] must be from 0 to {MaxRespecPrice} copper, was {talents.RespecPrices[i]}.");
                // Prices must not decrease from one step to the next; equal steps are allowed.
                Need(i == 0 || talents.RespecPrices[i] >= talents.RespecPrices[i - 1],
                    $"talents.respecPrices[{i}] must not be below the entry before ({talents.RespecPrices[Math.Max(0, i - 1)]}), was {talents.RespecPrices[i]}.");
            }
            Need(talents.RespecDiscountTicks >= RespecMinTicks,
                $"talents.respecDiscountTicks must be at least {RespecMinTicks} (1 s), was {talents.RespecDiscountTicks}.");
            Need(talents.FlatRespecBelowLevel >= 1,
                $"talents.flatRespecBelowLevel must be at least 1, was {talents.FlatRespecBelowLevel}.");
            Need(talents.FlatRespecPrice is >= 0 and <= MaxRespecPrice,
                $"talents.flatRespecPrice must be from 0 to {MaxRespecPrice} copper, was {talents.FlatRespecPrice}.");
            // Capstones require 26 points each, and two combined must need more levels than exist.
            const int CapstonePoints = 26;
            // Talent points at the cap, one for each level from firstLevel, clamped at 0: maxLevel
            // 60 with firstLevel 10 gives 51, under 52; firstLevel 9 gives 52 and is reported.
            int topTish = Math.Max(0, d.MaxLevel - talents.FirstLevel + 1);
            // A firstLevel below 1 has already been reported, so this derived check is skipped for
            // it.
            Need(talents.FirstLevel < 1 || topTish < 2 * CapstonePoints,
                $"the level cap gives {topTish} talent points (maxLevel {d.MaxLevel} - (talents.firstLevel {talents.FirstLevel} - 1)); it must stay below {2 * CapstonePoints} (twice a capstone's {CapstonePoints}), so no character can buy two capstones.");

            // Only check the curve when the file itself is sound; one bad number is reported, not
            // reported a second time as a broken curve.
            if (!report.Issues.Any(i => i.Validator == Name && i.RelativePath == path))
                CheckCurve(path, SimContentLoader.MapProgression(d), report);
        }
    }

    /// <summary>
    /// Walks the curve from level 1 up to but not including the cap, since the top level has no
    /// next level. It stops at the first problem, so each file gets at most one curve finding.
    /// </summary>
    private void CheckCurve(string path, ProgressionDef progression, ContentValidationReport report)
    {
        // Upper bound for the XP of any single level.
        const int PerLevelXpCap = 1_073_741_823;
        for (int level = 1; level < progression.MaxLevel; level++)
        {
            int needed = progression.XpToNext(level);
            // A zero, negative or oversized requirement is reported and ends the walk.
            if (needed <= 0 || needed > PerLevelXpCap)
            {
                report.Add(this, path, string.Create(CultureInfo.InvariantCulture,
                    $"level {level} would need {needed} XP; the curve must give every level a positive amount below {PerLevelXpCap}."));
                return;
            }
            // Requirements may stay flat but not drop: 1000 at level 4 followed by 900 at level 5
            // is reported as a falling curve.
            if (level > 1 && needed < progression.XpToNext(level - 1))
            {
                report.Add(this, path, string.Create(CultureInfo.InvariantCulture,
                    $"the curve falls: level {level} needs {needed} XP, less than level {level - 1} ({progression.XpToNext(level - 1)})."));
                return;
            }
        }
    }
}
