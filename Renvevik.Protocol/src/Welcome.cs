using MessagePack;
using Renvevik.Sim;

namespace Renvevik.Protocol;

/// <summary>
/// The server's answer to a join: the joined character's id and name, the realm's name, the
/// current tick, the fixed-step rate and interest radius the client copies for its prediction,
/// the character's faction, and what kind of server it is talking to.
/// </summary>
[MessagePackObject]
public sealed class Welcome
{
    /// <summary>The joined character's entity id.</summary>
    [Key(0)] public int EntityId { get; set; }

    /// <summary>The realm's content name, served with the welcome; empty against a serving that predates the key.</summary>
    [Key(1)] public string RealmName { get; set; } = string.Empty;

    /// <summary>The current tick, so the client's own clock starts in step.</summary>
    [Key(2)] public long Tick { get; set; }

    /// <summary>The realm's fixed-step rate (ticks per second).</summary>
    [Key(3)] public int TickRate { get; set; }

    /// <summary>The interest-set cull radius (game units).</summary>
    [Key(4)] public float InterestRadius { get; set; }

    /// <summary>The joined character's name.</summary>
    [Key(5)] public string CharacterName { get; set; } = string.Empty;

    /// <summary>The joined character's faction (wire key 9).</summary>
    [Key(9)] public byte Faction { get; set; }

    /// <summary>Realm vs zone. Defaults to <see cref="ServerKind.Realm"/>.</summary>
    [Key(6)] public ServerKind ServerKind { get; set; } = ServerKind.Realm;

    /// <summary>The server's id; empty on a realm server.</summary>
    [Key(7)] public string ServerId { get; set; } = string.Empty;

    /// <summary>
    /// The server's <see cref="Renvevik.Sim.RealmType"/> (key 8); Normal when a pre-type welcome
    /// decodes.
    /// </summary>
    [Key(8)] public Renvevik.Sim.RealmType RealmType { get; set; } = Renvevik.Sim.RealmType.PvE;
}
