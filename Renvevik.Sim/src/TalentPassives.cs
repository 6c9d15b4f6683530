namespace Renvevik.Sim;

/// <summary>Everything your spent points add to your own character, summed once (<see langword="docs/talents.md"/>).</summary>
public readonly record struct TalentPassives(
    int CritTenths,
    int Guard,
    int MaxHealth,
    int MaxResource,
    int Threat,
    int HealingReceived,
    int AutoAttack,
    int CompanionHealth = 0,
    int CompanionDamage = 0)
{
    /// <summary>Nothing to add — the fold's identity.</summary>
    public bool IsEmpty => this == default;
}
