/*
 * Gathers finiteness checks, tick conversions scaled by CombatAbi.TickRate, and small vector and
 * angle helpers over Fix values.
 */
namespace Protocol1401.Combat;

public static class Numeric
{
    public static bool Finite(Fix value) => Fix.IsFinite(value);
    public static bool Finite(V2d v) => Finite(v.X) && Finite(v.Z);
    public static bool Finite(V3d v) => Finite(v.X) && Finite(v.Y) && Finite(v.Z);
    public static long Ticks(Fix seconds)
    {
        if (!Finite(seconds) || seconds < Fix.Zero)
            throw new CombatInputException("Invalid duration", ResultCode.InvalidInput);
        var product = (Int128)seconds.Raw * CombatAbi.TickRate;
        // Adding Scale − 16 before the floor division rounds up only when the remainder past a
        // whole tick is at least 16 raw units; smaller remainders are dropped.
        var micro = product + Fix.Scale - 1 - 15;
        return checked((long)(micro / Fix.Scale));
    }
    public static Fix Seconds(long ticks) => new(checked((long)(((Int128)ticks * Fix.Scale) / CombatAbi.TickRate)));
    public static Fix Dot(V3d a, V3d b) => a.Dot(b);
    public static Fix DistanceSquared(V3d a, V3d b) => (a - b).LengthSquared;
    public static Fix DistanceSquared(V2d a, V2d b) => (a - b).LengthSquared;
    public static V3d Lerp(V3d a, V3d b, Fix t) => a + (b - a) * t;
    public static Fix AngleDelta(Fix a, Fix b)
    {
        var value = (b - a) % FixMath.Tau;
        // Folds the difference into −PI..PI by one Tau step either way.
        if (value > FixMath.PI) value -= FixMath.Tau;
        if (value < -FixMath.PI) value += FixMath.Tau;
        return value;
    }
    public static V2d Rotate(V2d v, Fix angle)
    {
        var phase = FixMath.Phase(angle);
        var cos = FixTrig.Cos(phase);
        var sin = FixTrig.Sin(phase);
        return new V2d(v.X * cos - v.Z * sin, v.X * sin + v.Z * cos);
    }
}
