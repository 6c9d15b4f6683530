namespace Renvevik.Sim;

/// <summary>
/// Chiavi <b>riservate</b> per le aure di sistema, disgiunte dagli id di abilità, che sono
/// positivi: nessuna di queste può entrare in collisione con un id reale.
/// </summary>
public static class AuraKeys
{
    /// <summary>Demoralizzazione per il danno ricevuto.</summary>
    public const int Shaken = -1;

    /// <summary>
    /// Marcatore a tempo fisso di <see cref="AuraKind.AbilityWearing"/>: separa il suo
    /// intervallo di <i>drop</i> da quello degli altri contatori, nati a tick diversi.
    /// </summary>
    public const int Weariness = -2;

    /// <summary>
    /// Base del blocco delle serrature di lancio per abilità, che cala una per abilità.
    /// </summary>
    private const int LockoutBase = -1000;

    /// <summary>
    /// Chiave della serratura di lancio di <paramref name="ability"/>.
    /// </summary>
    public static int LockoutOf(int ability) => LockoutBase - ability;

    /// <summary>
    /// Abilità a cui appartiene <paramref name="key"/>, o <c>0</c> se la chiave non appartiene alle
    /// serrature.
    /// </summary>
    public static int AbilityOfLockout(int key) => key < LockoutBase ? LockoutBase - key : 0;

    /// <summary>
    /// Abilità a cui appartiene <paramref name="key"/>, qualunque sia il <i>kind</i> dell&apos;aura.
    /// </summary>
    public static int AbilityOf(int key) => key <= 0 ? AbilityOfLockout(key) : key;
}
