using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace Protocol1401.Host;

/// <summary>
/// Runs a script of calls in order, as the GDScript side would make them, and prints one line per
/// call: <c>TARGET.Method -> RESULT-as-JSON</c> or <c>TARGET.Method !! ExceptionType: message</c>.
/// A script is a JSON array of steps: <c>{"new": CLASS, "as": NAME}</c>,
/// <c>{"call": "NAME.Method" or "TypeName.Method", "args": [...], "as": NAME, "quiet": true}</c> and
/// <c>{"repeat": N, "as": "i", "do": [...]}</c>.
/// </summary>
public static class Program
{
    /// <summary>Classes are looked up in the library, the Godot stand-in and the host itself.</summary>
    static readonly Assembly[] Assemblies = Load();

    public static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: dotnet run --project host -- SCRIPT.json"); return 2; }
        JsonDocument script;
        try { script = JsonDocument.Parse(File.ReadAllText(args[0]), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }); }
        catch (Exception e) { Console.Error.WriteLine($"{args[0]}: {e.Message}"); return 1; }
        using (script) Run(script.RootElement);
        return 0;
    }

    static Assembly[] Load()
    {
        var list = new List<Assembly>();
        try { list.Add(Assembly.Load(new AssemblyName("Protocol1401"))); } catch (FileNotFoundException) { }
        list.Add(typeof(Godot.GodotObject).Assembly);
        list.Add(typeof(Program).Assembly);
        return list.ToArray();
    }

    static void Run(JsonElement steps)
    {
        foreach (var step in steps.EnumerateArray())
        {
            if (step.TryGetProperty("repeat", out var count))
            {
                string name = Text(step, "as") ?? "i";
                for (long i = 1; i <= count.GetInt64(); i++) { Values.Kept[name] = i; Run(step.GetProperty("do")); }
            }
            else if (step.TryGetProperty("new", out var type)) New(step, type.GetString()!);
            else if (step.TryGetProperty("call", out var call)) Call(step, call.GetString()!);
            else Console.WriteLine($"?? unknown step {step.GetRawText()}");
        }
    }

    static string? Text(JsonElement step, string name) => step.TryGetProperty(name, out var v) ? v.GetString() : null;

    static void Keep(JsonElement step, object? value) { if (Text(step, "as") is string name) Values.Kept[name] = value; }

    /// <summary>Creates an instance with its public parameterless constructor; prints only a failure.</summary>
    static void New(JsonElement step, string name)
    {
        try { Keep(step, Activator.CreateInstance(FindType(name))); }
        catch (Exception e) { Console.WriteLine($"{name}.new !! {Describe(e)}"); }
    }

    /// <summary>Calls a method and prints its result; a failure is printed even when quiet.</summary>
    static void Call(JsonElement step, string call)
    {
        try
        {
            int dot = call.LastIndexOf('.');
            if (dot <= 0) throw new ArgumentException($"expected TARGET.Method, got \"{call}\"");
            var args = step.TryGetProperty("args", out var a) ? a.EnumerateArray().ToArray() : [];
            object? result = Invoke(call[..dot], call[(dot + 1)..], args);
            Keep(step, result);
            if (!(step.TryGetProperty("quiet", out var quiet) && quiet.GetBoolean())) Console.WriteLine($"{call} -> {Values.Json(result)}");
        }
        catch (Exception e) { Console.WriteLine($"{call} !! {Describe(e)}"); }
    }

    /// <summary>
    /// Takes the methods of that name whose parameter count fits the arguments (optional parameters
    /// may be left out), in declaration order, and calls the first whose parameters all convert.
    /// </summary>
    static object? Invoke(string target, string method, JsonElement[] args)
    {
        bool kept = Values.Kept.TryGetValue(target, out object? self);
        if (kept && self is null) throw new NullReferenceException($"{target} is null");
        Type type = kept ? self!.GetType() : FindType(target);
        var flags = BindingFlags.Public | (kept ? BindingFlags.Instance : BindingFlags.Static);
        string? why = null;
        foreach (var m in type.GetMethods(flags))
        {
            var ps = m.GetParameters();
            if (m.Name != method || m.IsGenericMethodDefinition || args.Length > ps.Length || ps.Skip(args.Length).Any(p => !p.IsOptional)) continue;
            var values = new object?[ps.Length];
            try { for (int i = 0; i < ps.Length; i++) values[i] = i < args.Length ? Values.Arg(args[i], ps[i].ParameterType) : Type.Missing; }
            catch (Exception e) { why = e.Message; continue; }
            try { return m.Invoke(self, values); }
            catch (TargetInvocationException e) when (e.InnerException is not null) { ExceptionDispatchInfo.Throw(e.InnerException); }
        }
        throw new MissingMethodException(why is null ? $"{type.Name} has no public {(kept ? "instance" : "static")} method {method} taking {args.Length} argument(s)" : $"no overload of {type.Name}.{method} takes these arguments ({why})");
    }

    /// <summary>Finds a public class by full name, else by simple name (top-level classes only).</summary>
    static Type FindType(string name)
    {
        var types = Assemblies.SelectMany(a => a.GetExportedTypes()).ToList();
        var found = types.Where(t => t.FullName == name).ToList();
        if (found.Count == 0) found = types.Where(t => t.Name == name && !t.IsNested).ToList();
        return found.Count switch
        {
            1 => found[0],
            0 => throw new TypeLoadException($"unknown class {name}"),
            _ => throw new TypeLoadException($"ambiguous class {name}: {string.Join(", ", found.Select(t => t.FullName))}"),
        };
    }

    static string Describe(Exception e)
    {
        while (e is TargetInvocationException && e.InnerException is not null) e = e.InnerException;
        return $"{e.GetType().Name}: {e.Message.ReplaceLineEndings(" ")}";
    }
}
