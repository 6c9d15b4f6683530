namespace Renvevik.Sim;

/// <summary>Vista di sola lettura di un&apos;aura viva (DESIGN §9.8).</summary>
public readonly record struct AuraView(
    int Key,
    int SourceId,
    AuraKind Kind,
    AuraStat Stat,
    int Value,
    long StartTick,
    long EndsTick,
    bool Harmful)
{
    /// <summary>
    /// Tick rimasti dopo <paramref name="tick"/>, mai negativi.
    /// </summary>
    public int TicksLeft(long tick) => (int)Math.Max(0L, EndsTick - (tick + 1));
}
