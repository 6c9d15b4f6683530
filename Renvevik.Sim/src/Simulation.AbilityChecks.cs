namespace Renvevik.Sim;
public sealed partial class Simulation
{
    /// <summary>A cast's cost, after any free-heal aura the caster has (faq #91).</summary>
    private static int CostOf(Entity user, AbilityDef ability)
        => ability.Cost > 0 && ability.IsHeal && HasAuraKind(user, AuraKind.FreeHeals) ? 0 : ability.Cost;

    private static bool HasAuraKind(Entity e, AuraKind kind)
    {
        if (e.Auras is not null) foreach (var aura in e.Auras) if (aura.Kind == kind) return true;
        return false;
    }

    /// <summary>An out-of-combat-only ability can't fire, or complete, while in combat (faq #113).</summary>
    private static AbilityFailure? CheckCombat(Entity user, AbilityDef ability)
        => ability.OutOfCombatOnly && user.InCombat ? AbilityFailure.InCombat : null;

    /// <summary>An attacking ability can't be cast while its target is locked out by the same one (faq #108).</summary>
    private static AbilityFailure? CheckLockout(AbilityDef ability, int number, Entity target)
    {
        // With no lockout ticks on the ability, no lockout is checked and none is stamped.
        if (ability.TargetLockoutTicks <= 0 || target.Auras is null) return null;
        var key = AuraKeys.LockoutOf(number);
        foreach (var aura in target.Auras) if (aura.Key == key) return AbilityFailure.TargetLockedOut;
        return null;
    }

    /// <summary>Applies (or refreshes) the per-target lockout stamped on completion (faq #108).</summary>
    private void PutLockout(Entity user, Entity target, AbilityDef ability, int number)
    {
        // Dead targets get no lockout.
        if (ability.TargetLockoutTicks <= 0 || target.IsDead) return;
        PutAura(target, new Aura { Key = AuraKeys.LockoutOf(number), Ability = number, SourceId = user.Id,
            Kind = AuraKind.Lockout }, ability.TargetLockoutTicks);
    }

    /// <summary>The cast's length after any faster-cast aura, which it consumes (faq #114).</summary>
    private int FasterCast(Entity caster, int number, int ticks)
    {
        for (var i = 0; caster.Auras is not null && i < caster.Auras.Count; i++)
        {
            var aura = caster.Auras[i];
            if (aura.Kind == AuraKind.FasterCast && aura.ForAbility == number)
            {
                // The aura is used up by the first cast of its ability.
                RemoveAura(caster, i);
                // The percent is taken out of InCombatTicks, not out of 100. With InCombatTicks at
                // 100, a 30 percent aura turns 40 ticks into 28.
                return Math.Max(1, ticks * (InCombatTicks - aura.Percent) / InCombatTicks); // rounds down
            }
        }
        return ticks;
    }

    /// <summary>A purify can't fire with nothing its target could shake off (faq #146).</summary>
    private static AbilityFailure? CheckCleansable(AbilityDef ability, Entity target)
    {
        foreach (var effect in ability.Effects)
            if (effect is CleanseEffect && NewestHarmful(target) is null) return AbilityFailure.NothingToRemove;
        return null;
    }
}
