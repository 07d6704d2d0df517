// Stand-in for the Godot engine's C# API: the real engine cannot run here (GodotSharp's types call
// into the native engine, and `new Godot.Collections.Dictionary()` from GodotSharp 4.4.1 ends the
// process with a segfault). Own code written from the callers in src/; the maths follow Godot's
// documented definitions (Basis holds rows, its columns are the axes).
using System.Globalization;

namespace Godot;

public enum EulerOrder : long { Xyz = 0, Xzy = 1, Yxz = 2, Yzx = 3, Zxy = 4, Zyx = 5 }

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.PI * 2;
    public const float Epsilon = 1e-6f;
    public static float Abs(float s) => Math.Abs(s);
    public static double Abs(double s) => Math.Abs(s);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static double Cos(double s) => Math.Cos(s);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static double Sqrt(double s) => Math.Sqrt(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Acos(float s) => MathF.Acos(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static int FloorToInt(double s) => (int)Math.Floor(s);
    public static float Floor(float s) => MathF.Floor(s);
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;
    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static float RadToDeg(float rad) => rad * (180f / Pi);
    public static bool IsEqualApprox(float a, float b) => a == b || Math.Abs(a - b) < Math.Max(1e-5f, 1e-5f * Math.Abs(a));
    public static bool IsZeroApprox(float s) => Math.Abs(s) < 1e-5f;
    /// <summary>The remainder takes the sign of the divisor: PosMod(-1, 3) == 2.</summary>
    public static float PosMod(float a, float b) { float c = a % b; if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b; return c; }
    public static double PosMod(double a, double b) { double c = a % b; if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b; return c; }
    public static int PosMod(int a, int b) { int c = a % b; if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b; return c; }
    internal static string F(float v) => v.ToString(CultureInfo.InvariantCulture);
}

public struct Vector2 : IEquatable<Vector2>
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 Up => new(0, -1);
    public static Vector2 Down => new(0, 1);
    public static Vector2 Left => new(-1, 0);
    public static Vector2 Right => new(1, 0);
    public static Vector2 FromAngle(float angle) => new(MathF.Cos(angle), MathF.Sin(angle));
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly float Dot(Vector2 with) => X * with.X + Y * with.Y;
    public readonly float Cross(Vector2 with) => X * with.Y - Y * with.X;
    public readonly float DistanceTo(Vector2 to) => (to - this).Length();
    public readonly float DistanceSquaredTo(Vector2 to) => (to - this).LengthSquared();
    public readonly float Angle() => MathF.Atan2(Y, X);
    public readonly Vector2 Normalized() { float l = LengthSquared(); if (l == 0) return Zero; l = MathF.Sqrt(l); return new(X / l, Y / l); }
    public readonly Vector2 Lerp(Vector2 to, float weight) => new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight);
    public readonly bool IsFinite() => float.IsFinite(X) && float.IsFinite(Y);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static Vector2 operator *(float s, Vector2 a) => new(a.X * s, a.Y * s);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
    public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public static explicit operator Vector2I(Vector2 v) => new((int)v.X, (int)v.Y);
    public readonly bool Equals(Vector2 other) => X.Equals(other.X) && Y.Equals(other.Y);
    public override readonly bool Equals(object? obj) => obj is Vector2 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({Mathf.F(X)}, {Mathf.F(Y)})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X, Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
    public static bool operator ==(Vector2I a, Vector2I b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2I a, Vector2I b) => !(a == b);
    public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);
    public readonly bool Equals(Vector2I other) => this == other;
    public override readonly bool Equals(object? obj) => obj is Vector2I v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector3 : IEquatable<Vector3>
{
    public float X, Y, Z;
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public float this[int index]
    {
        readonly get => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
        set { switch (index) { case 0: X = value; break; case 1: Y = value; break; case 2: Z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
    }
    public static Vector3 Zero => new(0, 0, 0);
    public static Vector3 One => new(1, 1, 1);
    public static Vector3 Up => new(0, 1, 0);
    public static Vector3 Down => new(0, -1, 0);
    public static Vector3 Right => new(1, 0, 0);
    public static Vector3 Left => new(-1, 0, 0);
    public static Vector3 Forward => new(0, 0, -1);
    public static Vector3 Back => new(0, 0, 1);
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
    public readonly float LengthSquared() => X * X + Y * Y + Z * Z;
    public readonly float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;
    public readonly Vector3 Cross(Vector3 with) => new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);
    public readonly float DistanceTo(Vector3 to) => (to - this).Length();
    public readonly float DistanceSquaredTo(Vector3 to) => (to - this).LengthSquared();
    public readonly Vector3 Normalized() { float l = LengthSquared(); if (l == 0) return Zero; l = MathF.Sqrt(l); return new(X / l, Y / l, Z / l); }
    public readonly Vector3 Lerp(Vector3 to, float weight) => new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight, Z + (to.Z - Z) * weight);
    public readonly Vector3 Abs() => new(MathF.Abs(X), MathF.Abs(Y), MathF.Abs(Z));
    public readonly bool IsFinite() => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);
    public readonly bool IsEqualApprox(Vector3 to) => Mathf.IsEqualApprox(X, to.X) && Mathf.IsEqualApprox(Y, to.Y) && Mathf.IsEqualApprox(Z, to.Z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3 operator *(float s, Vector3 a) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3 operator *(Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    public static Vector3 operator /(Vector3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);
    public static Vector3 operator /(Vector3 a, Vector3 b) => new(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
    public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public readonly bool Equals(Vector3 other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
    public override readonly bool Equals(object? obj) => obj is Vector3 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"({Mathf.F(X)}, {Mathf.F(Y)}, {Mathf.F(Z)})";
}

public struct Quaternion : IEquatable<Quaternion>
{
    public float X, Y, Z, W;
    public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    public Quaternion(Basis basis) => this = basis.GetQuaternion();
    /// <summary>
    /// Unlike Godot, whose debug builds throw an ArgumentException for an axis that is not
    /// normalised, this stub divides by the axis length, so any non-zero axis is accepted and a
    /// zero axis gives NaN components.
    /// </summary>
    public Quaternion(Vector3 axis, float angle)
    {
        float s = MathF.Sin(angle * 0.5f) / axis.Length();
        this = new(axis.X * s, axis.Y * s, axis.Z * s, MathF.Cos(angle * 0.5f));
    }
    /// <summary>The shortest arc from one direction to another; the inputs are not normalised.</summary>
    public Quaternion(Vector3 arcFrom, Vector3 arcTo)
    {
        var c = arcFrom.Cross(arcTo);
        float d = arcFrom.Dot(arcTo);
        if (d < -1f + 1e-5f) { this = new(0, 1, 0, 0); return; }
        float s = MathF.Sqrt((1f + d) * 2f), rs = 1f / s;
        this = new(c.X * rs, c.Y * rs, c.Z * rs, s * 0.5f);
    }
    public static Quaternion Identity => new(0, 0, 0, 1);
    public readonly float LengthSquared() => X * X + Y * Y + Z * Z + W * W;
    public readonly float Length() => MathF.Sqrt(LengthSquared());
    public readonly float Dot(Quaternion b) => X * b.X + Y * b.Y + Z * b.Z + W * b.W;
    public readonly Quaternion Normalized() { float l = Length(); return new(X / l, Y / l, Z / l, W / l); }
    public readonly bool IsNormalized() => MathF.Abs(LengthSquared() - 1f) < 1e-5f;
    public readonly bool IsFinite() => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z) && float.IsFinite(W);
    /// <summary>The conjugate, which inverts a unit quaternion.</summary>
    public readonly Quaternion Inverse() => new(-X, -Y, -Z, W);
    /// <summary>Spherical interpolation along the shorter path, linear when the two are very close.</summary>
    public readonly Quaternion Slerp(Quaternion to, float weight)
    {
        float cosom = Dot(to);
        if (cosom < 0) { cosom = -cosom; to = new(-to.X, -to.Y, -to.Z, -to.W); }
        float scale0, scale1;
        if (1f - cosom > 1e-6f)
        {
            float omega = MathF.Acos(cosom), sinom = MathF.Sin(omega);
            scale0 = MathF.Sin((1f - weight) * omega) / sinom;
            scale1 = MathF.Sin(weight * omega) / sinom;
        }
        else { scale0 = 1f - weight; scale1 = weight; }
        return new(scale0 * X + scale1 * to.X, scale0 * Y + scale1 * to.Y, scale0 * Z + scale1 * to.Z, scale0 * W + scale1 * to.W);
    }
    /// <summary>
    /// Goes through Basis.GetEuler, so in this stub any order other than YXZ throws
    /// NotSupportedException, unlike Godot, which handles all six orders.
    /// </summary>
    public readonly Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz) => new Basis(this).GetEuler(order);
    public static Quaternion FromEuler(Vector3 euler) => Basis.FromEuler(euler).GetQuaternion();
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z,
        a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
    /// <summary>
    /// Godot's debug builds throw when the quaternion is not normalised; this stub has no check, so
    /// a non-unit quaternion also scales the vector.
    /// </summary>
    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.X, q.Y, q.Z);
        var uv = u.Cross(v);
        return v + ((uv * q.W) + u.Cross(uv)) * 2f;
    }
    public static Quaternion operator *(Quaternion q, float s) => new(q.X * s, q.Y * s, q.Z * s, q.W * s);
    public static Quaternion operator +(Quaternion a, Quaternion b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
    public static Quaternion operator -(Quaternion a) => new(-a.X, -a.Y, -a.Z, -a.W);
    public static bool operator ==(Quaternion a, Quaternion b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
    public readonly bool Equals(Quaternion other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z) && W.Equals(other.W);
    public override readonly bool Equals(object? obj) => obj is Quaternion q && Equals(q);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override readonly string ToString() => $"({Mathf.F(X)}, {Mathf.F(Y)}, {Mathf.F(Z)}, {Mathf.F(W)})";
}

/// <summary>A 3×3 matrix stored as rows; the columns X, Y, Z are the basis axes.</summary>
public struct Basis : IEquatable<Basis>
{
    public Vector3 Row0, Row1, Row2;

    public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
    {
        Row0 = new(column0.X, column1.X, column2.X);
        Row1 = new(column0.Y, column1.Y, column2.Y);
        Row2 = new(column0.Z, column1.Z, column2.Z);
    }
    public Basis(float xx, float yx, float zx, float xy, float yy, float zy, float xz, float yz, float zz)
    {
        Row0 = new(xx, yx, zx); Row1 = new(xy, yy, zy); Row2 = new(xz, yz, zz);
    }
    public Basis(Quaternion q)
    {
        float s = 2f / q.LengthSquared();
        float xs = q.X * s, ys = q.Y * s, zs = q.Z * s;
        float wx = q.W * xs, wy = q.W * ys, wz = q.W * zs;
        float xx = q.X * xs, xy = q.X * ys, xz = q.X * zs;
        float yy = q.Y * ys, yz = q.Y * zs, zz = q.Z * zs;
        Row0 = new(1f - (yy + zz), xy - wz, xz + wy);
        Row1 = new(xy + wz, 1f - (xx + zz), yz - wx);
        Row2 = new(xz - wy, yz + wx, 1f - (xx + yy));
    }
    public Basis(Vector3 axis, float angle) : this(new Quaternion(axis, angle)) { }

    public static Basis Identity => new(1, 0, 0, 0, 1, 0, 0, 0, 1);

    public Vector3 X { readonly get => Column(0); set => SetColumn(0, value); }
    public Vector3 Y { readonly get => Column(1); set => SetColumn(1, value); }
    public Vector3 Z { readonly get => Column(2); set => SetColumn(2, value); }
    public Vector3 this[int column] { readonly get => Column(column); set => SetColumn(column, value); }
    public float this[int column, int row] { readonly get => Row(row)[column]; set { var r = Row(row); r[column] = value; SetRow(row, r); } }

    private readonly Vector3 Column(int i) => new(Row0[i], Row1[i], Row2[i]);
    private void SetColumn(int i, Vector3 v) { Row0[i] = v.X; Row1[i] = v.Y; Row2[i] = v.Z; }
    private readonly Vector3 Row(int i) => i switch { 0 => Row0, 1 => Row1, 2 => Row2, _ => throw new ArgumentOutOfRangeException(nameof(i)) };
    private void SetRow(int i, Vector3 v) { if (i == 0) Row0 = v; else if (i == 1) Row1 = v; else Row2 = v; }

    public readonly float Determinant() =>
        Row0.X * (Row1.Y * Row2.Z - Row2.Y * Row1.Z) - Row1.X * (Row0.Y * Row2.Z - Row2.Y * Row0.Z) + Row2.X * (Row0.Y * Row1.Z - Row1.Y * Row0.Z);

    /// <summary>Column lengths, negated when the basis mirrors (determinant below zero).</summary>
    public readonly Vector3 Scale
    {
        get
        {
            float det = Determinant(), sign = det == 0 ? 0 : det < 0 ? -1 : 1;
            return new Vector3(Column(0).Length(), Column(1).Length(), Column(2).Length()) * sign;
        }
    }

    public static Basis FromScale(Vector3 scale) => new(scale.X, 0, 0, 0, scale.Y, 0, 0, 0, scale.Z);
    /// <summary>Scales the rows: the scale is applied after (in global space) this basis.</summary>
    public readonly Basis Scaled(Vector3 scale) { var b = this; b.Row0 *= scale.X; b.Row1 *= scale.Y; b.Row2 *= scale.Z; return b; }
    public readonly Basis Transposed() => new(Row0, Row1, Row2);

    /// <summary>The inverse; a singular basis throws.</summary>
    public readonly Basis Inverse()
    {
        float co0 = Row1.Y * Row2.Z - Row1.Z * Row2.Y, co1 = Row1.Z * Row2.X - Row1.X * Row2.Z, co2 = Row1.X * Row2.Y - Row1.Y * Row2.X;
        float det = Row0.X * co0 + Row0.Y * co1 + Row0.Z * co2;
        if (det == 0) throw new InvalidOperationException("Determinant is zero.");
        float s = 1f / det;
        return new Basis(co0 * s, (Row0.Z * Row2.Y - Row0.Y * Row2.Z) * s, (Row0.Y * Row1.Z - Row0.Z * Row1.Y) * s,
                         co1 * s, (Row0.X * Row2.Z - Row0.Z * Row2.X) * s, (Row0.Z * Row1.X - Row0.X * Row1.Z) * s,
                         co2 * s, (Row0.Y * Row2.X - Row0.X * Row2.Y) * s, (Row0.X * Row1.Y - Row0.Y * Row1.X) * s);
    }

    /// <summary>Gram-Schmidt on the columns, X first.</summary>
    public readonly Basis Orthonormalized()
    {
        var x = Column(0).Normalized();
        var y = (Column(1) - x * x.Dot(Column(1))).Normalized();
        var z = (Column(2) - x * x.Dot(Column(2)) - y * y.Dot(Column(2))).Normalized();
        return new Basis(x, y, z);
    }

    public readonly bool IsFinite() => Row0.IsFinite() && Row1.IsFinite() && Row2.IsFinite();

    /// <summary>The rotation of an orthonormal basis as a quaternion.</summary>
    public readonly Quaternion GetQuaternion()
    {
        float trace = Row0.X + Row1.Y + Row2.Z;
        if (trace > 0)
        {
            float s = MathF.Sqrt(trace + 1f), w = s * 0.5f;
            s = 0.5f / s;
            return new((Row2.Y - Row1.Z) * s, (Row0.Z - Row2.X) * s, (Row1.X - Row0.Y) * s, w);
        }
        int i = Row0.X < Row1.Y ? (Row1.Y < Row2.Z ? 2 : 1) : (Row0.X < Row2.Z ? 2 : 0);
        int j = (i + 1) % 3, k = (i + 2) % 3;
        float t = MathF.Sqrt(this[i, i] - this[j, j] - this[k, k] + 1f);
        var q = new float[4];
        q[i] = t * 0.5f;
        t = 0.5f / t;
        q[3] = (this[j, k] - this[k, j]) * t;
        q[j] = (this[i, j] + this[j, i]) * t;
        q[k] = (this[i, k] + this[k, i]) * t;
        return new(q[0], q[1], q[2], q[3]);
    }

    /// <summary>The rotation part: orthonormalised, un-mirrored, then converted.</summary>
    public readonly Quaternion GetRotationQuaternion()
    {
        var m = Orthonormalized();
        if (m.Determinant() < 0) m = m.Scaled(new Vector3(-1, -1, -1));
        return m.GetQuaternion();
    }

    public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
    {
        float c = MathF.Cos(euler.X), s = MathF.Sin(euler.X);
        var x = new Basis(1, 0, 0, 0, c, -s, 0, s, c);
        c = MathF.Cos(euler.Y); s = MathF.Sin(euler.Y);
        var y = new Basis(c, 0, s, 0, 1, 0, -s, 0, c);
        c = MathF.Cos(euler.Z); s = MathF.Sin(euler.Z);
        var z = new Basis(c, -s, 0, s, c, 0, 0, 0, 1);
        return order switch
        {
            EulerOrder.Xyz => x * y * z, EulerOrder.Xzy => x * z * y, EulerOrder.Yxz => y * x * z,
            EulerOrder.Yzx => y * z * x, EulerOrder.Zxy => z * x * y, _ => z * y * x,
        };
    }

    /// <summary>Euler angles of a rotation basis (YXZ only, the default).</summary>
    public readonly Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
    {
        // Godot decomposes all six Euler orders; this stub handles only YXZ and throws
        // NotSupportedException for the other five.
        if (order != EulerOrder.Yxz) throw new NotSupportedException("Only the YXZ order is supported");
        float m12 = Row1.Z;
        if (m12 < 1f - 1e-6f && m12 > -1f + 1e-6f)
            return new(MathF.Asin(-m12), MathF.Atan2(Row0.Z, Row2.Z), MathF.Atan2(Row1.X, Row1.Y));
        return m12 <= -1f + 1e-6f ? new(MathF.PI * 0.5f, MathF.Atan2(Row0.Y, Row0.X), 0) : new(-MathF.PI * 0.5f, -MathF.Atan2(Row0.Y, Row0.X), 0);
    }

    public static Basis operator *(Basis a, Basis b) => new(
        a.Row0.X * b.Row0.X + a.Row0.Y * b.Row1.X + a.Row0.Z * b.Row2.X, a.Row0.X * b.Row0.Y + a.Row0.Y * b.Row1.Y + a.Row0.Z * b.Row2.Y, a.Row0.X * b.Row0.Z + a.Row0.Y * b.Row1.Z + a.Row0.Z * b.Row2.Z,
        a.Row1.X * b.Row0.X + a.Row1.Y * b.Row1.X + a.Row1.Z * b.Row2.X, a.Row1.X * b.Row0.Y + a.Row1.Y * b.Row1.Y + a.Row1.Z * b.Row2.Y, a.Row1.X * b.Row0.Z + a.Row1.Y * b.Row1.Z + a.Row1.Z * b.Row2.Z,
        a.Row2.X * b.Row0.X + a.Row2.Y * b.Row1.X + a.Row2.Z * b.Row2.X, a.Row2.X * b.Row0.Y + a.Row2.Y * b.Row1.Y + a.Row2.Z * b.Row2.Y, a.Row2.X * b.Row0.Z + a.Row2.Y * b.Row1.Z + a.Row2.Z * b.Row2.Z);
    public static Vector3 operator *(Basis b, Vector3 v) => new(b.Row0.Dot(v), b.Row1.Dot(v), b.Row2.Dot(v));
    public static bool operator ==(Basis a, Basis b) => a.Row0 == b.Row0 && a.Row1 == b.Row1 && a.Row2 == b.Row2;
    public static bool operator !=(Basis a, Basis b) => !(a == b);
    public readonly bool Equals(Basis other) => Row0.Equals(other.Row0) && Row1.Equals(other.Row1) && Row2.Equals(other.Row2);
    public override readonly bool Equals(object? obj) => obj is Basis b && Equals(b);
    public override readonly int GetHashCode() => HashCode.Combine(Row0, Row1, Row2);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
}

public struct Transform3D : IEquatable<Transform3D>
{
    public Basis Basis;
    public Vector3 Origin;
    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
    public Transform3D(Vector3 column0, Vector3 column1, Vector3 column2, Vector3 origin) { Basis = new Basis(column0, column1, column2); Origin = origin; }
    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    public readonly Transform3D AffineInverse() { var inverse = Basis.Inverse(); return new(inverse, inverse * -Origin); }
    public readonly Transform3D Inverse() { var t = Basis.Transposed(); return new(t, t * -Origin); }
    public readonly Transform3D Orthonormalized() => new(Basis.Orthonormalized(), Origin);
    public readonly Transform3D Translated(Vector3 offset) => new(Basis, Origin + offset);
    public readonly bool IsFinite() => Basis.IsFinite() && Origin.IsFinite();
    /// <summary>Lerps scale and origin and slerps rotation, then rebuilds the basis as rotation × scale.</summary>
    public readonly Transform3D InterpolateWith(Transform3D transform, float weight)
    {
        var rotation = Basis.GetRotationQuaternion().Slerp(transform.Basis.GetRotationQuaternion(), weight).Normalized();
        var scale = Basis.Scale.Lerp(transform.Basis.Scale, weight);
        return new(new Basis(rotation) * Basis.FromScale(scale), Origin.Lerp(transform.Origin, weight));
    }
    public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a.Basis * b.Origin + a.Origin);
    public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
    public static bool operator ==(Transform3D a, Transform3D b) => a.Basis == b.Basis && a.Origin == b.Origin;
    public static bool operator !=(Transform3D a, Transform3D b) => !(a == b);
    public readonly bool Equals(Transform3D other) => Basis.Equals(other.Basis) && Origin.Equals(other.Origin);
    public override readonly bool Equals(object? obj) => obj is Transform3D t && Equals(t);
    public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);
    public override readonly string ToString() => $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]";
}

public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position, Size;
    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new(x, y), new(width, height)) { }
    public readonly Vector2 End => Position + Size;
    /// <summary>Grows every side by the amount.</summary>
    public readonly Rect2 Grow(float by) => new(Position - new Vector2(by, by), Size + new Vector2(by * 2, by * 2));
    /// <summary>Inclusive of the start edges, exclusive of the end edges.</summary>
    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;
    public static bool operator ==(Rect2 a, Rect2 b) => a.Position == b.Position && a.Size == b.Size;
    public static bool operator !=(Rect2 a, Rect2 b) => !(a == b);
    public readonly bool Equals(Rect2 other) => this == other;
    public override readonly bool Equals(object? obj) => obj is Rect2 r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

/// <summary>A resource id; the stand-in hands out increasing ids, 0 is invalid.</summary>
public readonly struct Rid : IEquatable<Rid>
{
    private static long _last;
    public ulong Id { get; }
    public Rid(ulong id) => Id = id;
    internal static Rid Next() => new((ulong)Interlocked.Increment(ref _last));
    public bool IsValid => Id != 0;
    public static bool operator ==(Rid a, Rid b) => a.Id == b.Id;
    public static bool operator !=(Rid a, Rid b) => a.Id != b.Id;
    public bool Equals(Rid other) => Id == other.Id;
    public override bool Equals(object? obj) => obj is Rid r && Equals(r);
    public override int GetHashCode() => Id.GetHashCode();
    public override string ToString() => $"RID({Id})";
}

public struct Color : IEquatable<Color>
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    /// <summary>An HTML code (#RGB, #RGBA, #RRGGBB, #RRGGBBAA, '#' optional) or a colour name.</summary>
    public Color(string code)
    {
        if (TryHtml(code, out this)) return;
        string key = code.Replace(" ", "").Replace("_", "").ToLowerInvariant();
        // The Named table holds only a dozen entries, so most colour names that Godot's
        // Color(string) accepts throw ArgumentOutOfRangeException in this stub.
        if (!Named.TryGetValue(key, out this)) throw new ArgumentOutOfRangeException(nameof(code), $"Invalid Color code or name: {code}");
    }
    public Color(string code, float alpha) : this(code) => A = alpha;

    private static readonly System.Collections.Generic.Dictionary<string, Color> Named = new()
    {
        ["white"] = new(1, 1, 1), ["black"] = new(0, 0, 0), ["transparent"] = new(1, 1, 1, 0),
        ["red"] = new(1, 0, 0), ["green"] = new(0, 1, 0), ["blue"] = new(0, 0, 1),
        ["yellow"] = new(1, 1, 0), ["cyan"] = new(0, 1, 1), ["magenta"] = new(1, 0, 1),
        ["orange"] = new(1, 0.647059f, 0), ["gray"] = new(0.745098f, 0.745098f, 0.745098f),
        ["purple"] = new(0.627451f, 0.12549f, 0.941176f),
    };

    private static bool TryHtml(string code, out Color color)
    {
        color = default;
        var hex = code.StartsWith('#') ? code[1..] : code;
        if (hex.Length is not (3 or 4 or 6 or 8) || !hex.All(Uri.IsHexDigit)) return false;
        bool shortForm = hex.Length <= 4;
        int n = shortForm ? hex.Length : hex.Length / 2;
        var parts = new float[4] { 0, 0, 0, 1 };
        for (int i = 0; i < n; i++)
            parts[i] = shortForm ? Convert.ToInt32(hex.Substring(i, 1), 16) / 15f : Convert.ToInt32(hex.Substring(i * 2, 2), 16) / 255f;
        color = new(parts[0], parts[1], parts[2], parts[3]);
        return true;
    }

    public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
    public static bool operator !=(Color a, Color b) => !(a == b);
    public readonly bool Equals(Color other) => R.Equals(other.R) && G.Equals(other.G) && B.Equals(other.B) && A.Equals(other.A);
    public override readonly bool Equals(object? obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => $"({Mathf.F(R)}, {Mathf.F(G)}, {Mathf.F(B)}, {Mathf.F(A)})";
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
    public static Color Black => new(0, 0, 0);
    public static Color Transparent => new(1, 1, 1, 0);
}
