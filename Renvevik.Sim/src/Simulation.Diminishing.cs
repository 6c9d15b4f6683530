/*
 * Applies diminishing returns to harmful control auras on players. LimitControl either cancels
 * each new aura or shortens and marks it. ControlEnded starts a category's recovery once its last
 * marked aura is gone. ResetDiminishing wipes every level at once.
 */
namespace Renvevik.Sim;
public sealed partial class Simulation
{
    /// <summary>Limits a harmful control aura's length by diminishing returns, or cancels
    /// it. Applies to player targets only; mobs have no dr (MINDSPEC §6.10).</summary>
    private bool LimitControl(Entity e, Aura aura, ref int durationTicks)
    {
        // Immunity is checked before anything else, so it also cancels auras on mobs and auras
        // from non-player sources.
        if (aura.Harmful && e.IsControlImmune)
        {
            var immune = DuelRules.ImmunityCategoryOf(aura.Kind);
            if (immune is not ControlCategory.None)
            {
                Emit(SimEventKind.ControlImmune, aura.SourceId, e.Id, (byte)immune, SimEventFlags.None,
                     aura.Ability);
                return false;
            }
        }

        var category = DuelRules.CategoryOf(aura.Kind);
        // Non-control, helpful, or mob-targeted auras pass unchanged; only player targets reach
        // the cap below.
        if (category is ControlCategory.None || !aura.Harmful || e.Kind is not EntityKind.Player) return true;
        if (durationTicks > MaxControlTicks) durationTicks = MaxControlTicks;
        // A missing or non-player source still gets the cap, but adds no diminishing level.
        if (!_entities.TryGetValue(aura.SourceId, out var source) || source.Kind is not EntityKind.Player)
            return true;

        var index = (int)category;
        // Both arrays are created together here, which is what lets ResetDiminishing clear
        // DrResetsAt whenever DrLevels exists.
        var levels = e.DrLevels ??= new byte[6];
        var resetsAt = e.DrResetsAt ??= new long[6];
        // Once the recovery time has passed, the category drops back to full length.
        if (levels[index] > 0 && Now >= resetsAt[index]) levels[index] = 0;
        if (levels[index] >= 3)
        {
            Emit(SimEventKind.ControlImmune, aura.SourceId, e.Id, (byte)category, SimEventFlags.None,
                 aura.Ability);
            return false;
        }
        // Each level halves the length, down to at least one tick: three casts of 100 ticks give
        // 100, 50 and 25, and a fourth is refused.
        durationTicks = Math.Max(1, durationTicks >> levels[index]);
        levels[index]++;
        // MaxValue holds the level while any aura of this category is still up; ControlEnded sets
        // the real reset time.
        resetsAt[index] = long.MaxValue;
        aura.Diminished = true;
        return true;
    }

    /// <summary>Starts a category's 18-second recovery once its last aura is gone.</summary>
    private void ControlEnded(Entity e, Aura removed)
    {
        if (!removed.Diminished || e.DrResetsAt is null) return;
        var category = DuelRules.CategoryOf(removed.Kind);
        if (e.Auras is not null)
            foreach (var other in e.Auras)
                if (other.Diminished && DuelRules.CategoryOf(other.Kind) == category) return;
        // Recovery starts only when no other diminished aura of the same category remains, counted
        // from the next tick.
        e.DrResetsAt[(int)category] = Now + 1 + 360;
    }

    private static void ResetDiminishing(Entity e)
    {
        if (e.DrLevels is not null)
        {
            Array.Clear(e.DrLevels);
            Array.Clear(e.DrResetsAt!);
        }
    }
}
