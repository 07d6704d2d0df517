/*
 * Provides deterministic integer versions of common math functions over the Q47.16 Fix type, most
 * overloads forwarding to Fix or System.Math. The angle functions turn radians into a 32-bit phase
 * with Phase, evaluate the FixTrig table lookups, and convert results back with Radians. Angle
 * results carry the rounding of both conversions and of the table interpolation.
 */
using System.Numerics;

namespace Protocol1401.Combat;

/// <summary>Deterministic integer helpers mirroring the familiar numeric API. Rounding uses half-even.</summary>
public static class FixMath
{
    /// <summary>
    /// Raw Q47.16 values (1.0 = 65536). Tau is rounded on its own, so it is one raw unit more than
    /// 2·PI.
    /// </summary>
    public static readonly Fix PI = new(205887);
    public static readonly Fix Tau = new(411775);

    /// <summary>
    /// Halves a non-negative extent and rounds an odd raw value up, so 5 raw units give 3 and the
    /// two half-extents together cover the whole extent.
    /// </summary>
    public static Fix OutwardHalf(Fix extent)
    {
        if (extent.Raw < 0) throw new ArgumentOutOfRangeException(nameof(extent));
        return new Fix((extent.Raw >> 1) + (extent.Raw & 1));
    }
    public static Fix Abs(Fix v) => Fix.Abs(v);
    public static int Abs(int v) => Math.Abs(v);
    public static long Abs(long v) => Math.Abs(v);
    public static Fix Min(Fix a, Fix b) => Fix.Min(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static long Min(long a, long b) => Math.Min(a, b);
    public static Fix Max(Fix a, Fix b) => Fix.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static long Max(long a, long b) => Math.Max(a, b);
    public static Fix Clamp(Fix v, Fix lo, Fix hi) => Fix.Clamp(v, lo, hi);
    public static int Clamp(int v, int lo, int hi) => Math.Clamp(v, lo, hi);
    public static long Clamp(long v, long lo, long hi) => Math.Clamp(v, lo, hi);
    public static Fix Floor(Fix v) => Fix.Floor(v);
    public static Fix Ceiling(Fix v) => Fix.Ceiling(v);
    public static Fix Round(Fix v) => Fix.Round(v);
    public static Fix Round(Fix v, MidpointRounding mode)
    {
        if (mode != MidpointRounding.ToEven) throw new ArgumentOutOfRangeException(nameof(mode));
        return Fix.Round(v);
    }
    public static int Sign(Fix v) => Fix.Sign(v);
    public static Fix Sqrt(Fix v) => Fix.Sqrt(v);
    public static long ArcDegrees(Fix degrees)
    {
        if (degrees < Fix.Zero || degrees > (Fix)360) throw new ArgumentOutOfRangeException(nameof(degrees));
        // Maps 0..360 degrees onto 0..2^32 phase units: for 90 degrees, the raw 90·Scale shifted
        // up 32 bits and divided by 360·Scale gives 2^30, a quarter turn. A full 360 gives 2^32,
        // which does not fit a uint, hence the long.
        var phase = ((Int128)degrees.Raw << 32) / ((Int128)360 * Fix.Scale);
        return checked((long)phase);
    }
    public static Fix ArcRadians(long phase) => new(checked((long)(((Int128)phase * Tau.Raw) >> 32)));
    /// <summary>
    /// Divides by Tau in 32-bit phase units; the uint cast keeps the low 32 bits, so whole turns
    /// and negative angles wrap into a single turn.
    /// </summary>
    public static uint Phase(Fix radians) => (uint)(((Int128)radians.Raw << 32) / Tau.Raw);
    public static Fix Radians(uint phase)
    {
        // Casting to int reads phases at or above a half turn as negative, so results lie around
        // -PI..PI; the quotient and remainder then round the division by Full half to even.
        var product = (int)phase * Tau.Raw;
        var quotient = product / FixTrig.Full;
        var remainder = product % FixTrig.Full;
        var absolute = remainder < 0 ? -remainder : remainder;
        if (absolute * 2 > FixTrig.Full || (absolute * 2 == FixTrig.Full && (quotient & 1) != 0))
            quotient += remainder < 0 ? -1 : 1;
        return new Fix(quotient);
    }
    public static Fix Sin(Fix radians) => FixTrig.Sin(Phase(radians));
    public static Fix Cos(Fix radians) => FixTrig.Cos(Phase(radians));
    public static Fix Tan(Fix radians) => Sin(radians) / Cos(radians);
    public static Fix Atan2(Fix y, Fix x) => Radians(FixTrig.Atan2(y, x));
    public static Fix Asin(Fix v) => Atan2(v, Sqrt(Fix.Max(Fix.Zero, Fix.One - v * v)));
    public static Fix Acos(Fix v) => Atan2(Sqrt(Fix.Max(Fix.Zero, Fix.One - v * v)), v);
    public static Fix IEEERemainder(Fix a, Fix b) => a - Fix.Round(a / b) * b;
    public static int ILogB(Fix positive)
    {
        if (positive.Raw <= 0) throw new ArgumentOutOfRangeException(nameof(positive));
        return BitOperations.Log2((ulong)positive.Raw) - 16;
    }
    public static Fix ScaleB(Fix v, int exponent)
    {
        // Shift counts on a long are taken modulo 64, so right shifts of 64 or more are settled
        // here before any shift happens.
        if (exponent <= -64) return Fix.Zero;
        if (exponent < 0) return new Fix(v.Raw >> -exponent);
        if (exponent > 63) throw new OverflowException();
        return new Fix(checked((long)((Int128)v.Raw << exponent)));
    }
    public static Fix Pow(Fix v, int exponent)
    {
        if (exponent < 0) return Fix.One / Pow(v, checked(0 - exponent));
        var result = Fix.One;
        while (exponent != 0)
        {
            if ((exponent & 1) != 0) result *= v;
            // Exponentiation by squaring that skips the final squaring: for 3^5 the result takes 3
            // then 243 while v takes 9 then 81.
            if (exponent > 1) v *= v;
            exponent >>= 1;
        }
        return result;
    }
}
