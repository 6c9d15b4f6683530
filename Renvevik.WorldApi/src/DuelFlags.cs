using System.Collections.Generic;
using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// The ground markers the server raised around challenges and duels.
///
/// A duel flag is a world fact: this folds them out of the shared event stream and
/// feeds one list to every viewer, alongside the world's target rings.
/// </summary>
public sealed class DuelFlags
{
    private readonly List<DuelFlag> _flags = new List<DuelFlag>();

    public IReadOnlyList<DuelFlag> Flags => _flags;

    public void OnEvent(in SimEvent e)
    {
        switch (e.Kind)
        {
            // Removing by either id before adding keeps at most one flag per combatant.
            case SimEventKind.DuelStarted:
                // One flag per combatant: a fresh duel by either of them replaces the one
                // they hold (`docs/features.md`, "Dueling").
                var a = e.SourceId;
                var b = e.TargetId;
                _flags.RemoveAll(f => f.Involves(a) || f.Involves(b));
                _flags.Add(new DuelFlag(a, b, DuelRules.FlagOf(in e)));
                break;
            case SimEventKind.DuelDeclined:
            case SimEventKind.DuelEnded:
                // Either outcome ends the duel (`docs/features.md`, "Dueling") and its
                // flag with it.
                var id = e.Kind == SimEventKind.DuelDeclined ? e.TargetId : e.SourceId;
                var other = e.TargetId;
                _flags.RemoveAll(f => f.Involves(id) || f.Involves(other));
                break;
        }
    }

    /// <summary>Drops every flag.</summary>
    public void Clear() => _flags.Clear();
}
