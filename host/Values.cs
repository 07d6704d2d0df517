using System.Globalization;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using GArray = Godot.Collections.Array;
using GDictionary = Godot.Collections.Dictionary;

namespace Protocol1401.Host;

/// <summary>
/// Converts script arguments to parameter types as Godot does for GDScript, and results back to
/// JSON. Kept objects and results are reachable as "$name" or "$name.key.key".
/// </summary>
static class Values
{
    public static readonly Dictionary<string, object?> Kept = new(StringComparer.Ordinal);
    static readonly JsonSerializerOptions Print = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string Json(object? value) => Out(value)?.ToJsonString(Print) ?? "null";

    /// <summary>Converts a script argument to <paramref name="t"/>; throws when it does not fit.</summary>
    public static object? Arg(JsonElement j, Type t)
    {
        if (j.ValueKind == JsonValueKind.String && Resolve(j.GetString()!, out object? kept)) return Coerce(kept, t);
        if (Nullable.GetUnderlyingType(t) is Type inner) return j.ValueKind == JsonValueKind.Null ? null : Arg(j, inner);
        if (t == typeof(Variant)) return ToVariant(j);
        if (t == typeof(GDictionary) || t == typeof(GArray))
        {
            if (j.ValueKind == JsonValueKind.Null) return null;
            var v = ToVariant(j);
            if (t == typeof(GDictionary) && v.VariantType == Variant.Type.Dictionary) return v.AsGodotDictionary();
            if (t == typeof(GArray) && v.VariantType == Variant.Type.Array) return v.AsGodotArray();
            throw Unfit(j, t);
        }
        if (j.ValueKind == JsonValueKind.Object && Tagged(j) is Variant tagged) return Coerce(tagged, t);
        if (t == typeof(string)) return j.ValueKind == JsonValueKind.String ? j.GetString() : Substitute(j)?.ToJsonString(Print) ?? "null";
        if (j.ValueKind == JsonValueKind.Null && !t.IsValueType) return null;
        if (t == typeof(StringName)) return new StringName(j.GetString()!);
        if (t == typeof(bool)) return j.GetBoolean();
        if (t.IsEnum) return j.ValueKind == JsonValueKind.String ? Enum.Parse(t, j.GetString()!) : Enum.ToObject(t, j.GetInt64());
        if (t == typeof(double) || t == typeof(float)) return Convert.ChangeType(j.GetDouble(), t);
        if (t.IsPrimitive) return Convert.ChangeType(j.TryGetInt64(out long l) ? l : j.GetDouble() is var d && d == Math.Floor(d) ? (long)d : throw Unfit(j, t), t);
        if (t == typeof(byte[])) return Convert.FromBase64String(j.GetString()!);
        if (t == typeof(Vector2)) { var f = Floats(j, 2); return new Vector2(f[0], f[1]); }
        if (t == typeof(Vector3)) { var f = Floats(j, 3); return new Vector3(f[0], f[1], f[2]); }
        if (t.IsArray && j.ValueKind == JsonValueKind.Array)
        {
            var items = j.EnumerateArray().ToArray();
            var array = System.Array.CreateInstance(t.GetElementType()!, items.Length);
            for (int i = 0; i < items.Length; i++) array.SetValue(Arg(items[i], t.GetElementType()!), i);
            return array;
        }
        throw Unfit(j, t);
    }

    static ArgumentException Unfit(JsonElement j, Type t) => new($"{j.GetRawText()} does not convert to {t.Name}");

    static float[] Floats(JsonElement j, int n)
    {
        var f = j.EnumerateArray().Select(x => (float)x.GetDouble()).ToArray();
        return f.Length == n ? f : throw new ArgumentException($"expected {n} numbers, got {j.GetRawText()}");
    }

    /// <summary>Passes a kept value as <paramref name="t"/>: as is when it fits, else through its JSON form.</summary>
    static object? Coerce(object? v, Type t)
    {
        if (v is null) return !t.IsValueType || Nullable.GetUnderlyingType(t) is not null ? null : throw new ArgumentException($"null does not convert to {t.Name}");
        // Each call gets its own wrapper over the same data, as Godot hands C# a new one per call.
        if (v is GDictionary or GArray) v = VariantOf(v);
        if (t.IsInstanceOfType(v)) return v;
        if (t == typeof(Variant)) return VariantOf(v);
        if (v is Variant x)
        {
            if (t == typeof(GDictionary) && x.VariantType == Variant.Type.Dictionary) return x.AsGodotDictionary();
            if (t == typeof(GArray) && x.VariantType == Variant.Type.Array) return x.AsGodotArray();
            if (x.VariantType == Variant.Type.Object) return Coerce(x.AsGodotObject(), t);
        }
        return Arg(JsonSerializer.SerializeToElement(Out(v)), t);
    }

    /// <summary>"$name" or "$name.key.key": a kept value, or a path through kept Dictionaries/Arrays.</summary>
    static bool Resolve(string text, out object? value)
    {
        value = null;
        if (!text.StartsWith('$')) return false;
        var path = text[1..].Split('.');
        if (!Kept.TryGetValue(path[0], out value)) return false;
        foreach (var key in path.Skip(1))
        {
            if (value is Variant v) value = v.VariantType == Variant.Type.Array ? v.AsGodotArray() : v.AsGodotDictionary();
            if (value is GDictionary d && (d.TryGetValue(key, out Variant found) || long.TryParse(key, out long id) && d.TryGetValue(id, out found))) value = found;
            else if (value is GArray a && int.TryParse(key, out int index)) value = a[index];
            else throw new KeyNotFoundException($"{text}: no \"{key}\"");
        }
        return true;
    }

    /// <summary>JSON to Variant: object → Dictionary, array → Array, integer → Int, other number → Float, tagged forms → packed arrays/vectors.</summary>
    public static Variant ToVariant(JsonElement j)
    {
        switch (j.ValueKind)
        {
            case JsonValueKind.String: return Resolve(j.GetString()!, out object? kept) ? VariantOf(kept) : j.GetString()!;
            case JsonValueKind.Number: return j.TryGetInt64(out long l) ? (Variant)l : (Variant)j.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.Array:
                var array = new GArray();
                foreach (var item in j.EnumerateArray()) array.Add(ToVariant(item));
                return array;
            case JsonValueKind.Object:
                if (Tagged(j) is Variant tagged) return tagged;
                var map = new GDictionary();
                foreach (var p in j.EnumerateObject()) map[p.Name] = ToVariant(p.Value);
                return map;
            default: return default;
        }
    }

    static Variant? Tagged(JsonElement j)
    {
        var props = j.EnumerateObject().ToArray();
        if (props.Length != 1) return null;
        var v = props[0].Value;
        switch (props[0].Name)
        {
            case "$i64": return v.EnumerateArray().Select(x => x.GetInt64()).ToArray();
            case "$bytes": return Variant.CreateFrom(Convert.FromBase64String(v.GetString()!).AsSpan());
            case "$strings": return v.EnumerateArray().Select(x => x.GetString()!).ToArray();
            case "$v2": var a = Floats(v, 2); return new Vector2(a[0], a[1]);
            case "$v3": var b = Floats(v, 3); return new Vector3(b[0], b[1], b[2]);
            default: return null;
        }
    }

    /// <summary>A C# value as the Variant Godot would make of it.</summary>
    static Variant VariantOf(object? o) => o switch
    {
        null => default,
        Variant v => v,
        GDictionary d => d,
        GArray a => a,
        GodotObject g => g,
        string s => s,
        StringName n => (string)n!,
        bool b => b,
        long l => l,
        int i => i,
        double d => d,
        float f => f,
        long[] ls => ls,
        byte[] bs => Variant.CreateFrom(bs.AsSpan()),
        string[] ss => ss,
        Vector2 v2 => v2,
        Vector3 v3 => v3,
        Color c => c,
        _ => Implicit(o) ?? ToVariant(JsonSerializer.SerializeToElement(Out(o))),
    };

    /// <summary>A user-defined conversion to Variant (e.g. Fix → raw long), if the type or Variant declares one.</summary>
    static Variant? Implicit(object o)
    {
        var t = o.GetType();
        var op = t.GetMethods(BindingFlags.Public | BindingFlags.Static).Concat(typeof(Variant).GetMethods(BindingFlags.Public | BindingFlags.Static))
            .FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == typeof(Variant) && m.GetParameters()[0].ParameterType == t);
        return op is null ? null : (Variant?)op.Invoke(null, [o]);
    }

    /// <summary>The JSON text of an argument given to a string parameter, with "$name" references filled in.</summary>
    static JsonNode? Substitute(JsonElement j) => j.ValueKind switch
    {
        JsonValueKind.String when Resolve(j.GetString()!, out object? kept) => Out(kept),
        JsonValueKind.Array => new JsonArray(j.EnumerateArray().Select(Substitute).ToArray()),
        JsonValueKind.Object => new JsonObject(j.EnumerateObject().Select(p => KeyValuePair.Create(p.Name, Substitute(p.Value)))),
        _ => JsonNode.Parse(j.GetRawText()),
    };

    /// <summary>
    /// Results back to JSON: Dictionary → object, Array and packed arrays → arrays, byte[] → base64,
    /// vectors → arrays, Variant by its type, GodotObject → its class name, null → null.
    /// </summary>
    static JsonNode? Out(object? o) => o switch
    {
        null => null,
        Variant v => OutVariant(v),
        GDictionary d => OutMap(d),
        GArray a => new JsonArray(a.Select(x => Out(x)).ToArray()),
        GodotObject g => g.GetType().Name,
        string s => s,
        StringName n => (string)n!,
        bool b => b,
        byte[] bs => Convert.ToBase64String(bs),
        Vector2 v => new JsonArray(v.X, v.Y),
        Vector3 v => new JsonArray(v.X, v.Y, v.Z),
        Enum e => Convert.ToInt64(e),
        float f => float.IsFinite(f) ? f : f.ToString(CultureInfo.InvariantCulture),
        double d => Number(d),
        ulong u => u,
        long or int or short or sbyte or byte or ushort or uint => Convert.ToInt64(o),
        System.Collections.IEnumerable e => new JsonArray(e.Cast<object?>().Select(Out).ToArray()),
        _ => Implicit(o) is Variant v ? OutVariant(v) : o.ToString(),
    };

    /// <summary>
    /// An integral Float prints as an integer (3, as System.Text.Json writes it), so it reads back
    /// into an integer field of a JSON-string argument; NaN and infinities print as strings.
    /// </summary>
    static JsonNode Number(double d) => double.IsFinite(d) ? d : d.ToString(CultureInfo.InvariantCulture);

    static JsonNode? OutVariant(Variant v) => v.VariantType switch
    {
        Variant.Type.Nil => null,
        Variant.Type.Bool => v.AsBool(),
        Variant.Type.Int => v.AsInt64(),
        Variant.Type.Float => Out(v.AsDouble()),
        Variant.Type.String or Variant.Type.StringName => v.AsString(),
        Variant.Type.Vector2 => Out(v.AsVector2()),
        Variant.Type.Vector3 => Out(v.AsVector3()),
        Variant.Type.Dictionary => OutMap(v.AsGodotDictionary()),
        Variant.Type.Array => Out(v.AsGodotArray()),
        Variant.Type.PackedByteArray => Out(v.AsByteArray()),
        Variant.Type.PackedInt64Array => Out(v.AsInt64Array()),
        Variant.Type.PackedStringArray => Out(v.AsStringArray()),
        Variant.Type.Object => Out(v.AsGodotObject()),
        _ => v.ToString(),
    };

    /// <summary>String keys as they are; any other key by its JSON text.</summary>
    static JsonObject OutMap(GDictionary d)
    {
        var map = new JsonObject();
        foreach (var (key, value) in d) map[key.VariantType is Variant.Type.String or Variant.Type.StringName ? key.AsString() : Json(key)] = Out(value);
        return map;
    }
}
