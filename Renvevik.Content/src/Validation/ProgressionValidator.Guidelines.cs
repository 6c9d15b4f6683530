/*
 * Checks the gear-guideline block and the optional later parts of the mob guideline, each
 * reporting through a caller-supplied need(ok, message) callback instead of returning results.
 * Every check runs independently, so one bad block can yield several findings in one pass. The
 * only early exits are for absent optional later blocks. The mob method also derives an elite's
 * worst-case health and damage at the level cap, but only from inputs that already passed their
 * own range checks.
 */
using System;
using System.Globalization;
using Renvevik.Content.Typed;

namespace Renvevik.Content.Validation;

public sealed partial class ProgressionValidator
{
    // The gear-guideline checks: every per-slot share, quality allowance and guard stays one whole
    // number and under the caps, so a bad number is a finding.
    public static void GearProblems(GearGuidelineDto g, Action<bool, string> need, int maxLevel)
    {
        // A null DTO or callback throws instead of becoming a finding; need is the caller's
        // reporter and is invoked once per rule, with false meaning a problem.
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(need);

        // Weapon DPS is kept in tenths, so the lower bound of 1 means 0.1 DPS and zero is
        // rejected.
        need(g.WeaponDpsBaseTenths is >= 1 and <= MaxWeaponDpsBaseTenths,
            $"gearGuideline.weaponDpsBaseTenths must be from 1 to {MaxWeaponDpsBaseTenths}, was {g.WeaponDpsBaseTenths}.");
        need(g.WeaponDpsTenthsPerLevel is >= 0 and <= MaxWeaponDpsTenthsPerLevel,
            $"gearGuideline.weaponDpsTenthsPerLevel must be from 0 to {MaxWeaponDpsTenthsPerLevel}, was {g.WeaponDpsTenthsPerLevel}.");
        need(g.CasterWeaponPercent is >= 1 and <= MaxGearSharePercent,
            $"gearGuideline.casterWeaponPercent must be from 1 to {MaxGearSharePercent}, was {g.CasterWeaponPercent}.");
        need(g.GreatWeaponPercent is >= 1 and <= MaxGearSharePercent,
            $"gearGuideline.greatWeaponPercent must be from 1 to {MaxGearSharePercent}, was {g.GreatWeaponPercent}.");
        need(g.WeaponSpreadPercent is >= 0 and <= MaxWeaponSpreadPercent,
            $"gearGuideline.weaponSpreadPercent must be from 0 to {MaxWeaponSpreadPercent}, was {g.WeaponSpreadPercent}.");
        need(g.StatHundredthsPerLevel is >= 0 and <= MaxStatHundredthsPerLevel,
            $"gearGuideline.statHundredthsPerLevel must be from 0 to {MaxStatHundredthsPerLevel}, was {g.StatHundredthsPerLevel}.");

        // Each slot share is checked against the same 1 to 200 range; the name in each tuple
        // becomes the JSON-style path in the message.
        var slot = g.SlotPercent;
        foreach (var (name, value) in new[]
        {
            ("weapon", slot.Weapon), ("offHand", slot.OffHand), ("head", slot.Head),
            ("chest", slot.Chest), ("legs", slot.Legs), ("feet", slot.Feet),
        })
        {
            need(value is >= 1 and <= MaxGearSharePercent,
                $"gearGuideline.slotPercent.{name} must be from 1 to {MaxGearSharePercent}, was {value}.");
        }
        var quality = g.QualityPercent;
        foreach (var (name, value) in new[]
        {
            ("poor", quality.Poor), ("common", quality.Common), ("uncommon", quality.Uncommon), ("rare", quality.Rare),
        })
        {
            need(value is >= 1 and <= MaxGearSharePercent,
                $"gearGuideline.qualityPercent.{name} must be from 1 to {MaxGearSharePercent}, was {value}.");
        }
        // Guard shares may be zero, unlike slot and quality shares, and are capped at 49 rather
        // than 200.
        var guard = g.GuardPercent;
        foreach (var (name, value) in new[]
        {
            ("light", guard.Light), ("medium", guard.Medium), ("heavy", guard.Heavy),
        })
        {
            need(value is >= 0 and <= MaxGuardPercent,
                $"gearGuideline.guardPercent.{name} must be from 0 to {MaxGuardPercent} (under half a hit), was {value}.");
        }
        need(g.PriceCopperPerLevelSquared is >= 0 and <= MaxPriceCopperPerLevelSquared,
            $"gearGuideline.priceCopperPerLevelSquared must be from 0 to {MaxPriceCopperPerLevelSquared}, was {g.PriceCopperPerLevelSquared}.");

        // The later block is optional; when it is absent, none of its checks apply and nothing is
        // reported.
        var later = g.Later;
        if (later is null)
        {
            return;
        }
        // fromLevel must leave at least one level above it, so with maxLevel 60 the allowed range
        // is 1 to 59.
        need(later.FromLevel >= 1 && later.FromLevel < maxLevel,
            $"gearGuideline.later.fromLevel must be from 1 to {maxLevel - 1} (below maxLevel), was {later.FromLevel}.");
        need(later.WeaponDpsTenthsPerLevel is >= 0 and <= MaxWeaponDpsTenthsPerLevel,
            $"gearGuideline.later.weaponDpsTenthsPerLevel must be from 0 to {MaxWeaponDpsTenthsPerLevel}, was {later.WeaponDpsTenthsPerLevel}.");
        need(later.StatHundredthsPerLevel is >= 0 and <= MaxStatHundredthsPerLevel,
            $"gearGuideline.later.statHundredthsPerLevel must be from 0 to {MaxStatHundredthsPerLevel}, was {later.StatHundredthsPerLevel}.");
        // heartPercent inside later is optional too; when present, its values may be zero, up to
        // the general share cap.
        var laterHeart = later.HeartPercent;
        if (laterHeart is not null)
        {
            foreach (var (name, value) in new[] { ("light", laterHeart.Light), ("medium", laterHeart.Medium), ("heavy", laterHeart.Heavy) })
            {
                need(value is >= 0 and <= MaxGearSharePercent,
                    $"gearGuideline.later.heartPercent.{name} must be from 0 to {MaxGearSharePercent}, was {value}.");
            }
        }
    }

    // The later mob-guideline checks: the per-level growth stays under its caps, and an elite at
    // maxLevel stays inside the elite caps.
    public static void LaterMobProblems(MobGuidelineDto g, Action<bool, string> need, int maxLevel)
    {
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(need);
        // Without a later block there is nothing to check, because the base mob fields are checked
        // by the caller.
        var later = g.Later;
        if (later is null)
        {
            return;
        }
        // These three results are kept in variables because the cap checks below reuse them as
        // guards.
        bool fromOk = later.FromLevel >= 1 && later.FromLevel < maxLevel;
        bool healthOk = later.EliteHealthTimesHundredthsPerLevel is >= 0 and <= MaxEliteGrowthPerLevel;
        bool damageOk = later.EliteDamagePercentPerLevel is >= 0 and <= MaxEliteGrowthPerLevel;
        need(fromOk, $"mobGuideline.later.fromLevel must be from 1 to {maxLevel - 1} (below maxLevel), was {later.FromLevel}.");
        need(later.HealthPerLevel is >= 0 and <= MaxLaterMobPerLevel,
            $"mobGuideline.later.healthPerLevel must be from 0 to {MaxLaterMobPerLevel}, was {later.HealthPerLevel}.");
        need(later.HitTenthsPerLevel is >= 0 and <= MaxLaterMobPerLevel,
            $"mobGuideline.later.hitTenthsPerLevel must be from 0 to {MaxLaterMobPerLevel}, was {later.HitTenthsPerLevel}.");
        need(healthOk,
            $"mobGuideline.later.eliteHealthTimesHundredthsPerLevel must be from 0 to {MaxEliteGrowthPerLevel}, was {later.EliteHealthTimesHundredthsPerLevel}.");
        need(damageOk,
            $"mobGuideline.later.eliteDamagePercentPerLevel must be from 0 to {MaxEliteGrowthPerLevel}, was {later.EliteDamagePercentPerLevel}.");

        // Counts the levels of growth above fromLevel; fromOk guarantees it is at least 1 where it
        // is used, and long keeps the products below from overflowing even if maxLevel itself is
        // out of range.
        long levels = maxLevel - later.FromLevel;
        // Runs only when fromLevel, the growth and the base multiplier are each valid, so a bad
        // input gives its own finding and not a second, derived one.
        if (fromOk && healthOk && g.EliteHealthTimes is >= 1 and <= MaxEliteHealthTimes)
        {
            // Works in hundredths: for example, base 3 times and 5 hundredths a level over 20
            // levels gives 300 + 100 = 400, which is 4 times and within 100.
            long worst = (long)g.EliteHealthTimes * 100 + (long)later.EliteHealthTimesHundredthsPerLevel * levels;
            need(worst <= MaxEliteHealthTimes * 100L,
                string.Create(CultureInfo.InvariantCulture,
                    $"mobGuideline.later: an elite of level {maxLevel} would have {worst / 100.0:0.##} times the health; at most {MaxEliteHealthTimes} (lower eliteHealthTimesHundredthsPerLevel)."));
        }
        // Same guarding as for health; the base range 100 to 1000 matches the caller's own
        // eliteDamagePercent check.
        if (fromOk && damageOk && g.EliteDamagePercent is >= 100 and <= MaxEliteDamagePercent)
        {
            // Example: base 150% plus 10% a level over 20 levels gives 350%, under the 1000% cap.
            long worst = (long)g.EliteDamagePercent + (long)later.EliteDamagePercentPerLevel * levels;
            need(worst <= MaxEliteDamagePercent,
                $"mobGuideline.later: an elite of level {maxLevel} would hit {worst}% as hard; at most {MaxEliteDamagePercent}% (lower eliteDamagePercentPerLevel).");
        }
    }
}
