using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// The target-of-target and auras contract: <see cref="ITargetInfo.TargetOfTargetId"/> is the current target's
/// target, otherwise null; <see cref="ITargetInfo.TargetAuras"/> and <see cref="ITargetInfo.OwnAuras"/> are the
/// target's and the player's auras.
/// </summary>
public interface ITargetInfo
{
    /// <summary>
    /// Null when there is no target or the target has none.
    /// </summary>
    int? TargetOfTargetId { get; }

    IReadOnlyList<AuraView> TargetAuras { get; }

    IReadOnlyList<AuraView> OwnAuras { get; }
}

/// <summary>Target selection and auto-attack.</summary>
public interface ITargeting
{
    /// <summary>
    /// Null means no target; SelectTarget(null) clears the selection.
    /// </summary>
    int? TargetId { get; }

    void SelectTarget(int? id);

    void CycleTarget();

    void CycleFriendlyTarget();

    /// <summary>
    /// Toggle can stop an attack, while StartAutoAttack only starts one and does not turn an active
    /// attack off.
    /// </summary>
    void ToggleAutoAttack();

    void StartAutoAttack();

    bool AutoAttack { get; }
}
