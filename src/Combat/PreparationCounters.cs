/*
 * Keeps one 64-bit counter per Kind in a static array sized by the Count entry; Interlocked keeps
 * concurrent increments from being lost and reads whole.
 */
using System.Threading;

namespace Protocol1401.Combat;

/// <summary>Neutral accepted-output counters for platform preparation demand.</summary>
public static class PreparationCounters
{
    public enum Kind
    {
        ZoneGeneration,
        NavigationBake,
        ProfileNavigationPreparation,
        SceneBuild,
        ShaderPreparation,
        CatalogCreation,
        DefinitionPreparation,
        CoreCreation,
        Count
    }

    static readonly long[] Counts = new long[(int)Kind.Count];

    public static void Increment(Kind kind) => Interlocked.Increment(ref Counts[(int)kind]);
    public static long Read(Kind kind) => Interlocked.Read(ref Counts[(int)kind]);
}
