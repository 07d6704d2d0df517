using System;

namespace Protocol1401.Combat;

// ShapeDefinition: a collision shape with a cached rotation.
public sealed record ShapeDefinition
{
    public ShapeKind Kind { get; set; }
    public V2d Center { get; set; }
    public V2d Size { get; set; } = new((Fix)1, (Fix)1);

    // Setting either angle keeps the phase, the radians and the sin/cos cache in step.
    public uint RotationPhase
    {
        get => _rotationPhase;
        set
        {
            _rotationPhase = value;
            _rotation = FixMath.Radians(value);
            _sin = FixTrig.Sin(value);
            _cos = FixTrig.Cos(value);
        }
    }
    public Fix Rotation
    {
        get => _rotation;
        set
        {
            var phase = FixMath.Phase(value);
            // Skips the trig lookups when neither the radians nor their reduced phase changed.
            if (_rotation == value && _rotationPhase == phase) return;
            _rotation = value;
            _rotationPhase = phase;
            _sin = FixTrig.Sin(phase);
            _cos = FixTrig.Cos(phase);
        }
    }
    /// <summary>
    /// Only _cos takes the initializer, while _rotation and _sin stay zero, so an unset shape
    /// already holds the identity cache for phase 0.
    /// </summary>
    private Fix _rotation, _sin, _cos = (Fix)1;
    private uint _rotationPhase;

    // Rotation cache: inverse = world→shape frame.
    internal V2d Rotate(V2d point, bool inverse = false)
    {
        if (inverse)
        {
            // A sin/cos pair without unit norm is divided by its squared norm in 128-bit.
            var denom = _cos.Raw * _cos.Raw + _sin.Raw * _sin.Raw;
            // 4294967296 is 65536², the squared norm of a unit pair in raw units. For example, cos
            // raw 65535 with sin 0 misses it, so x raw 65536 maps to about 65537. Results beyond
            // long throw OverflowException.
            if (denom != 4294967296L)
                return new(new Fix(checked((long)(((Int128)point.X.Raw * _cos.Raw + (Int128)point.Z.Raw * _sin.Raw) * Fix.Scale / denom))),
                           new Fix(checked((long)(((Int128)point.Z.Raw * _cos.Raw - (Int128)point.X.Raw * _sin.Raw) * Fix.Scale / denom))));
        }
        // A unit-norm inverse is the transpose: negating sin gives (x·cos + z·sin, z·cos − x·sin),
        // the same as the divided branch.
        var s = inverse ? -_sin : _sin;
        return new(point.X * _cos - point.Z * s, point.X * s + point.Z * _cos);
    }

    public V2d[] Vertices { get; set; } = [];
    public V2d End { get; set; }
    public Fix Radius { get; set; } = new(32768L);        // 0.5 wu
    public Fix BaseHeight { get; set; }
    public Fix Height { get; set; } = new(117965L);       // ≈ 1.8 wu
}
