/*
 * Defines the per-tick input record, a clock that reads Stopwatch timestamps and hands out
 * process-wide request ids, and record structs that hold snapshots of garbage-collection and JIT
 * runtime counters.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Threading;

namespace Protocol1401.Combat;

public readonly record struct TickInput
{
    /// <summary>
    /// The explicit parameterless constructor makes `new TickInput()` run the initializer, so
    /// GeometryRequests starts as an empty array rather than null.
    /// </summary>
    public TickInput() { }
    public long WorldEpoch { get; init; }
    public long ExpectedTick { get; init; }
    public FrameSlice<Command> Commands { get; init; }
    public GeometryRequest[] GeometryRequests { get; init; } = [];
}

public static class CombatDiagnosticClock
{
    private static long _requestId;
    public static long Timestamp => System.Diagnostics.Stopwatch.GetTimestamp();
    public static long Frequency => System.Diagnostics.Stopwatch.Frequency;
    /// <summary>
    /// Interlocked.Increment keeps ids unique across threads, and the first id returned is 1.
    /// </summary>
    internal static long NextRequestId() => Interlocked.Increment(ref _requestId);
}
internal readonly record struct CombatGcCollectionInfo(bool Available, long Index,
    int Generation, bool Concurrent, bool Compacted, long HeapSizeBytes,
    long FragmentedBytes, long PromotedBytes, long FinalizationPendingCount);

internal readonly record struct CombatRuntimeCounters(long JitMethods, TimeSpan JitTime,
    bool JitAvailable, TimeSpan GcPause, bool GcPauseAvailable,
    int GcMaxGeneration, int GcGen0, int GcGen1, int GcGen2, bool GcCollectionsAvailable);

public sealed class CombatDiagnostics
{
}
