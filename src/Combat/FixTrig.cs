/*
 * Evaluates sine, cosine and two-argument arctangent on a 32-bit phase scale. Each input is folded
 * into one quadrant or octant, and the result is interpolated linearly between neighbouring
 * TrigTables entries using an 18-bit fraction.
 */
namespace Protocol1401.Combat;

/// <summary>Exact integer phase trigonometry. A phase is 1/4294967296 turn.</summary>
public static class FixTrig
{
    public const long Full = 1L << 32;
    public const uint Quarter = 1u << 30;
    public const uint Half = 1u << 31;

    public static Fix Sin(uint phase)
    {
        var quadrant = phase >> 30;
        var inner = phase & (Quarter - 1);
        // Odd quadrants mirror the angle, and a mirrored zero becomes Quarter with index 4096,
        // which is why that last entry is read without interpolation.
        if ((quadrant & 1) != 0) inner = Quarter - inner;
        var index = (int)(inner >> 18);
        var fraction = (long)(inner & 262143);
        var value = TrigTables.SinQuarter[index];
        if (index < 4096) value += ((TrigTables.SinQuarter[index + 1] - value) * fraction) >> 18;
        return new Fix(quadrant >= 2 ? -value : value);
    }
    public static Fix Cos(uint phase) => Sin(phase + Quarter);
    public static uint Atan2(Fix z, Fix x)
    {
        if (x.Raw == 0 && z.Raw == 0) return 0;
        var ax = x.Raw < 0 ? (UInt128)(-(Int128)x.Raw) : (UInt128)x.Raw;
        var az = z.Raw < 0 ? (UInt128)(-(Int128)z.Raw) : (UInt128)z.Raw;
        var swapped = az > ax;
        var numerator = swapped ? ax : az;
        var denominator = swapped ? az : ax;
        // The smaller magnitude over the larger gives a ratio in 0..2^30; swap, negative x and
        // negative z then reflect the octant angle into the full turn.
        var ratio = (uint)((numerator << 30) / denominator);
        var index = (int)(ratio >> 18);
        var fraction = (long)(ratio & 262143);
        var angle = TrigTables.AtanOctant[index];
        if (index < 4096) angle += ((TrigTables.AtanOctant[index + 1] - angle) * fraction) >> 18;
        var value = (uint)angle;
        if (swapped) value = Quarter - value;
        if (x.Raw < 0) value = Half - value;
        return z.Raw < 0 ? (uint)(0u - value) : value;
    }
}
