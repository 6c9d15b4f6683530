using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// A dead character's state, off the snapshot a viewer already has: the waits and
/// any raise offer (<c>docs/features.md</c> "Death and mortality"). Null while the
/// character is alive.
/// </summary>
#region sample_worldapi_death_view
public readonly record struct DeathView(
    int ReleaseTicksLeft,
    int AutoReturnTicksLeft,
    int RaiseFromId)
{
    /// <summary>The release button is live.</summary>
    public bool CanRelease => ReleaseTicksLeft <= 0;

    /// <summary>A raise offer is awaiting their answer.</summary>
    public bool RaiseOffered => RaiseFromId != 0;

    /// <summary>
    /// Returns null for a living snapshot. For a dead one, the snapshot's respawn countdown becomes
    /// the auto-return wait.
    /// </summary>
    public static DeathView? Of(in EntitySnapshot me)
        => me.IsDead
            ? new DeathView(me.ReleaseTicksLeft, me.RespawnTicksLeft, me.RaiseFromId)
            : null;
}
#endregion
