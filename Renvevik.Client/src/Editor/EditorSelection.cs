namespace Renvevik.Client.Editor;

/// <summary>
/// What the click-to-select tool currently has in hand.
/// </summary>
public enum SelectionKind
{
    /// <summary>
    /// Value and Key carry nothing here.
    /// </summary>
    None,

    /// <summary>A world entity; Value holds its EntityId.</summary>
    Entity,

    /// <summary>A spawn point; Key holds its zone-local id.</summary>
    SpawnPoint,

    /// <summary>The zone's player spawn.</summary>
    PlayerSpawn,

    /// <summary>A prop; Key holds its zone-local id.</summary>
    Prop,

    /// <summary>The zone itself: its far corner sets its size.</summary>
    Zone,

    /// <summary>A buried spirit point; Key holds its zone-local id.</summary>
    SpiritPoint,

    /// <summary>A piece of the start zone's content; Key holds its zone-local id.</summary>
    Waypoint,

    /// <summary>A piece of the start zone's content; Key holds its zone-local id.</summary>
    Region,

    /// <summary>A piece of the start zone's content; Key holds its zone-local id.</summary>
    Marker,

    /// <summary>An NPC; Key holds its npcId exactly as the world reports it.</summary>
    Npc,
}

/// <summary>
/// The entity, record, or NPC the editor currently holds — whichever the most recent
/// click plan named, and none when there is none.
/// </summary>
internal readonly record struct EditorSelection(SelectionKind Kind, int Value = 0, string Key = "")
{
    /// <summary>
    /// Compares equal to any selection made with SelectionKind.None and the default Value and Key,
    /// because record structs compare by value.
    /// </summary>
    public static readonly EditorSelection None = new(SelectionKind.None);

    /// <summary>
    /// Entities use Value; Key stays empty so that two selections of the same entity compare equal.
    /// </summary>
    public static EditorSelection Entity(int id) => new(SelectionKind.Entity, id, "");

    /// <summary>
    /// Content kinds use Key, and Value stays 0. Waypoint, Region and Marker have no factory here
    /// and are built with the constructor.
    /// </summary>
    public static EditorSelection Spawn(string id) => new(SelectionKind.SpawnPoint, 0, id);

    public static EditorSelection Prop(string id) => new(SelectionKind.Prop, 0, id);

    public static EditorSelection Spirit(string id) => new(SelectionKind.SpiritPoint, 0, id);

    public static EditorSelection Npc(string id) => new(SelectionKind.Npc, 0, id);

    /// <summary>
    /// True for the kinds that name a piece of the start zone's content, rather than a live
    /// entity or an NPC the server places.
    /// </summary>
    public bool IsContent =>
        Kind is SelectionKind.SpawnPoint or SelectionKind.Prop
            or SelectionKind.SpiritPoint or SelectionKind.Waypoint
            or SelectionKind.Region or SelectionKind.Marker;
}
