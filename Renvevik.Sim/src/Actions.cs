namespace Renvevik.Sim;

/// <summary>
/// A proposal by a player to do something this tick.
/// </summary>
public abstract record SimAction(int EntityId, uint Number)
{
    /// <summary>Returns a copy of this action.</summary>
    public virtual SimAction Copy() => this with { };
}

/// <summary>Press an ability from the bar. Index into class abilities.</summary>
public sealed record UseAbilityAction(int EntityId, uint Number, int Ability) : SimAction(EntityId, Number)
{
    /// <summary>
    /// A with-expression with no changes copies every field. The item and slot values are carried
    /// over as they are, not copied further.
    /// </summary>
    public override UseAbilityAction Copy() => this with { };
}

/// <summary>Move one item stack between two slots.</summary>
public sealed record MoveItemAction(int EntityId, uint Number, ItemSlot From, ItemSlot To, int Count) : SimAction(EntityId, Number)
{
    /// <summary>
    /// The covariant return type lets callers keep the concrete type without a cast.
    /// </summary>
    public override MoveItemAction Copy() => this with { };
}
