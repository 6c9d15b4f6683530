/*
 * Folds the event list into the state hash: the count comes first, then every field of each event
 * in list order. Any change in order or content therefore changes the hash.
 */
namespace Renvevik.Sim;
public sealed partial class Simulation
{
    private static void HashEvents(ref StateHasher hasher, List<SimEvent> events)
    {
        hasher.Add(events.Count);
        foreach (var e in events)
        {
            hasher.Add(e.Tick);
            hasher.Add((int)e.Kind);
            hasher.Add(e.SourceId);
            hasher.Add(e.TargetId);
            hasher.Add(e.Amount);
            hasher.Add((int)e.Flags);
            hasher.Add(e.Ability);
            hasher.Add(e.Item);
            hasher.Add((int)e.Reason);
            hasher.Add(e.Quest);
        }
    }
}
