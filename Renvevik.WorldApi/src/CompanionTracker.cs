using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// This session's pets: which one their pet bar drives, and the stance it shows
/// (<c>CompanionStance</c>, <c>docs/features.md</c> "Pets"). Feed every event.
/// </summary>
public sealed class CompanionTracker
{
    /// <summary>
    /// The ids are kept sorted, so Min gives the dominant pet, and an added duplicate is ignored.
    /// </summary>
    private readonly SortedSet<int> _followers = new SortedSet<int>();

    /// <summary>
    /// The owner's dominant pet, or null when they have none: the lowest id.
    /// </summary>
    public int? Id => _followers.Count == 0 ? null : _followers.Min;

    public IReadOnlyCollection<int> Followers => _followers;

    public CompanionStance Stance { get; private set; }

    /// <summary>
    /// The tick until which a pet counts as lost, set when a known pet dies.
    /// </summary>
    public long LostUntilTick { get; private set; }

    /// <summary>
    /// Only events about this owner's pets change state. Without kindOf, a pet's death leaves
    /// LostUntilTick as it was.
    /// </summary>
    public void OnEvent(in SimEvent e, int self, SimContent content,
        Func<int, CompanionDef> kindOf = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        switch (e.Kind)
        {
            // The first pet gives the stance Defending. Later pets keep whatever stance is already
            // set.
            case SimEventKind.Spawned when e.SourceId == self
                && e.TargetId != 0 && e.TargetId != self:
                _followers.Add(e.TargetId);
                if (Stance == CompanionStance.None) Stance = CompanionStance.Guarding;
                break;
            // Remove runs in the guard, so a loss of an unknown id falls through untouched. The
            // stance goes back to Absent only when the last pet is gone.
            case SimEventKind.Left when _followers.Remove(e.TargetId):
                if (_followers.Count == 0) Stance = CompanionStance.None;
                break;
            // A pet we know of died: the lost/wait countdown, sized to its kind
            // (<c>docs/features.md</c> "Death and mortality").
            case SimEventKind.Died when _followers.Contains(e.TargetId):
                // Worked example: a death at tick 1000 with LostWaitTicks 200 sets LostUntilTick
                // to 1200.
                if (kindOf?.Invoke(e.TargetId) is { } k)
                    LostUntilTick = e.Tick + k.LostWaitTicks;
                break;
            // An Attack command forces Defending. A SetStance to Absent is ignored, because only a
            // pet loss may set Absent. With several effects, the last matching one wins.
            case SimEventKind.AbilityUsed when e.SourceId == self && _followers.Count > 0:
                var used = content.AbilityByNumber(e.Ability);
                if (used is null) break;
                foreach (var effect in used.Effects)
                    if (effect is CompanionCommandEffect { Command: CompanionCommandKind.Attack })
                        Stance = CompanionStance.Guarding;
                    else if (effect is CompanionCommandEffect { Command: CompanionCommandKind.SetStance,
                             Stance: not CompanionStance.None } cmd)
                        Stance = cmd.Stance;
                break;
        }
    }

    /// <summary>Forgets every pet, the stance and the lost countdown.</summary>
    public void Clear() { _followers.Clear(); Stance = CompanionStance.None; LostUntilTick = 0; }

    public bool Has(int id) => _followers.Contains(id);

    /// <summary>
    /// The dominant pet among the views, if it is in view right now.
    /// </summary>
    public bool TryFind(IReadOnlyList<EntityView> views, [NotNullWhen(true)] out EntityView? found)
    {
        ArgumentNullException.ThrowIfNull(views);
        if (Id is { } id)
            foreach (var view in views)
                if (view.Id == id) { found = view; return true; }
        found = null;
        return false;
    }
}
