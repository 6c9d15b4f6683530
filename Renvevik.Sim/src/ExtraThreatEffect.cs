namespace Renvevik.Sim;

/// <summary>
/// Percentuale di minaccia extra lasciata su ogni bersaglio (DESIGN §20.2).
/// </summary>
public sealed record ExtraThreatEffect(int Percent) : AbilityEffect;
