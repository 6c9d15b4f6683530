namespace Renvevik.Client.Hud;

/// <summary>What kind of combat text a hit shows.</summary>
enum CombatTextKind
{
    /// <summary>Damage dealt.</summary>
    Damage,

    /// <summary>A critical strike.</summary>
    Crit,

    /// <summary>Damage that reached the player.</summary>
    DamageTaken,

    /// <summary>Healing.</summary>
    Heal,

    /// <summary>An evade or a miss.</summary>
    Evade,

    /// <summary>Harm absorbed by a shield.</summary>
    Absorbed,

    /// <summary>Immunity.</summary>
    Immune,

    /// <summary>A kill-save.</summary>
    Saved,

    /// <summary>A mirrored hit.</summary>
    Mirrored,
}
