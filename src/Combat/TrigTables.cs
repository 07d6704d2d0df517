namespace Protocol1401.Combat;

/// <summary>
/// Lookup tables behind FixTrig, 4097 entries each so index 4096 holds the exact endpoint.
/// SinQuarter[i] is round(65536·sin(i/4096 of a quarter turn)) as raw Fix; AtanOctant[i] is
/// round(atan(i/4096)/2π·2^32) in phase units. Every exact value lies at least 6e-5 of a unit from
/// a rounding midpoint, far beyond the few-ulp error of Math.Sin/Math.Atan, so the rounded tables
/// come out the same on every machine.
/// </summary>
internal static class TrigTables
{
    internal static readonly long[] SinQuarter = Build(i => Fix.Scale * Math.Sin(i * (Math.PI / 2) / 4096));
    internal static readonly long[] AtanOctant = Build(i => Math.Atan(i / 4096.0) / (2 * Math.PI) * FixTrig.Full);

    private static long[] Build(Func<int, double> value)
    {
        var table = new long[4097];
        for (int i = 0; i < table.Length; i++) table[i] = (long)Math.Round(value(i));
        return table;
    }
}
