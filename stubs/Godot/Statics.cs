// Stand-in for the Godot engine's C# API: the real engine cannot run here (GodotSharp's types call
// into the native engine, and `new Godot.Collections.Dictionary()` from GodotSharp 4.4.1 ends the
// process with a segfault). Own code written from the callers in src/.
using System.Diagnostics;
using System.Text.Json;

namespace Godot;

public enum Error : long { Ok = 0, Failed = 1, Unavailable = 2, InvalidParameter = 31, AlreadyExists = 32, DoesNotExist = 33 }

/// <summary>An interned-style name; equal to another StringName or a String with the same text.</summary>
public sealed class StringName : IDisposable, IEquatable<StringName>
{
    private readonly string _name;
    public StringName() => _name = "";
    public StringName(string? name) => _name = name ?? "";
    public bool IsEmpty => _name.Length == 0;
    public static implicit operator StringName(string from) => new(from);
    public static implicit operator string?(StringName? from) => from?._name;
    public static bool operator ==(StringName? a, StringName? b) => a?._name == b?._name;
    public static bool operator !=(StringName? a, StringName? b) => !(a == b);
    public bool Equals(StringName? other) => other is not null && other._name == _name;
    public override bool Equals(object? obj) => obj is StringName s && Equals(s);
    public override int GetHashCode() => _name.GetHashCode();
    public override string ToString() => _name;
    public void Dispose() { }
}

/// <summary>A path of node names separated by '/', then optional ':'-separated subnames (properties, bones).</summary>
public sealed class NodePath : IDisposable
{
    private readonly string _path;
    private readonly string[] _names, _subNames;
    public NodePath() : this("") { }
    public NodePath(string path)
    {
        _path = path ?? "";
        var parts = _path.Split(':');
        _names = parts[0].Split('/', StringSplitOptions.RemoveEmptyEntries);
        _subNames = parts.Skip(1).Where(s => s.Length > 0).ToArray();
    }
    public static implicit operator NodePath(string from) => new(from);
    public static implicit operator string(NodePath from) => from._path;
    public bool IsAbsolute() => _path.StartsWith('/');
    public bool IsEmpty() => _path.Length == 0;
    public int GetNameCount() => _names.Length;
    public StringName GetName(int idx) => _names[idx];
    public int GetSubNameCount() => _subNames.Length;
    public StringName GetSubName(int idx) => _subNames[idx];
    public string GetConcatenatedNames() => (IsAbsolute() ? "/" : "") + string.Join('/', _names);
    public string GetConcatenatedSubNames() => string.Join(':', _subNames);
    public override string ToString() => _path;
    public void Dispose() { }
}

public static class GD
{
    public static void Print(params object?[] what) => Console.WriteLine(string.Concat(what.Select(w => w?.ToString() ?? "<null>")));
    public static void Print(string what) => Console.WriteLine(what);
    public static void PrintErr(params object?[] what) => Console.Error.WriteLine(string.Concat(what.Select(w => w?.ToString() ?? "<null>")));
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
}

public static class OS
{
    /// <summary>The environment variable, or "" when it is not set.</summary>
    public static string GetEnvironment(string variable) => System.Environment.GetEnvironmentVariable(variable) ?? "";
#if DEBUG
    public static bool IsDebugBuild() => true;
#else
    public static bool IsDebugBuild() => false;
#endif
}

public static class ProjectSettings
{
    private static readonly Lazy<string> ProjectRoot = new(() =>
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Protocol1401.csproj"))) return dir.FullName;
        return Directory.GetCurrentDirectory();
    });

    /// <summary>res:// is the project folder, user:// a folder under the user's application data.</summary>
    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://", StringComparison.Ordinal)) return Path.Combine(ProjectRoot.Value, path["res://".Length..]);
        if (path.StartsWith("user://", StringComparison.Ordinal))
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Protocol1401", path["user://".Length..]);
        return path;
    }
}

public static class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    public static ulong GetTicksUsec() => (ulong)(Clock.ElapsedTicks * 1_000_000.0 / Stopwatch.Frequency);
    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
}

public static class Engine
{
    private static ulong _processFrames;
    /// <summary>Frames processed so far; SceneTree._Process advances it.</summary>
    public static ulong GetProcessFrames() => Interlocked.Read(ref _processFrames);
    internal static void AdvanceProcessFrame() => Interlocked.Increment(ref _processFrames);
    public static bool IsEditorHint() => false;
}

public partial class Json : RefCounted
{
    /// <summary>Parses JSON text; every number becomes a Float, and invalid text gives Nil.</summary>
    public static Variant ParseString(string jsonString)
    {
        try
        {
            using var document = JsonDocument.Parse(jsonString);
            return Convert(document.RootElement);
        }
        catch (JsonException) { return default; }
    }

    private static Variant Convert(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var dictionary = new Collections.Dictionary();
                foreach (var property in element.EnumerateObject()) dictionary[property.Name] = Convert(property.Value);
                return dictionary;
            case JsonValueKind.Array:
                var array = new Collections.Array();
                foreach (var item in element.EnumerateArray()) array.Add(Convert(item));
                return array;
            case JsonValueKind.String: return element.GetString();
            case JsonValueKind.Number: return element.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            default: return default;
        }
    }
}
