namespace Renvevik.Sim;

/// <summary>
/// A graveyard's place: where a dead character's spirit may be restored.
///
/// <para>
/// What matters are the <b>where</b> and the <b>who-may-use-it</b>, because they
/// decide whether a character dies into somewhere they can be restored rather
/// than a dead end.
/// </para>
/// </summary>
public sealed record SpiritPointDef(string Id, GroundPoint Position)
{
    /// <summary>
    /// The faction whose characters this graveyard restores.
    /// </summary>
    public string FactionId { get; init; }
}
