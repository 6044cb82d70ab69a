/*
 * In-memory counters of the uses that the anonymous usage statistics report: GO presses and
 * requests to the scene assistant. Take hands the counts over and starts again from zero.
 */
namespace DorviVex.Core;

/// <summary>Compteurs d'utilisation du process, pour les statistiques anonymes.</summary>
public static class UsageCounters
{
    static int go, assistant;

    /// <summary>Un GO de plus.</summary>
    public static void CountGo() => Interlocked.Increment(ref go);

    /// <summary>Une demande de plus à l'assistant de scène.</summary>
    public static void CountAssistant() => Interlocked.Increment(ref assistant);

    /// <summary>Rend les compteurs depuis la dernière prise et les remet à zéro.</summary>
    public static (int Go, int Assistant) Take() =>
        (Interlocked.Exchange(ref go, 0), Interlocked.Exchange(ref assistant, 0));
}
