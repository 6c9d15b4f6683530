namespace Renvevik.WorldApi;

using Renvevik.Sim;

/// <summary>
/// A client's remembered picture of which corpses hold loot for it, fed in
/// order through <see cref="OnEvent"/>. The server announces when a corpse
/// gains loot (layout v8) and when it has none left, so the set this keeps is
/// the whole set - the "[Loot]" badge and the minimap dots draw from that.
/// </summary>
public sealed class LootTracker
{
    /// <summary>
    /// The list is kept sorted so BinarySearch works for both insert and removal, and Corpses can
    /// be exposed as ascending.
    /// </summary>
    private readonly List<int> _corpses = [];

    /// <summary>The corpses holding loot, ascending.</summary>
    public IReadOnlyList<int> Corpses => _corpses;

    /// <summary>The window's corpse's loot, or <c>null</c> when the window is shut.</summary>
    public LootView? Window { get; private set; }

    /// <summary>The last failed claim, or <c>null</c> before one.</summary>
    public LootRefusal? LastRefusal { get; private set; }

    /// <summary>Folds one queued event in; returns the id a viewer should select, or 0.</summary>
    public int OnEvent(in SimEvent e, int selfId)
    {
        // Events addressed to someone else are ignored, and a self id of 0 ignores every event.
        if (e.TargetId != selfId || selfId == 0)
        {
            return 0;
        }

        switch (e.Kind)
        {
            case SimEventKind.LootAvailable:
            {
                // Kept ascending by corpse id.
                int at = _corpses.BinarySearch(e.SourceId);
                // A repeated announcement for a corpse already held is a no-op, so the list never
                // holds duplicates.
                if (at < 0)
                {
                    _corpses.Insert(~at, e.SourceId);
                }

                return 0;
            }

            case SimEventKind.LootGone:
                Forget(e.SourceId);
                return 0;

            case SimEventKind.LootOpened:
                // The viewer selects the corpse whose loot was opened.
                return e.SourceId;

            case SimEventKind.LootFailed:
                // The failure code travels in Amount and is narrowed to a byte before being read
                // as a LootFailure.
                byte v = (byte)e.Amount;
                // The serial grows on every failure, so two identical reasons in a row still read
                // as two refusals; the first is 1.
                LastRefusal = new LootRefusal((LootFailure)v, (LastRefusal?.Serial ?? 0) + 1);
                if (v == (byte)LootFailure.NoLoot)
                {
                    // Nothing is left there for this client.
                    Forget(e.SourceId);
                }

                // For these reasons the corpse still matters, so the viewer is told to reselect it
                // and refresh the window.
                return (LootFailure)v is LootFailure.AlreadyTaken
                    or LootFailure.BagsFull or LootFailure.PurseFull
                    ? e.SourceId
                    : 0;

            case SimEventKind.ItemGained:
            case SimEventKind.ItemRemoved:
                // Something was looted out of the window's corpse.
                if (e.Reason == ItemReason.Loot && Window?.CorpseId == e.SourceId)
                {
                    // The window's corpse is returned so the viewer re-reads its changed contents.
                    return e.SourceId;
                }

                break;
        }

        return 0;
    }

    /// <summary>Shows a corpse's loot, or shuts the window when there is none.</summary>
    public void Show(LootView? loot) => Window = loot is null || loot.IsEmpty ? null : loot;

    /// <summary>Closes the window, keeping the badges.</summary>
    public void Close() => Window = null;

    /// <summary>Loses all of it, as the client leaves the world.</summary>
    public void Clear()
    {
        // LastRefusal is not reset here, so its serial keeps counting across a clear.
        _corpses.Clear();
        Window = null;
    }

    private void Forget(int corpseId)
    {
        int at = _corpses.BinarySearch(corpseId);
        if (at >= 0)
        {
            _corpses.RemoveAt(at);
        }

        // Losing the open corpse also shuts the window, so it never shows loot that is gone.
        if (Window?.CorpseId == corpseId)
        {
            Window = null;
        }
    }
}
