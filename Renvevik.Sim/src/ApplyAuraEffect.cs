namespace Renvevik.Sim;

/// <summary>
/// Applica un'<see cref="Aura"/> alla caduta dell'abilità. <b>Contributo delle stat
/// come flat additivo</b>: <c>Amount</c> è un delta di valore assoluto, non una percentuale —
/// così un buff somma semplicemente ai totali scalati dal livello (DESIGN §8.2).
/// <para>
/// <c>Amount</c> e <c>WitsPercent</c> possono coesistere sulla stessa aura (Ruggito
/// guerriero): il motore somma l&apos;Amount fisso e quello derivato dalla WIS del lanciatore.
/// </para>
/// <c>Percent</c> è la percentuale (intera) sulla/sulle stat dichiarata nel record.
/// </summary>
public sealed record ApplyAuraEffect(
    AuraKind Kind,
    int DurationTicks,
    int PeriodTicks = 0,
    int MultiplierPercent = 0,
    int Amount = 0,
    int Percent = 0,
    AuraStat Stat = AuraStat.None) : AbilityEffect
{
    /// <summary>
    /// Percentuale della WIS del lanciatore che il motore somma all&apos;<c>Amount</c> fisso.
    /// Default 0.
    /// </summary>
    public int WitsPercent { get; init; }

    /// <summary>
    /// Id dell&apos;abilità di origine per i contatori di consumo
    /// (<see cref="AuraKind.AbilityWearing"/>), senza effetto sul resto degli stati. Solo il motore
    /// costruisce un&apos;aura di consumo; il resto delle abilità lo lascia a <c>null</c>.
    /// </summary>
    public string? AbilityId { get; init; }

    /// <summary>
    /// Totale corretto del contatore a <c>DurationTicks</c>, calcolato dal motore al lancio da
    /// <i>tutti</i> i contatori vivi — vedi <see cref="AuraKind.AbilityWearing"/>. <c>0</c> (default) per
    /// ogni aura che non è un contatore di consumo.
    /// </summary>
    public int AmountForTicks { get; init; }
}
