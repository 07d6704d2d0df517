/*
 * Exposes diagnostic readings to Godot scripts: GC counts and allocated bytes, a diagnostic
 * timestamp bracketed by Godot ticks, preparation counters keyed by string names, optional shader
 * counts found through dlsym, and a reflection scan of live managed wrappers. IncrementPreparation
 * and ReadPreparation both map names through PreparationKind, so an unrecognised name throws
 * ArgumentException on either path. The shader counter delegate is cached in a static field after
 * the first successful symbol lookup.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Protocol1401.Combat;
using Protocol1401.Domain;
using Dictionary = Godot.Collections.Dictionary;

/// <summary>Diagnostic-only managed allocation and garbage-collection readings for heartbeat captures.</summary>
public partial class RuntimeCounters : RefCounted
{
  /// <summary>
  /// A zero handle passed to dlsym searches the process's global symbol scope, which is how
  /// ShaderOperations finds the counter without opening a library.
  /// </summary>
  [DllImport("libdl.so.2", EntryPoint = "dlsym")]
  private static extern IntPtr LookupSymbol(IntPtr handle, string symbol);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  private delegate ulong ShaderCount(int link);
  /// <summary>
  /// Shared by all instances; it stays null while the symbol lookup fails, so each later call
  /// retries the lookup.
  /// </summary>
  private static ShaderCount shaderCounter;

  public void CollectManaged()
  {
    // Collecting again after finalizers run also reclaims objects that only became unreachable
    // once their finalizers finished.
    GC.Collect();
    GC.WaitForPendingFinalizers();
    GC.Collect();
  }

  /// <remarks>Harness-only scan of live managed wrappers whose reference count is zero.</remarks>
  public string[] ReadManagedZeroReferences() => ReadManagedReferences(true);

  /// <remarks>Harness-only scan of alive wrappers with their reference counts and attached script paths.</remarks>
  public string[] ReadManagedReferences(bool onlyZero)
  {
    BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
    // Depends on the GodotSharp assembly containing an internal type with exactly this name and a
    // static GodotObjectInstances property.
    Type tracker = Array.Find(typeof(GodotObject).Assembly.GetTypes(), type => type.Name == "DisposablesTracker");
    PropertyInfo property = tracker.GetProperty("GodotObjectInstances", flags);
    IEnumerable entries = (IEnumerable)property.GetValue(null);
    List<string> lines = new();
    foreach (object entry in entries)
    {
      // Entries may be key/value pairs or plain items; the key, or the entry itself, is the
      // tracked reference.
      object key = entry.GetType().GetProperty("Key")?.GetValue(entry) ?? entry;
      object value = key;
      // Generic weak references expose TryGetTarget; the out value arrives in arguments[0], and
      // collected targets are skipped.
      MethodInfo getter = key.GetType().GetMethod("TryGetTarget");
      if (getter != null)
      {
        object[] arguments = new object[] { null };
        if (!(bool)getter.Invoke(key, arguments)) continue;
        value = arguments[0];
      }
      else if (key is WeakReference weak) value = weak.Target;
      // Only valid RefCounted wrappers are listed; with onlyZero set, a count of 2 is skipped and
      // a count of 0 is kept.
      if (value is not RefCounted instance || !GodotObject.IsInstanceValid(instance)
          || (onlyZero && instance.GetReferenceCount() != 0)) continue;
      using var variant = instance.GetScript();
      Script script = variant.VariantType == Variant.Type.Object ? variant.AsGodotObject() as Script : null;
      string path = script?.ResourcePath ?? "";
      // Produces instanceId:typeName:refCount:scriptPath, with an empty path when no script is
      // attached.
      lines.Add($"{instance.GetInstanceId()}:{instance.GetType().FullName}:{instance.GetReferenceCount()}:{path}");
    }
    return lines.ToArray();
  }

  /// <summary>Reads the driver-traced shader compile or link count, or -1 when tracing is unavailable.</summary>
  private static long ShaderOperations(int link)
  {
    // Tracing needs Linux and the environment variable to be set, with any value, even an empty
    // one.
    if (!OperatingSystem.IsLinux() || System.Environment.GetEnvironmentVariable("P1401_DRIVER_TRACE") == null) return -1;
    if (shaderCounter == null)
    {
      IntPtr symbol = LookupSymbol(IntPtr.Zero, "p1401_shader_count");
      if (symbol == IntPtr.Zero) return -1;
      shaderCounter = Marshal.GetDelegateForFunctionPointer<ShaderCount>(symbol);
    }
    // The native count is unsigned; the checked conversion throws OverflowException above
    // long.MaxValue instead of wrapping negative.
    return checked((long)shaderCounter(link));
  }

  /// <summary>Returns the tick-free CPU clock and bracketing Godot clock for native hitch diagnostics.</summary>
  public Dictionary ReadClock()
  {
    // Reading Godot ticks before and after lets a caller place the diagnostic timestamp inside a
    // known Godot interval.
    ulong before = Godot.Time.GetTicksUsec();
    long timestamp = CombatDiagnosticClock.Timestamp;
    ulong after = Godot.Time.GetTicksUsec();
    return new() {
      { "timestamp", timestamp }, { "frequency", CombatDiagnosticClock.Frequency },
      { "godot_usec_before", before }, { "godot_usec_after", after }
    };
  }

  /// <summary>Marks the causal preparation region around content, scene, shader, or navigation work.</summary>
  public void IncrementPreparation(string kind) => PreparationCounters.Increment(PreparationKind(kind));

  /// <returns>The diagnostic-only preparation counter selected by its stable capture-header name.</returns>
  private static PreparationCounters.Kind PreparationKind(string name) => name switch
  {
    "zone_generation" => PreparationCounters.Kind.ZoneGeneration,
    "navigation_bake" => PreparationCounters.Kind.NavigationBake,
    "navigation_profile_preparation" => PreparationCounters.Kind.ProfileNavigationPreparation,
    "scene_build" => PreparationCounters.Kind.SceneBuild,
    "shader_preparation" => PreparationCounters.Kind.ShaderPreparation,
    "catalog_creation" => PreparationCounters.Kind.CatalogCreation,
    "definition_preparation" => PreparationCounters.Kind.DefinitionPreparation,
    "core_creation" => PreparationCounters.Kind.CoreCreation,
    _ => throw new ArgumentException("Unknown preparation counter", nameof(name))
  };

  /// <summary>Returns avoidable preparation-region totals without adding overlapping outer totals.</summary>
  public Dictionary ReadPreparation()
  {
    Dictionary result = new();
    // Reads each counter through the same name switch that IncrementPreparation uses, so the keys
    // match the names callers increment.
    foreach (string name in new[] { "zone_generation", "navigation_bake", "navigation_profile_preparation", "scene_build", "shader_preparation", "catalog_creation", "definition_preparation", "core_creation" }) result[name] = PreparationCounters.Read(PreparationKind(name));
    result["content_definition_preparation"] = DomainBridge.DefinitionPreparationCount;
    result["domain_catalog_creation"] = ContentCatalog.CreationCount;
    // Argument 0 selects the compile count and 1 the link count; both are -1 when tracing is
    // unavailable.
    result["shader_compiles"] = ShaderOperations(0);
    result["shader_links"] = ShaderOperations(1);
    return result;
  }

  /// <summary>Returns allocated bytes and generation-zero, -one, and -two collection counts without forcing collection.</summary>
  public Dictionary Read() => new()
  {
    { "allocated_bytes", GC.GetTotalAllocatedBytes(false) }, { "gc0", GC.CollectionCount(0) },
    { "gc1", GC.CollectionCount(1) }, { "gc2", GC.CollectionCount(2) }
  };
}
