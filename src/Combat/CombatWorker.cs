/*
 * Runs a CombatWorld on its own background thread and passes its frames to the caller through a
 * lock-guarded handshake. Callers queue world operations with Post or block on them with Invoke,
 * start one step with Submit, and collect its result with Take before submitting again. Two
 * publications double-buffer the output: each step is copied into the one not currently published,
 * and then an index flips to publish it. Exceptions from posted operations and from steps are held
 * and rethrown by the next successful Take.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
namespace Protocol1401.Combat;

/// <summary>
/// Started and Completed are Stopwatch timestamps taken around a step; AllocatedBytes is how much
/// this thread's allocation counter grew during it.
/// </summary>
internal readonly record struct WorkerTiming(long Started, long Completed, long AllocatedBytes);
internal sealed class CombatWorker : IDisposable
{
    internal int ThreadId => _thread.ManagedThreadId;
    internal bool MeasureSteps { get; set; }
    private readonly Thread _thread;
    private readonly object _gate = new();
    private readonly Queue<Action<CombatWorld>> _operations = new();
    /// <summary>
    /// Indexed by _published; the worker writes each step into the other entry, so the frame from
    /// the latest Take is not written by the next step.
    /// </summary>
    private readonly Publication[] _frames = { new(), new() };
    private TickInput _input;
    private ExceptionDispatchInfo _failure;
    /// <summary>
    /// _submitted stays set from Submit until Take, _ready marks the step as finished, and
    /// _stopping makes the worker exit and makes Post and Submit throw.
    /// </summary>
    private bool _submitted, _ready, _stopping;
    /// <summary>
    /// _published is the publication Take reads; _operationsBeforeStep counts queued operations
    /// that must still run before the pending step.
    /// </summary>
    private int _published, _operationsBeforeStep;
    /// <summary>
    /// Holds the buffers behind one published frame, so the frame handed out is built from this
    /// publication's own storage.
    /// </summary>
    private sealed class Publication
    {
        private readonly FrameBuffer<ActorView> _actors = new();
        private readonly FrameBuffer<BattleActorView> _battleActors = new();
        private readonly FrameBuffer<BattleGroupView> _battleGroups = new();
        private readonly FrameBuffer<ProjectileView> _projectiles = new();
        private readonly FrameBuffer<CombatEvent> _events = new();
        private readonly FrameBuffer<GeometryResult> _geometry = new();
        private readonly FrameBuffer<ActorPoseView> _poses = new();
        private readonly FrameBuffer<TraitView> _traits = new();
        private readonly FrameBuffer<EquipmentView> _equipment = new();
        private readonly FrameBuffer<AttackStateView> _attacks = new();
        private readonly FrameBuffer<FlightView> _flight = new();
        private readonly FrameBuffer<CameraView> _cameras = new();
        private readonly FrameBuffer<HearingView> _hearing = new();
        private readonly BattleDrops _drops = new();
        private readonly FrameBuffer<KeyValuePair<string, int>> _dropKills = new();
        private readonly FrameBuffer<BattleDrop> _collectedDrops = new();
        private readonly FrameBuffer<BattleDrop> _flyingDrops = new();
        private byte[] _fog = Array.Empty<byte>();
        internal FrameOutput Frame;
        internal long TerrainRevision;
        internal WorkerTiming Timing;
        internal void ReserveDrops((int Kills, int Drops) capacity)
        {
            _dropKills.Reserve(capacity.Kills);
            _collectedDrops.Reserve(capacity.Drops);
            _flyingDrops.Reserve(capacity.Drops);
        }
        internal void Reserve(int count, WorldLimits limits)
        {
            // Per-actor buffers get 16 spare slots, capped by the world limit; with 10 actors and
            // MaxActors 64 this is min(64, max(16, 26)) = 26.
            int actors = FixMath.Min(limits.MaxActors, FixMath.Max(16, count + 16));
            _actors.Reserve(actors); _poses.Reserve(actors); _cameras.Reserve(actors);
            // Events and hearing get eight slots per actor, with floors of 256 and 128; 100 actors
            // gives 800 for each.
            _events.Reserve(FixMath.Max(256, count * 8)); _geometry.Reserve(16);
            _projectiles.Reserve(1024);
            _traits.Reserve(actors * 4);
            _equipment.Reserve(actors * 4);
            _attacks.Reserve(actors * 4);
            _flight.Reserve(actors);
            _hearing.Reserve(FixMath.Max(128, count * 8));
        }
        internal void Copy(FrameOutput frame, long revision)
        {
            // The fog array is reallocated only when its length changes; otherwise it is
            // overwritten in place.
            if (_fog.Length != frame.Fog.Length) _fog = new byte[frame.Fog.Length];
            frame.Fog.Span.CopyTo(_fog);
            BattleDrops drops = frame.Drops;
            // With no drops reported, the previous drop copy is left as it was and the published
            // frame carries null drops.
            if (drops != null) {
                _drops.Revision = drops.Revision; _drops.Count = drops.Count;
                _drops.Kills = _dropKills.Copy(drops.Kills);
                _drops.Collected = _collectedDrops.Copy(drops.Collected);
                _drops.Flying = _flyingDrops.Copy(drops.Flying);
            }
            Frame = frame with {
                Drops = frame.Drops == null ? null : _drops, Fog = _fog,
                BattleActors = _battleActors.Copy(frame.BattleActors), BattleGroups = _battleGroups.Copy(frame.BattleGroups),
                Actors = _actors.Copy(frame.Actors), Projectiles = _projectiles.Copy(frame.Projectiles),
                Events = _events.Copy(frame.Events), GeometryResults = _geometry.Copy(frame.GeometryResults),
                Poses = _poses.Copy(frame.Poses), Traits = _traits.Copy(frame.Traits), Equipment = _equipment.Copy(frame.Equipment),
                AttackStates = _attacks.Copy(frame.AttackStates), Flight = _flight.Copy(frame.Flight), Cameras = _cameras.Copy(frame.Cameras),
                Hearing = _hearing.Copy(frame.Hearing) };
            TerrainRevision = revision;
        }
    }
    internal CombatWorker()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "Combat STEP" };
        _thread.Start();
    }
    /// <summary>
    /// Runs on the worker thread, sizes both publications from the actor count and limits, and
    /// fills both with the initial frame, so either index holds it.
    /// </summary>
    internal FrameOutput Initialize(InitPacket input, CombatGeometry prepared = null) => Invoke(world =>
    {
        FrameOutput frame = world.Initialize(input, prepared);
        foreach (Publication publication in _frames) publication.Reserve(input.Actors.Length, input.Limits);
        _frames[0].Copy(frame, world.TerrainRevision);
        _frames[1].Copy(frame, world.TerrainRevision);
        return _frames[0].Frame;
    });
    internal FrameOutput Prepare(Action<CombatWorld> configure) => Invoke(world =>
    {
        // Only allowed at tick zero; drop capacity is reserved in both publications, and the fresh
        // frame overwrites the currently published one instead of flipping.
        if (world.Tick != 0) throw new InvalidOperationException("Prepare before combat starts.");
        configure(world);
        foreach (Publication publication in _frames) publication.ReserveDrops(world.DropCapacity);
        _frames[_published].Copy(world.BuildFrame(), world.TerrainRevision);
        return _frames[_published].Frame;
    });
    internal void Post(Action<CombatWorld> operation)
    {
        lock (_gate) {
            // Posting throws once Dispose has begun; otherwise the worker is woken and runs
            // operations in queue order.
            ObjectDisposedException.ThrowIf(_stopping, this);
            _operations.Enqueue(operation); Monitor.PulseAll(_gate);
        }
    }
    /// <summary>
    /// Blocks until the worker has run the operation, then returns its result or rethrows its
    /// exception with the original stack, so these errors reach this caller and not Take.
    /// </summary>
    internal T Invoke<T>(Func<CombatWorld, T> operation)
    {
        T value = default; ExceptionDispatchInfo error = null;
        using ManualResetEventSlim completed = new();
        Post(world => { try { value = operation(world); } catch (Exception exception) { error = ExceptionDispatchInfo.Capture(exception); } finally { completed.Set(); } });
        completed.Wait(); error?.Throw(); return value;
    }
    internal void Submit(TickInput input)
    {
        lock (_gate) {
            ObjectDisposedException.ThrowIf(_stopping, this);
            // Only one step may be outstanding. Recording the queue length here makes operations
            // already queued run before this step and later ones run after it.
            if (_submitted || _ready) throw new InvalidOperationException("Consume the previous STEP first");
            _input = input; _submitted = true; _operationsBeforeStep = _operations.Count; Monitor.PulseAll(_gate);
        }
    }
    /// <summary>
    /// With wait false this only polls; with wait true it blocks only while a submitted step is
    /// unfinished, and returns false at once if nothing was submitted.
    /// </summary>
    internal bool Take(bool wait, out FrameOutput frame, out long terrainRevision, out WorkerTiming timing)
    {
        lock (_gate) {
            while (wait && _submitted && !_ready) Monitor.Wait(_gate);
            frame = default; terrainRevision = 0; timing = default;
            if (!_ready) return false;
            _ready = false; _submitted = false;
            // Both flags are cleared before a stored failure is rethrown, so the caller can submit
            // again afterwards; the failure may come from a posted operation rather than the step.
            ExceptionDispatchInfo captured = _failure; _failure = null; captured?.Throw();
            frame = _frames[_published].Frame; terrainRevision = _frames[_published].TerrainRevision;
            timing = _frames[_published].Timing;
            return true;
        }
    }
    private void Run()
    {
        using CombatWorld world = new();
        while (true) {
            Action<CombatWorld> operation = null; TickInput input = default;
            lock (_gate) {
                while (!_stopping && _operations.Count == 0 && (!_submitted || _ready)) Monitor.Wait(_gate);
                if (_stopping) return;
                // Operations enqueued before Submit observe the pre-STEP boundary;
                // operations enqueued after Submit observe the next boundary.
                if (_operations.Count > 0 && (!_submitted || _ready || _operationsBeforeStep > 0)) {
                    operation = _operations.Dequeue();
                    // The count only matters while the step is pending; after it is ready, queued
                    // operations run freely until Take.
                    if (_submitted && !_ready) _operationsBeforeStep--;
                } else input = _input;
            }
            if (operation != null) {
                try { operation(world); }
                catch (Exception exception) { lock (_gate) { _failure ??= ExceptionDispatchInfo.Capture(exception); } }
                continue;
            }
            try {
                // MeasureSteps is read once, so the start and end measurements belong to the same
                // step.
                int target = 1 - _published; bool measure = MeasureSteps;
                long started = measure ? Stopwatch.GetTimestamp() : 0, allocated = measure ? GC.GetAllocatedBytesForCurrentThread() : 0;
                _frames[target].Copy(world.Step(input), world.TerrainRevision);
                if (measure) _frames[target].Timing = new(started, Stopwatch.GetTimestamp(), GC.GetAllocatedBytesForCurrentThread() - allocated);
                // The index flips only after the copy succeeds, so a failed step leaves the
                // previous frame published.
                _published = target;
            } catch (Exception exception) { lock (_gate) { _failure ??= ExceptionDispatchInfo.Capture(exception); } }
            // Ready is set even after a failure, so a waiting Take wakes and rethrows it.
            lock (_gate) { _ready = true; Monitor.PulseAll(_gate); }
        }
    }
    /// <summary>
    /// Sets the stop flag, wakes the worker and joins its thread, whose exit disposes the world;
    /// repeated calls return early.
    /// </summary>
    public void Dispose()
    {
        lock (_gate) { if (_stopping) return; _stopping = true; Monitor.PulseAll(_gate); }
        _thread.Join();
        // Operations still queued are discarded and the step flags reset.
        lock (_gate) { _operations.Clear(); _input = default; _ready = _submitted = false; }
    }
}
