/*
 * Computes shape corners, point distances, cone containment and ray-interval tests with raw
 * integer arithmetic on Fix values. Squared quantities stay as Int128 in raw-squared units and
 * become Fix only through a floored integer square root, so comparisons against a squared radius
 * are exact. Small inputs take a plain long path, while larger ones widen to Int128 with checked
 * conversions or to BigInteger.
 */
namespace Protocol1401.Combat;

/// <summary>Value-pure deterministic geometry over Q47.16 fixed-point values.</summary>
public static class FixedGeometry
{
    public static void PolygonCorners(ShapeDefinition s, Span<V2d> corners)
    {
        if (s.Kind == ShapeKind.Wall)
        {
            // A wall becomes a rectangle around its Center–End segment, with corners Center−n,
            // End−n, End+n, Center+n. The normal n is the axis turned a quarter and scaled to
            // Radius; when the axis is at most one raw unit long, n falls back to the X axis.
            var axis = s.End - s.Center;
            var len = axis.Length;
            var normal = len > new Fix(1)
                ? new V2d(-axis.Z / len * s.Radius, axis.X / len * s.Radius)
                : new V2d(s.Radius, Fix.Zero);
            corners[0] = s.Center - normal;
            corners[1] = s.End - normal;
            corners[2] = s.End + normal;
            corners[3] = s.Center + normal;
            return;
        }
        var half = new V2d(FixMath.OutwardHalf(s.Size.X), FixMath.OutwardHalf(s.Size.Z));
        corners[0] = s.Center + s.Rotate(new V2d(-half.X, -half.Z), false);
        corners[1] = s.Center + s.Rotate(new V2d(half.X, -half.Z), false);
        corners[2] = s.Center + s.Rotate(new V2d(half.X, half.Z), false);
        corners[3] = s.Center + s.Rotate(new V2d(-half.X, half.Z), false);
    }
    /// <summary>
    /// Components within ±2^30 raw keep each product within 2^60, so sums of two or three products
    /// still fit a long and the unchecked fast paths cannot overflow.
    /// </summary>
    static bool Short(long value) => value >= -(1L << 30) && value <= (1L << 30);
    static bool Short(V2d v) => Short(v.X.Raw) && Short(v.Z.Raw);
    static bool Short(V3d v) => Short(v.X.Raw) && Short(v.Y.Raw) && Short(v.Z.Raw);
    /// <summary>
    /// The &gt;&gt; 16 shift floors the Q32 product back to Q47.16.
    /// </summary>
    public static Fix Dot(V2d a, V2d b) => Short(a) && Short(b)
        ? new Fix((a.X.Raw * b.X.Raw + a.Z.Raw * b.Z.Raw) >> 16)
        : new Fix(checked((long)(((Int128)a.X.Raw * b.X.Raw + (Int128)a.Z.Raw * b.Z.Raw) >> 16)));
    public static Fix Dot(V3d a, V3d b) => Short(a) && Short(b)
        ? new Fix((a.X.Raw * b.X.Raw + a.Y.Raw * b.Y.Raw + a.Z.Raw * b.Z.Raw) >> 16)
        : new Fix(checked((long)(((Int128)a.X.Raw * b.X.Raw + (Int128)a.Y.Raw * b.Y.Raw + (Int128)a.Z.Raw * b.Z.Raw) >> 16)));

    /// <summary>
    /// Squared raw distance to the segment: the nearer end when the projection falls outside,
    /// otherwise the squared cross product over the squared length, floored. For a=(0,0), b=(4,0),
    /// point=(2,3) in raw units, the projection is 8 of 16, the area is 12, and 144/16 gives 9, a
    /// distance of 3.
    /// </summary>
    internal static Int128 SegmentDistanceSquaredRaw(V2d point, V2d a, V2d b)
    {
        var edge = b - a;
        var delta = point - a;
        var lenSq = SquaredRaw(edge);
        if (lenSq == 0) return SquaredRaw(delta);
        var projection = checked((Int128)delta.X.Raw * edge.X.Raw + (Int128)delta.Z.Raw * edge.Z.Raw);
        if (projection <= 0) return SquaredRaw(delta);
        if (projection >= lenSq) return SquaredRaw(point - b);
        var area = checked((Int128)edge.X.Raw * delta.Z.Raw - (Int128)edge.Z.Raw * delta.X.Raw);
        return checked(area * area) / lenSq;
    }

    /// <summary>
    /// The root of a raw-squared value is already in raw units, so the floored root is directly a
    /// Fix length.
    /// </summary>
    internal static Fix RawDistance(Int128 squared) => new(checked((long)Fix.IntegerSqrt((UInt128)squared)));
    internal static Int128 SegmentDistanceSquaredRaw(V3d point, V3d a, V3d b)
    {
        var edge = b - a;
        var delta = point - a;
        var lenSq = SquaredRaw(edge);
        if (lenSq == 0) return SquaredRaw(delta);
        var projection = checked((Int128)delta.X.Raw * edge.X.Raw + (Int128)delta.Y.Raw * edge.Y.Raw + (Int128)delta.Z.Raw * edge.Z.Raw);
        if (projection <= 0) return SquaredRaw(delta);
        if (projection >= lenSq) return SquaredRaw(point - b);
        var x = checked((Int128)edge.Y.Raw * delta.Z.Raw - (Int128)edge.Z.Raw * delta.Y.Raw);
        var y = checked((Int128)edge.Z.Raw * delta.X.Raw - (Int128)edge.X.Raw * delta.Z.Raw);
        var z = checked((Int128)edge.X.Raw * delta.Y.Raw - (Int128)edge.Y.Raw * delta.X.Raw);
        return checked(x * x + y * y + z * z) / lenSq;
    }

    public static Fix DistanceSquared(V2d a, V2d b) => (a - b).LengthSquared;
    public static Fix DistanceSquared(V3d a, V3d b) => (a - b).LengthSquared;
    public static Int128 SquaredRaw(V2d a) => Short(a)
        ? (Int128)(a.X.Raw * a.X.Raw + a.Z.Raw * a.Z.Raw)
        : checked((Int128)a.X.Raw * a.X.Raw + (Int128)a.Z.Raw * a.Z.Raw);
    public static Int128 SquaredRaw(V3d a) => Short(a)
        ? (Int128)(a.X.Raw * a.X.Raw + a.Y.Raw * a.Y.Raw + a.Z.Raw * a.Z.Raw)
        : checked((Int128)a.X.Raw * a.X.Raw + (Int128)a.Y.Raw * a.Y.Raw + (Int128)a.Z.Raw * a.Z.Raw);
    public static Int128 RadiusSquaredRaw(Fix radius) => (Int128)radius.Raw * radius.Raw;

    public static bool WithinRadius(V2d delta, Fix radius)
    {
        return radius >= Fix.Zero && SquaredRaw(delta) <= RadiusSquaredRaw(radius);
    }

    public static V2d ProjectOutsideCircle(V2d center, V2d point, Fix radius)
    {
        if (radius < Fix.Zero) throw new ArgumentOutOfRangeException(nameof(radius));
        var delta = point - center;
        var distanceSq = SquaredRaw(delta);
        // Points on or outside the circle come back unchanged. The floored root never exceeds the
        // true distance and each component rounds away from zero, so the pushed point is never
        // inside the circle; a point exactly at the center is pushed along +X.
        if (distanceSq >= RadiusSquaredRaw(radius)) return point;
        var distance = checked((long)Fix.IntegerSqrt((UInt128)distanceSq));
        if (distance == 0) return center + new V2d(radius, Fix.Zero);
        // center + delta * radius / distance, rounded away from zero.
        return center + new V2d(
            new Fix(ScaleAwayFromZero(delta.X.Raw, radius.Raw, distance)),
            new Fix(ScaleAwayFromZero(delta.Z.Raw, radius.Raw, distance)));
    }

    public static bool ConePhaseContains(V2d delta, V2d forward, uint halfPhase)
    {
        // halfPhase is the cone's half-angle as a phase: a half turn covers every direction, and a
        // zero delta counts as inside.
        if (halfPhase > FixTrig.Half) throw new ArgumentOutOfRangeException(nameof(halfPhase));
        if (halfPhase == FixTrig.Half || delta == default) return true;
        if (forward == default) return false;
        var cos = FixTrig.Cos(halfPhase);
        var sin = FixTrig.Sin(halfPhase);
        var dot = checked((Int128)delta.X.Raw * forward.X.Raw + (Int128)delta.Z.Raw * forward.Z.Raw);
        var cross = Int128.Abs(checked((Int128)delta.X.Raw * forward.Z.Raw - (Int128)delta.Z.Raw * forward.X.Raw));
        // Up to a quarter turn the test is cross·cos <= dot·sin with dot >= 0; a wider cone holds
        // every forward-facing delta and compares the rest with the signs of cos and dot flipped.
        if (halfPhase <= FixTrig.Quarter && dot < 0) return false;
        if (halfPhase > FixTrig.Quarter && dot >= 0) return true;
        // With delta within ±2^30 raw and forward within one unit, the products with sin and cos
        // stay within Int128; otherwise BigInteger keeps them exact.
        if (Short(delta) && forward.X.Raw is >= -Fix.Scale and <= Fix.Scale && forward.Z.Raw is >= -Fix.Scale and <= Fix.Scale)
            return halfPhase <= FixTrig.Quarter
                ? checked(cross * cos.Raw) <= checked(dot * sin.Raw)
                : checked(cross * -cos.Raw) >= checked(-dot * sin.Raw);
        var crossBig = (System.Numerics.BigInteger)cross;
        var dotBig = (System.Numerics.BigInteger)dot;
        return halfPhase <= FixTrig.Quarter
            ? crossBig * cos.Raw <= dotBig * sin.Raw
            : crossBig * -cos.Raw >= -dotBig * sin.Raw;
    }
    /// <summary>
    /// Planar signed distance from p to the shape outline: negative inside, zero on the boundary,
    /// positive outside. A wall is a capsule of half-width Radius around Center to End; a box uses
    /// OutwardHalf extents; convex vertices run CCW, so inside is on the left of every edge.
    /// </summary>
    public static Fix SignedDistance(ShapeDefinition s, V2d p)
    {
        switch (s.Kind)
        {
            case ShapeKind.Circle: return Length(p - s.Center) - s.Radius;
            case ShapeKind.Wall: return RawDistance(SegmentDistanceSquaredRaw(p, s.Center, s.End)) - s.Radius;
            case ShapeKind.Box:
            {
                // With q the offset taken through the shape's Rotate, a point beyond either face
                // gets the Euclidean length of its positive excess, and a point inside gets the
                // larger, least negative face distance.
                var q = s.Rotate(p - s.Center, true);
                var dx = Fix.Abs(q.X) - FixMath.OutwardHalf(s.Size.X);
                var dz = Fix.Abs(q.Z) - FixMath.OutwardHalf(s.Size.Z);
                return dx > Fix.Zero || dz > Fix.Zero
                    ? Length(new V2d(Fix.Max(dx, Fix.Zero), Fix.Max(dz, Fix.Zero)))
                    : Fix.Max(dx, dz);
            }
            default:
            {
                var v = s.Vertices;
                bool inside = true;
                Int128 nearest = Int128.MaxValue;
                for (int i = 0; i < v.Length; i++)
                {
                    V2d a = v[i], b = v[(i + 1) % v.Length];
                    // The point counts as inside only if the cross is non-negative for every edge,
                    // so vertex order matters; the distance is to the nearest edge either way.
                    inside &= CombatGeometry.Cross(b - a, p - a) >= 0;
                    nearest = Int128.Min(nearest, SegmentDistanceSquaredRaw(p, a, b));
                }
                var distance = RawDistance(nearest);
                return inside ? -distance : distance;
            }
        }
    }

    /// <summary>
    /// One slab of a ray-box clip: narrows [low, high] to the parameters where start + t·velocity
    /// lies in [min, max]. A speed at or below stillSpeed (by default only zero) would blow up the
    /// division, so the ray then meets the slab only if it already starts inside it, and the
    /// interval is left as it is. The ray hits the box only while low &lt;= high.
    /// </summary>
    public static bool ClipBracketed(Fix start, Fix velocity, Fix min, Fix max, ref Fix low, ref Fix high, Fix stillSpeed)
    {
        if (FixMath.Abs(velocity) <= stillSpeed)
            return start >= min && start <= max;
        // A negative velocity swaps entry and exit, which Min and Max put back in order: start 0,
        // velocity 2 and slab [2, 6] give low at least 1 and high at most 3.
        var left = (min - start) / velocity;
        var right = (max - start) / velocity;
        low = FixMath.Max(low, FixMath.Min(left, right));
        high = FixMath.Min(high, FixMath.Max(left, right));
        return low <= high;
    }
    public static Fix Length(V2d a)
    {
        var squared = checked((Int128)a.X.Raw * a.X.Raw + (Int128)a.Z.Raw * a.Z.Raw);
        return new Fix(checked((long)Fix.IntegerSqrt((UInt128)squared)));
    }
    public static Fix Length(V3d a) => new(checked((long)Fix.IntegerSqrt((UInt128)SquaredRaw(a))));

    internal static long ScaleAwayFromZero(long value, long radiusRaw, long lengthRaw)
    {
        // Truncating division plus one step toward the remainder's sign: 3·10/4 gives 7 remainder
        // 2, so 8, and −3·10/4 gives −8.
        var scaled = checked((Int128)value * radiusRaw);
        var quotient = scaled / lengthRaw;
        var remainder = scaled % lengthRaw;
        return checked((long)(quotient + (remainder > 0 ? 1 : remainder < 0 ? -1 : 0)));
    }

    /// <summary>Integer parametric interval for a closed ray against convex shapes.</summary>
    internal struct OpenSegment
    {
        /// <summary>
        /// The interval runs from LN/LD to UN/UD and starts at [0, 1]; denominators stay positive,
        /// so cross-multiplied comparisons keep their order, and an interval shrunk to a point
        /// counts as empty.
        /// </summary>
        internal Int128 LowerNumerator, LowerDenominator, UpperNumerator, UpperDenominator;
        public OpenSegment() { LowerNumerator = 0; LowerDenominator = 1; UpperNumerator = 1; UpperDenominator = 1; }
        internal readonly bool NonEmpty => checked(LowerNumerator * UpperDenominator) < checked(UpperNumerator * LowerDenominator);

        internal bool Clip(Int128 distance, Int128 speed)
        {
            // Keeps the t where distance + speed·t is at least zero: positive speed raises the
            // lower bound to −distance/speed, and negative speed lowers the upper bound. With
            // distance −2 and speed 4 the lower bound becomes 2/4. Zero speed leaves the bounds
            // and passes only for a positive distance.
            if (speed == 0) return distance > 0 && NonEmpty;
            var numerator = -distance;
            var denominator = speed;
            if (denominator < 0) { numerator = -numerator; denominator = -denominator; }
            if (speed > 0)
            {
                if (checked(numerator * LowerDenominator) > checked(LowerNumerator * denominator)) { LowerNumerator = numerator; LowerDenominator = denominator; }
            }
            else if (checked(numerator * UpperDenominator) < checked(UpperNumerator * denominator)) { UpperNumerator = numerator; UpperDenominator = denominator; }
            return NonEmpty;
        }

        /// <summary>
        /// The lower bound starts at 0 and only rises, so truncating division floors it.
        /// </summary>
        internal readonly Fix FloorStart => new(checked((long)(LowerNumerator * Fix.Scale / LowerDenominator)));

        internal readonly bool CircleInterior(V2d origin, V2d delta, Fix radius)
        {
            if (radius <= 0 || !NonEmpty) return false;
            // a·t² + 2b·t + c is the squared distance of origin + t·delta minus the squared
            // radius; the test asks whether it drops below zero anywhere in the interval.
            var a = SquaredRaw(delta);
            var b = checked((Int128)origin.X.Raw * delta.X.Raw + (Int128)origin.Z.Raw * delta.Z.Raw);
            var c = checked(SquaredRaw(origin) - RadiusSquaredRaw(radius));
            if (a == 0) return c < 0;
            var vertexNumerator = -b;
            var vertexDenominator = a;
            // When the vertex t = −b/a lies inside the interval, the minimum is c − b²/a, which is
            // negative exactly when b² − ac is positive.
            if (checked(vertexNumerator * LowerDenominator) >= checked(LowerNumerator * vertexDenominator) &&
                checked(vertexNumerator * UpperDenominator) <= checked(UpperNumerator * vertexDenominator))
                return checked(b * b - a * c) > 0;
            // Otherwise the minimum sits at the bound nearer the vertex, evaluated with everything
            // scaled by td².
            if (checked(vertexNumerator * LowerDenominator) < checked(LowerNumerator * vertexDenominator))
            {
                vertexNumerator = LowerNumerator;
                vertexDenominator = LowerDenominator;
            }
            else
            {
                vertexNumerator = UpperNumerator;
                vertexDenominator = UpperDenominator;
            }
            // value(t) = (a*tn^2 + 2*b*tn*td + c*td^2) / td^2.
            return checked(a * vertexNumerator * vertexNumerator
                + 2 * b * vertexNumerator * vertexDenominator
                + c * vertexDenominator * vertexDenominator) < 0;
        }
    }
}
