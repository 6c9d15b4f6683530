namespace Renvevik.Sim;

/// <summary>
/// Fissa l&apos;ingaggio degli avversari finché dura, con l&apos;ultima attivazione che vince
/// (DESIGN §17.3).
/// </summary>
public sealed record TauntEffect(int Ticks) : AbilityEffect;
