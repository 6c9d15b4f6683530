namespace Renvevik.Sim;

/// <summary>
/// Area adiacente al bersaglio principale, raccolta dal motore al lancio (DESIGN §20.2).
/// </summary>
public sealed record AreaEffect(
    AreaShape Shape,
    float Radius,
    int MaxTargets,
    int AngleDegrees = 0) : AbilityEffect;
