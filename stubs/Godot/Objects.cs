// Stand-in for the Godot engine's C# API: the real engine cannot run here (GodotSharp's types call
// into the native engine, and `new Godot.Collections.Dictionary()` from GodotSharp 4.4.1 ends the
// process with a segfault). Own code written from the callers in src/.
// Engine objects keep plain state in memory; nothing is rendered.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Godot;

/// <summary>Every live GodotObject, registered at construction and removed when disposed.</summary>
internal static class DisposablesTracker
{
    private static int _registrations;
    public static ConcurrentDictionary<WeakReference<GodotObject>, byte> GodotObjectInstances { get; } = new();

    /// <summary>Registers an object; every 4096 registrations, entries of collected objects are dropped.</summary>
    internal static void Register(WeakReference<GodotObject> tracked)
    {
        GodotObjectInstances.TryAdd(tracked, 0);
        if (Interlocked.Increment(ref _registrations) % 4096 != 0) return;
        foreach (var key in GodotObjectInstances.Keys) if (!key.TryGetTarget(out _)) GodotObjectInstances.TryRemove(key, out _);
    }
}

[AttributeUsage(AttributeTargets.Delegate)]
public sealed class SignalAttribute : Attribute { }

/// <summary>A target object and one of its method names; calling it goes through GodotObject.Call.</summary>
public readonly struct Callable
{
    public GodotObject? Target { get; }
    public StringName Method { get; }
    public Callable(GodotObject target, StringName method) { Target = target; Method = method; }
    public Variant Call(params Variant[] args) => Target is null ? default : Target.Call(Method, args);
}

public class GodotObject : IDisposable
{
    public const long NotificationPostinitialize = 0;
    public const long NotificationPredelete = 1;

    private static long _lastInstanceId;
    private readonly ulong _instanceId = (ulong)Interlocked.Increment(ref _lastInstanceId);
    private readonly WeakReference<GodotObject> _tracked;
    private bool _freed;
    private System.Collections.Generic.Dictionary<string, List<Callable>>? _connections;

    public GodotObject()
    {
        _tracked = new WeakReference<GodotObject>(this);
        DisposablesTracker.Register(_tracked);
    }

    /// <summary>Generated per class by Godot's source generator; derived classes extend it.</summary>
    public class SignalName { }

    public ulong GetInstanceId() => _instanceId;
    public static bool IsInstanceValid(GodotObject? instance) => instance is not null && !instance._freed;
    public virtual void _Notification(int what) { }
    public Variant GetScript() => default;
    public string GetClass() => GetType().Name;
    public bool IsClass(string @class) { for (var t = GetType(); t != null; t = t.BaseType) if (t.Name == @class) return true; return false; }

    /// <summary>Frees the object: PREDELETE notification, then Dispose(true).</summary>
    public void Dispose()
    {
        if (!_freed) _Notification((int)NotificationPredelete);
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    public void Free() => Dispose();

    protected virtual void Dispose(bool disposing)
    {
        if (_freed) return;
        _freed = true;
        DisposablesTracker.GodotObjectInstances.TryRemove(_tracked, out _);
    }

    // ---- calls by name: dispatched to the object's public instance methods ----
    public Variant Call(StringName method, params Variant[] args) => Call(method, (ReadOnlySpan<Variant>)args);

    /// <summary>
    /// Calls the public instance method of that name, converting each argument to the parameter's type
    /// (missing trailing arguments take their defaults); a void method gives Nil.
    /// </summary>
    public Variant Call(StringName method, ReadOnlySpan<Variant> args)
    {
        string name = method.ToString();
        int count = args.Length;
        var candidates = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.Name == name && !m.IsGenericMethodDefinition).ToList();
        var target = candidates.FirstOrDefault(m => m.GetParameters().Length == count)
            ?? candidates.FirstOrDefault(m => m.GetParameters().Length > count && m.GetParameters().Skip(count).All(p => p.HasDefaultValue));
        if (target is null)
        {
            GD.PushError($"Invalid call. Nonexistent function '{name}' with {args.Length} argument(s) in {GetType().Name}.");
            return default;
        }
        var parameters = target.GetParameters();
        var values = new object?[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
            values[i] = i < args.Length ? args[i].ToObject(parameters[i].ParameterType) : parameters[i].DefaultValue;
        object? result;
        try { result = target.Invoke(this, values); }
        catch (TargetInvocationException e) when (e.InnerException is not null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        return target.ReturnType == typeof(void) ? default : Variant.FromObject(result);
    }

    public bool HasMethod(StringName method)
    {
        string name = method.ToString();
        return GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Any(m => m.Name == name);
    }

    // ---- signals: a small registry of connected callables ----
    public Error Connect(StringName signal, Callable callable, uint flags = 0)
    {
        _connections ??= new();
        if (!_connections.TryGetValue(signal.ToString(), out var list)) _connections[signal.ToString()] = list = new();
        list.Add(callable);
        return Error.Ok;
    }
    public bool IsConnected(StringName signal, Callable callable) =>
        _connections is not null && _connections.TryGetValue(signal.ToString(), out var list) && list.Any(c => c.Target == callable.Target && c.Method == callable.Method);

    /// <summary>Calls every callable connected to the signal with the arguments, in connection order.</summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        if (_connections is null || !_connections.TryGetValue(signal.ToString(), out var list)) return Error.Ok;
        foreach (var callable in list.ToArray()) callable.Call(args);
        return Error.Ok;
    }

    public override string ToString() => $"<{GetType().Name}#{_instanceId}>";
}

public class RefCounted : GodotObject
{
    public int GetReferenceCount() => IsInstanceValid(this) ? 1 : 0;
}

public class Resource : RefCounted
{
    private Rid _rid;
    public event Action? Changed;
    public string ResourcePath { get; set; } = "";
    public string ResourceName { get; set; } = "";
    public virtual Rid GetRid() => _rid.IsValid ? _rid : _rid = Rid.Next();
    public void EmitChanged() => Changed?.Invoke();

    /// <summary>A new resource of the same type with the same state; nested resources are shared unless subresources is true.</summary>
    public Resource Duplicate(bool subresources = false)
    {
        var copy = (Resource)Activator.CreateInstance(GetType())!;
        copy.ResourceName = ResourceName;
        CopyTo(copy, subresources);
        return copy;
    }
    /// <summary>Copies this type's state into a fresh instance of the same type.</summary>
    protected virtual void CopyTo(Resource copy, bool subresources) { }
}

public class Script : Resource { }
public class Texture : Resource { }
public class Texture2D : Texture
{
    public virtual int GetWidth() => 0;
    public virtual int GetHeight() => 0;
}

/// <summary>Raw pixels in memory, row-major.</summary>
public class Image : Resource
{
    public enum Format : long { L8 = 0, La8 = 1, R8 = 2, Rg8 = 3, Rgb8 = 4, Rgba8 = 5 }
    private int _width, _height;
    private Format _format;
    private byte[] _data = System.Array.Empty<byte>();

    public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        var image = new Image();
        image.SetData(width, height, useMipmaps, format, data);
        return image;
    }
    /// <summary>Copies the bytes in; a size that does not match width × height × pixel size is refused.</summary>
    public void SetData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        int pixel = format switch { Format.L8 or Format.R8 => 1, Format.La8 or Format.Rg8 => 2, Format.Rgb8 => 3, _ => 4 };
        if (width <= 0 || height <= 0 || data is null || data.Length != width * height * pixel)
        {
            GD.PushError($"Expected Image data size of {width}x{height}x{pixel} bytes, got {data?.Length ?? 0}.");
            return;
        }
        (_width, _height, _format, _data) = (width, height, format, (byte[])data.Clone());
    }
    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public Format GetFormat() => _format;
    public bool IsEmpty() => _data.Length == 0;
    public byte[] GetData() => (byte[])_data.Clone();
    protected override void CopyTo(Resource copy, bool subresources) => ((Image)copy).SetData(_width, _height, false, _format, _data);
}

public class ImageTexture : Texture2D
{
    private Image _image = new();
    public static ImageTexture CreateFromImage(Image image) { var texture = new ImageTexture(); texture.SetImage(image); return texture; }
    public void SetImage(Image image) => _image = (Image)image.Duplicate();
    /// <summary>Replaces the pixels; the texture object stays the same.</summary>
    public void Update(Image image) => SetImage(image);
    public Image GetImage() => (Image)_image.Duplicate();
    public override int GetWidth() => _image.GetWidth();
    public override int GetHeight() => _image.GetHeight();
}
