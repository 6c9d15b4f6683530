using Renvevik.Content.Typed;

namespace Renvevik.Content.Validation;

/// <summary>Rules every combatant's content file must satisfy: a mob, and the player, who
/// shares the same auto-attack, damage range and swing pace checks a mob has.</summary>
internal static class CombatRules
{
    public static void Check(IContentValidator validator, ContentFile file, ICombatDto c, ContentValidationReport report)
    {
        if (!PlayerDefaultsValidator.IsPositive(c.AttackRange))
            report.Add(validator, file.RelativePath,
                $"attackRange must be a positive number, was {c.AttackRange}.");
        // Each check is independent, so a combatant can get several findings from one file.
        if (c.SwingTimerTicks <= 0)
            report.Add(validator, file.RelativePath,
                $"swingTimerTicks must be positive, was {c.SwingTimerTicks}.");
        if (c.DamageMin <= 0)
            report.Add(validator, file.RelativePath,
                $"damageMin must be positive, was {c.DamageMin}.");
        // Equal minimum and maximum is allowed, meaning a fixed damage value.
        if (c.DamageMin > c.DamageMax)
            report.Add(validator, file.RelativePath,
                $"damageMin ({c.DamageMin}) must not be greater than damageMax ({c.DamageMax}).");
        if (c.RespawnTicks <= 0)
            report.Add(validator, file.RelativePath,
                $"respawnTicks must be positive, was {c.RespawnTicks}.");
    }
}
