/*
 * Maps defense points to a rate of points/(points+half) in fixed-point or double form, so equal
 * values such as 50 and 50 give 0.5 and larger points approach 1.
 */
using System;
using Protocol1401.Combat;

namespace Protocol1401.Core;

public static class DefenseRules
{
    public static Fix Rate(Fix points, Fix halfDefensePoints)
    {
        // A positive half value keeps the denominator nonzero once negative points are clamped to
        // zero.
        if (halfDefensePoints <= Fix.Zero) throw new ArgumentOutOfRangeException(nameof(halfDefensePoints));
        points = Fix.Max(Fix.Zero, points);
        return points / (points + halfDefensePoints);
    }

    public static double Rate(double points, double halfDefensePoints)
    {
        if (!double.IsFinite(points) || !double.IsFinite(halfDefensePoints) || halfDefensePoints <= 0) throw new ArgumentOutOfRangeException(nameof(halfDefensePoints));
        points = Math.Max(0, points);
        return points / (points + halfDefensePoints);
    }
}
