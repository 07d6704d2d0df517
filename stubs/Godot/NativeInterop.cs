// Stand-in for the Godot engine's C# API: the real engine cannot run here (GodotSharp's types call
// into the native engine, and `new Godot.Collections.Dictionary()` from GodotSharp 4.4.1 ends the
// process with a segfault). Own code written from the callers in src/.
// The "native" structs here hold the same managed data as Variant and the collection wrappers, so a
// value set through them shows in the managed Dictionary and the other way round.
using System.Runtime.InteropServices;
using Godot.Collections;

namespace Godot.NativeInterop;

public enum godot_bool : byte { False = 0, True = 1 }

public static class GodotBoolExtensions
{
    public static bool ToBool(this godot_bool value) => value != godot_bool.False;
    public static godot_bool ToGodotBool(this bool value) => value ? godot_bool.True : godot_bool.False;
}

/// <summary>A value handle; it aliases the data of the Variant it was made from.</summary>
public ref struct godot_variant
{
    internal Variant Value;
    internal godot_variant(Variant value) => Value = value;
    public readonly Variant.Type Type => Value.VariantType;
    /// <summary>The dictionary held by this value (an empty handle when it holds none).</summary>
    public readonly godot_dictionary Dictionary => new(Value.Ref as DictionaryStore);
    public void Dispose() => Value = default;
}

/// <summary>A dictionary handle over the shared store of a managed Dictionary.</summary>
public ref struct godot_dictionary
{
    internal DictionaryStore? Store;
    internal godot_dictionary(DictionaryStore? store) => Store = store;
    internal readonly DictionaryStore Required => Store ?? throw new InvalidOperationException("Null dictionary handle");
    public void Dispose() => Store = null;
}

/// <summary>A copy of a packed 64-bit integer array in unmanaged memory, freed by Dispose.</summary>
public unsafe ref struct godot_packed_int64_array
{
    private long* _buffer;
    private int _size;
    internal godot_packed_int64_array(ReadOnlySpan<long> source)
    {
        _size = source.Length;
        _buffer = (long*)NativeMemory.Alloc((nuint)Math.Max(1, source.Length), sizeof(long));
        source.CopyTo(new Span<long>(_buffer, _size));
    }
    public readonly long* Buffer => _buffer;
    public readonly int Size => _size;
    public readonly ReadOnlySpan<long> AsSpan() => new(_buffer, _size);
    public void Dispose()
    {
        if (_buffer != null) NativeMemory.Free(_buffer);
        _buffer = null;
        _size = 0;
    }
}

public static class NativeFuncs
{
    public static godot_dictionary godotsharp_dictionary_new() => new(new DictionaryStore());

    /// <summary>Stores copies of key and value; the caller still disposes its own handles.</summary>
    public static void godotsharp_dictionary_set_value(ref godot_dictionary p_self, in godot_variant p_key, in godot_variant p_value) =>
        p_self.Required[p_key.Value] = p_value.Value;

    public static godot_bool godotsharp_dictionary_try_get_value(scoped ref godot_dictionary p_self, scoped in godot_variant p_key, out godot_variant r_value)
    {
        bool found = p_self.Required.TryGetValue(p_key.Value, out var value);
        r_value = new godot_variant(value);
        return found.ToGodotBool();
    }

    public static godot_packed_int64_array godotsharp_variant_as_packed_int64_array(scoped in godot_variant p_self) =>
        new(p_self.Value.VariantType == Variant.Type.PackedInt64Array ? (long[])p_self.Value.Ref! : p_self.Value.AsInt64Array());
}

public static class VariantUtils
{
    public static godot_variant CreateFromBool(bool from) => new(from);
    public static godot_variant CreateFromInt(long from) => new(from);
    public static godot_variant CreateFromFloat(double from) => new(from);
    public static godot_variant CreateFromString(string? from) => new(from);
    public static godot_variant CreateFromDictionary(Dictionary? from) => new(from);
    public static godot_variant CreateFromDictionary(scoped in godot_dictionary from) => new(from.Store is null ? default : (Variant)new Dictionary(from.Store));
    public static godot_variant CreateFromPackedInt64Array(scoped Span<long> from) => new(Variant.CreateFrom(from));
}
