namespace Renvevik.WorldApi;

using Renvevik.Sim;

/// <summary>
/// The one question the colour rule asks of an <see cref="EntityView"/>, asked
/// once: another entity's kind, faction, <see cref="EntityView.IsPvpFlagged"/>
/// and <see cref="EntityView.IsCompanion"/>, read against your own realm, is
/// their <see cref="FactionRelation"/>.
///
/// The client needs it to colour the nameplate. The rule is
/// <see cref="FactionRules.RelationOf"/>, shared with the server, so the
/// relation this produces is the one the server would judge by. The client
/// passes its own realm and id because neither is on the view.
/// </summary>
public static class FactionView
{
    /// <summary>
    /// The relation to <paramref name="other"/>, as <paramref name="self"/> -
    /// the client's own id - reads them on a <paramref name="realm"/>. Kind,
    /// faction and flags are read off the view itself, because they have to
    /// agree with what the server would compare.
    /// </summary>
    public static FactionRelation RelationOf(RealmType realm, int self, in EntityView other)
        => FactionRules.RelationOf(
            realm, self, other.Kind, other.Faction, other.IsPvpFlagged, other.IsCompanion);

    /// <summary>
    /// The relation to the entity <paramref name="entityId"/> in
    /// <paramref name="views"/>, or <see cref="FactionRelation.Neutral"/> when it
    /// is not among them. The minimap asks this: it has a target as an id and
    /// the views to hand, and should not search for the entity itself.
    /// </summary>
    public static FactionRelation RelationOf(
        RealmType realm, int self, IReadOnlyList<EntityView> views, int entityId)
    {
        // A null list throws instead of being read as "not found", so a null list is never
        // coloured Cross.
        ArgumentNullException.ThrowIfNull(views);
        // This is a linear search, and when two views share an id the first one wins.
        foreach (var view in views)
        {
            if (view.Id == entityId)
            {
                return RelationOf(realm, self, in view);
            }
        }

        // An id missing from the views is coloured Cross rather than throwing, so a stale minimap
        // target still gets a colour.
        return FactionRelation.Neutral;
    }
}
