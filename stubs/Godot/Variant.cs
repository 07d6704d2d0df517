// Stand-in for the Godot engine's C# API: the real engine cannot run here (GodotSharp's types call
// into the native engine, and `new Godot.Collections.Dictionary()` from GodotSharp 4.4.1 ends the
// process with a segfault). Own code written from the callers in src/.
using System.Globalization;
using System.Text;
using Godot.NativeInterop;

namespace Godot;

/// <summary>
/// A tagged value as Godot holds it. Integers collapse to Int (64-bit), reals to Float (double).
/// Dictionaries, arrays and objects are held by reference; packed arrays are copied in and out.
/// Dispose releases nothing: the data is shared and collected by the GC.
/// </summary>
public readonly partial struct Variant : IDisposable
{
    /// <summary>
    /// Only some of Godot's Variant.Type members exist here, with the engine's numbers. Rect2I,
    /// Transform2D, Callable, Signal, PackedInt32Array, PackedFloat32Array and the others are
    /// absent, so a value of those kinds has no tag in this stub.
    /// </summary>
    public enum Type : long
    {
        Nil = 0, Bool = 1, Int = 2, Float = 3, String = 4, Vector2 = 5, Vector2I = 6, Rect2 = 7,
        Vector3 = 9, Quaternion = 15, Basis = 17, Transform3D = 18, Color = 20, StringName = 21,
        NodePath = 22, Rid = 23, Object = 24, Dictionary = 27, Array = 28, PackedByteArray = 29,
        PackedInt64Array = 31, PackedFloat64Array = 33, PackedStringArray = 34,
    }

    /// <summary>
    /// Godot's Variant wraps a native godot_variant. Here the value lives in these managed fields:
    /// bools and integers in _int, reals in _real, and every other kind boxed or referenced in
    /// _ref.
    /// </summary>
    private readonly Type _type;
    private readonly long _int;
    private readonly double _real;
    private readonly object? _ref;

    private Variant(Type type, long i = 0, double d = 0, object? o = null) { _type = type; _int = i; _real = d; _ref = o; }

    public Type VariantType => _type;
    public void Dispose() { }
    public godot_variant CopyNativeVariant() => new(this);

    internal object? Ref => _ref;
    internal long Int => _int;
    internal double RealValue => _real;

    // ---- creation ----
    public static Variant CreateFrom(Span<long> value) => new(Type.PackedInt64Array, o: value.ToArray());
    public static Variant CreateFrom(ReadOnlySpan<long> value) => new(Type.PackedInt64Array, o: value.ToArray());
    public static Variant CreateFrom(Span<byte> value) => new(Type.PackedByteArray, o: value.ToArray());
    public static Variant CreateFrom(ReadOnlySpan<byte> value) => new(Type.PackedByteArray, o: value.ToArray());
    public static Variant CreateFrom(Span<string> value) => new(Type.PackedStringArray, o: value.ToArray());
    public static Variant CreateFrom(Span<double> value) => new(Type.PackedFloat64Array, o: value.ToArray());

    public static Variant From<T>(in T from) => from is null && typeof(T) == typeof(string) ? (Variant)"" : FromObject(from);

    /// <summary>Converts a managed value of any supported type (null → Nil, except string → "").</summary>
    internal static Variant FromObject(object? value) => value switch
    {
        null => default,
        Variant v => v,
        bool b => b,
        sbyte or byte or short or ushort or int or uint or long => Convert.ToInt64(value, CultureInfo.InvariantCulture),
        ulong u => u,
        float f => f,
        double d => d,
        Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture),
        string s => s,
        StringName s => s,
        NodePath p => p,
        Vector2 v => v,
        Vector2I v => v,
        Vector3 v => v,
        Rect2 r => r,
        Quaternion q => q,
        Basis b => b,
        Transform3D t => t,
        Color c => c,
        Rid r => r,
        GodotObject o => o,
        Collections.Dictionary d => d,
        Collections.Array a => a,
        long[] a => a,
        byte[] a => a,
        string[] a => a,
        double[] a => a,
        int[] a => new Variant(Type.PackedInt64Array, o: Array.ConvertAll(a, x => (long)x)),
        _ => throw new ArgumentException($"Cannot convert {value.GetType()} to Variant"),
    };

    public static implicit operator Variant(bool from) => new(Type.Bool, from ? 1 : 0);
    public static implicit operator Variant(int from) => new(Type.Int, from);
    public static implicit operator Variant(uint from) => new(Type.Int, from);
    public static implicit operator Variant(long from) => new(Type.Int, from);
    public static implicit operator Variant(ulong from) => new(Type.Int, unchecked((long)from));
    public static implicit operator Variant(float from) => new(Type.Float, d: from);
    public static implicit operator Variant(double from) => new(Type.Float, d: from);
    public static implicit operator Variant(string? from) => new(Type.String, o: from ?? "");
    public static implicit operator Variant(StringName? from) => from is null ? default : new(Type.StringName, o: from);
    public static implicit operator Variant(NodePath? from) => from is null ? default : new(Type.NodePath, o: from);
    public static implicit operator Variant(Vector2 from) => new(Type.Vector2, o: from);
    public static implicit operator Variant(Vector2I from) => new(Type.Vector2I, o: from);
    public static implicit operator Variant(Vector3 from) => new(Type.Vector3, o: from);
    public static implicit operator Variant(Rect2 from) => new(Type.Rect2, o: from);
    public static implicit operator Variant(Quaternion from) => new(Type.Quaternion, o: from);
    public static implicit operator Variant(Basis from) => new(Type.Basis, o: from);
    public static implicit operator Variant(Transform3D from) => new(Type.Transform3D, o: from);
    public static implicit operator Variant(Color from) => new(Type.Color, o: from);
    public static implicit operator Variant(Rid from) => new(Type.Rid, o: from);
    public static implicit operator Variant(GodotObject? from) => from is null ? default : new(Type.Object, o: from);
    public static implicit operator Variant(Collections.Dictionary? from) => from is null ? default : new(Type.Dictionary, o: from.Store);
    public static implicit operator Variant(Collections.Array? from) => from is null ? default : new(Type.Array, o: from.Store);
    public static implicit operator Variant(long[]? from) => new(Type.PackedInt64Array, o: from is null ? System.Array.Empty<long>() : (long[])from.Clone());
    public static implicit operator Variant(byte[]? from) => new(Type.PackedByteArray, o: from is null ? System.Array.Empty<byte>() : (byte[])from.Clone());
    public static implicit operator Variant(string[]? from) => new(Type.PackedStringArray, o: from is null ? System.Array.Empty<string>() : (string[])from.Clone());
    public static implicit operator Variant(double[]? from) => new(Type.PackedFloat64Array, o: from is null ? System.Array.Empty<double>() : (double[])from.Clone());

    public static explicit operator bool(Variant from) => from.AsBool();
    public static explicit operator int(Variant from) => from.AsInt32();
    public static explicit operator long(Variant from) => from.AsInt64();
    public static explicit operator ulong(Variant from) => from.AsUInt64();
    public static explicit operator float(Variant from) => from.AsSingle();
    public static explicit operator double(Variant from) => from.AsDouble();
    public static explicit operator string(Variant from) => from.AsString();
    public static explicit operator Vector2(Variant from) => from.AsVector2();
    public static explicit operator Vector3(Variant from) => from.AsVector3();
    public static explicit operator Color(Variant from) => from.AsColor();
    public static explicit operator Collections.Dictionary(Variant from) => from.AsGodotDictionary();
    public static explicit operator Collections.Array(Variant from) => from.AsGodotArray();
    public static explicit operator GodotObject?(Variant from) => from.AsGodotObject();
    public static explicit operator long[](Variant from) => from.AsInt64Array();
    public static explicit operator byte[](Variant from) => from.AsByteArray();
    public static explicit operator string[](Variant from) => from.AsStringArray();

    // ---- reading, with Godot's cross-type conversions ----
    public bool AsBool() => _type switch
    {
        Type.Bool or Type.Int => _int != 0,
        Type.Float => _real != 0,
        Type.String or Type.StringName => AsString().Length != 0,
        Type.Object => _ref is GodotObject o && GodotObject.IsInstanceValid(o),
        Type.Dictionary => ((Collections.DictionaryStore)_ref!).Count != 0,
        Type.Array => ((List<Variant>)_ref!).Count != 0,
        Type.Nil => false,
        _ => true,
    };

    public long AsInt64() => _type switch
    {
        Type.Bool or Type.Int => _int,
        Type.Float => double.IsNaN(_real) ? 0 : _real >= 9.2233720368547758E18 ? long.MaxValue : _real <= -9.2233720368547758E18 ? long.MinValue : (long)_real,
        Type.String or Type.StringName => ParseInt(AsString()),
        _ => 0,
    };
    public int AsInt32() => unchecked((int)AsInt64());
    public ulong AsUInt64() => unchecked((ulong)AsInt64());
    public uint AsUInt32() => unchecked((uint)AsInt64());
    public byte AsByte() => unchecked((byte)AsInt64());

    public double AsDouble() => _type switch
    {
        Type.Bool or Type.Int => _int,
        Type.Float => _real,
        Type.String or Type.StringName => double.TryParse(AsString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0,
        _ => 0,
    };
    public float AsSingle() => (float)AsDouble();

    public string AsString() => _type == Type.Nil ? "" : ToString();
    public StringName AsStringName() => _type == Type.StringName ? new StringName(((StringName)_ref!).ToString()) : new StringName(AsString());
    public NodePath AsNodePath() => new(AsString());

    public Vector2 AsVector2() => _type switch { Type.Vector2 => (Vector2)_ref!, Type.Vector2I => (Vector2)(Vector2I)_ref!, _ => default };
    public Vector2I AsVector2I() => _type switch { Type.Vector2I => (Vector2I)_ref!, Type.Vector2 => (Vector2I)(Vector2)_ref!, _ => default };
    public Vector3 AsVector3() => _type == Type.Vector3 ? (Vector3)_ref! : default;
    public Rect2 AsRect2() => _type == Type.Rect2 ? (Rect2)_ref! : default;
    public Quaternion AsQuaternion() => _type switch { Type.Quaternion => (Quaternion)_ref!, Type.Basis => ((Basis)_ref!).GetRotationQuaternion(), _ => Quaternion.Identity };
    public Basis AsBasis() => _type switch { Type.Basis => (Basis)_ref!, Type.Quaternion => new Basis((Quaternion)_ref!), _ => Basis.Identity };
    public Transform3D AsTransform3D() => _type == Type.Transform3D ? (Transform3D)_ref! : Transform3D.Identity;
    public Color AsColor() => _type switch { Type.Color => (Color)_ref!, Type.String => new Color(AsString()), _ => default };
    public Rid AsRid() => _type switch { Type.Rid => (Rid)_ref!, Type.Object => _ref is Resource r ? r.GetRid() : default, _ => default };

    public GodotObject? AsGodotObject() => _type == Type.Object ? (GodotObject)_ref! : null;
    public Collections.Dictionary AsGodotDictionary() =>
        _type == Type.Dictionary ? new Collections.Dictionary((Collections.DictionaryStore)_ref!) : new Collections.Dictionary();
    public Collections.Array AsGodotArray()
    {
        if (_type == Type.Array) return new Collections.Array((List<Variant>)_ref!);
        var result = new Collections.Array();
        if (_ref is System.Array packed && _type >= Type.PackedByteArray)
            foreach (var item in packed) result.Add(FromObject(item));
        return result;
    }
    public Collections.Array<T> AsGodotArray<T>() => new(AsGodotArray());

    public long[] AsInt64Array() => _type switch
    {
        Type.PackedInt64Array => (long[])((long[])_ref!).Clone(),
        Type.PackedByteArray => Array.ConvertAll((byte[])_ref!, b => (long)b),
        Type.PackedFloat64Array => Array.ConvertAll((double[])_ref!, d => (long)d),
        Type.Array => ((List<Variant>)_ref!).Select(v => v.AsInt64()).ToArray(),
        _ => System.Array.Empty<long>(),
    };
    /// <summary>
    /// Godot stores an int[] as a PackedInt32Array, which this stub lacks. Here int arrays are held
    /// as PackedInt64Array and read back through AsInt64Array, with each element narrowed
    /// unchecked. For example, 4294967297 becomes 1.
    /// </summary>
    public int[] AsInt32Array() => Array.ConvertAll(AsInt64Array(), x => unchecked((int)x));
    public byte[] AsByteArray() => _type switch
    {
        Type.PackedByteArray => (byte[])((byte[])_ref!).Clone(),
        Type.Array => ((List<Variant>)_ref!).Select(v => v.AsByte()).ToArray(),
        _ => System.Array.Empty<byte>(),
    };
    public double[] AsFloat64Array() => _type switch
    {
        Type.PackedFloat64Array => (double[])((double[])_ref!).Clone(),
        Type.PackedInt64Array => Array.ConvertAll((long[])_ref!, x => (double)x),
        Type.Array => ((List<Variant>)_ref!).Select(v => v.AsDouble()).ToArray(),
        _ => System.Array.Empty<double>(),
    };
    public string[] AsStringArray() => _type switch
    {
        Type.PackedStringArray => (string[])((string[])_ref!).Clone(),
        Type.Array => ((List<Variant>)_ref!).Select(v => v.AsString()).ToArray(),
        _ => System.Array.Empty<string>(),
    };

    /// <summary>Converts to a managed parameter type (used by Call dispatch and by hosts).</summary>
    internal object? ToObject(System.Type target)
    {
        if (target == typeof(Variant)) return this;
        if (target == typeof(object)) return ToObject(GuessType());
        var t = Nullable.GetUnderlyingType(target) ?? target;
        if (t == typeof(long)) return AsInt64();
        if (t == typeof(int)) return AsInt32();
        if (t == typeof(ulong)) return AsUInt64();
        if (t == typeof(uint)) return AsUInt32();
        if (t == typeof(byte)) return AsByte();
        if (t == typeof(double)) return AsDouble();
        if (t == typeof(float)) return AsSingle();
        if (t == typeof(bool)) return AsBool();
        if (t == typeof(string)) return AsString();
        if (t == typeof(StringName)) return AsStringName();
        if (t == typeof(NodePath)) return AsNodePath();
        if (t == typeof(Vector2)) return AsVector2();
        if (t == typeof(Vector2I)) return AsVector2I();
        if (t == typeof(Vector3)) return AsVector3();
        if (t == typeof(Rect2)) return AsRect2();
        if (t == typeof(Quaternion)) return AsQuaternion();
        if (t == typeof(Basis)) return AsBasis();
        if (t == typeof(Transform3D)) return AsTransform3D();
        if (t == typeof(Color)) return AsColor();
        if (t == typeof(Rid)) return AsRid();
        if (t == typeof(Collections.Dictionary)) return AsGodotDictionary();
        if (t == typeof(Collections.Array)) return AsGodotArray();
        if (t == typeof(long[])) return AsInt64Array();
        if (t == typeof(int[])) return AsInt32Array();
        if (t == typeof(byte[])) return AsByteArray();
        if (t == typeof(double[])) return AsFloat64Array();
        if (t == typeof(string[])) return AsStringArray();
        if (t.IsEnum) return Enum.ToObject(t, AsInt64());
        if (typeof(GodotObject).IsAssignableFrom(t))
        {
            var o = AsGodotObject();
            return o is null || t.IsInstanceOfType(o) ? o : throw new InvalidCastException($"{o.GetType().Name} is not {t.Name}");
        }
        throw new InvalidCastException($"Cannot convert Variant {_type} to {target}");
    }

    private System.Type GuessType() => _type switch
    {
        Type.Nil => typeof(Variant),
        Type.Bool => typeof(bool), Type.Int => typeof(long), Type.Float => typeof(double),
        Type.Dictionary => typeof(Collections.Dictionary), Type.Array => typeof(Collections.Array),
        Type.Object => typeof(GodotObject),
        _ => _ref!.GetType(),
    };

    // ---- key comparison (Godot's Dictionary semantics) ----
    internal bool KeyEquals(in Variant other)
    {
        bool stringy = _type is Type.String or Type.StringName, otherStringy = other._type is Type.String or Type.StringName;
        if (stringy || otherStringy) return stringy && otherStringy && string.Equals(ToString(), other.ToString(), StringComparison.Ordinal);
        if (_type != other._type) return false;
        switch (_type)
        {
            case Type.Nil: return true;
            case Type.Bool: case Type.Int: return _int == other._int;
            case Type.Float: return _real.Equals(other._real);
            case Type.Object: case Type.Dictionary: case Type.Array: return ReferenceEquals(_ref, other._ref);
            case Type.NodePath: return ToString() == other.ToString();
        }
        if (_ref is System.Array a && other._ref is System.Array b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (!Equals(a.GetValue(i), b.GetValue(i))) return false;
            return true;
        }
        return Equals(_ref, other._ref);
    }

    internal int KeyHash() => _type switch
    {
        Type.String or Type.StringName => ToString().GetHashCode(),
        Type.Nil => 0,
        Type.Bool or Type.Int => HashCode.Combine(_type, _int),
        Type.Float => HashCode.Combine(_type, _real),
        Type.Object or Type.Dictionary or Type.Array => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_ref),
        Type.NodePath => ToString().GetHashCode(),
        _ => _ref is System.Array a ? HashCode.Combine(_type, a.Length) : HashCode.Combine(_type, _ref),
    };

    private static long ParseInt(string s)
    {
        s = s.Trim();
        int end = 0;
        if (end < s.Length && (s[end] == '-' || s[end] == '+')) end++;
        while (end < s.Length && char.IsAsciiDigit(s[end])) end++;
        return long.TryParse(s.AsSpan(0, end), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    // ---- stringify (deterministic, Godot-like) ----
    internal static string Real(double d)
    {
        if (double.IsNaN(d)) return "nan";
        if (double.IsInfinity(d)) return d > 0 ? "inf" : "-inf";
        var s = d.ToString("R", CultureInfo.InvariantCulture);
        return s.Contains('.') || s.Contains('E') ? s : s + ".0";
    }

    public override string ToString() => _type switch
    {
        Type.Nil => "<null>",
        Type.Bool => _int != 0 ? "true" : "false",
        Type.Int => _int.ToString(CultureInfo.InvariantCulture),
        Type.Float => Real(_real),
        Type.Object => _ref is GodotObject o ? (GodotObject.IsInstanceValid(o) ? o.ToString() : "<Freed Object>") : "<null>",
        Type.Dictionary => new Collections.Dictionary((Collections.DictionaryStore)_ref!).ToString(),
        Type.Array => new Collections.Array((List<Variant>)_ref!).ToString(),
        _ when _ref is string[] strings => "[" + string.Join(", ", strings.Select(s => "\"" + s + "\"")) + "]",
        _ when _ref is System.Array packed => "[" + string.Join(", ", packed.Cast<object>().Select(x => FromObject(x).ToString())) + "]",
        _ => _ref?.ToString() ?? "",
    };
}
