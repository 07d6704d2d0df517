/*
 * Tracks prepared combat geometries and the leases that refer to them. Each lease id maps to a
 * world epoch, a shared geometry and a profile table that translates request profile indexes into
 * the geometry's own profile ids. PrepareGeometry and RegisterProfiles create leases, and the
 * batch queries look up a lease before remapping profile ids. A geometry is disposed when its last
 * lease is released. TakeForCombat consumes a sole lease and hands the geometry over only when its
 * initial input matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Protocol1401.Combat;

public sealed class CombatGeometryRegistry : IDisposable
{
    /// <summary>
    /// Several leases may point at one geometry. For example, RegisterProfiles adds a second lease
    /// with its own profile table on the same geometry.
    /// </summary>
    private readonly StableMap<long, (long Epoch, CombatGeometry Geometry, int[] Profiles)> _handles = new();
    /// <summary>
    /// Geometries this registry still owns and must dispose.
    /// </summary>
    private readonly List<CombatGeometry> _prepared = [];
    /// <summary>
    /// Both kinds of lease draw from this counter, so ids start at 1 and are never reused.
    /// </summary>
    private long _nextId;

    private static bool SameShape(ShapeDefinition a, ShapeDefinition b)
    {
        // Blanking the vertices lets record equality compare every other member. The arrays
        // themselves are then compared element by element.
        var av = a with { Vertices = [] }; var bv = b with { Vertices = [] };
        return av == bv && a.Vertices.SequenceEqual(b.Vertices);
    }

    private static bool SameInput(GeometryInit a, GeometryInit b)
    {
        // Counts and scalars are checked first, so the loops below can index b with a's bounds.
        if (a.Bounds != b.Bounds || a.Ceiling != b.Ceiling
            || a.Bodies.Length != b.Bodies.Length
            || a.Regions.Length != b.Regions.Length
            || a.Covers.Length != b.Covers.Length
            || a.Masks.Length != b.Masks.Length) return false;
        for (var i = 0; i < a.Bodies.Length; i++)
        {
            // Copying b's shape into a leaves only the shape to SameShape, which compares vertices
            // by content.
            var av = a.Bodies[i] with { Shape = b.Bodies[i].Shape };
            if (av != b.Bodies[i] || !SameShape(a.Bodies[i].Shape, b.Bodies[i].Shape)) return false;
        }
        for (var i = 0; i < a.Regions.Length; i++)
        {
            var av = a.Regions[i] with { Shape = b.Regions[i].Shape };
            if (av != b.Regions[i] || !SameShape(a.Regions[i].Shape, b.Regions[i].Shape)) return false;
        }
        for (var i = 0; i < a.Covers.Length; i++)
        {
            var av = a.Covers[i] with { Shape = b.Covers[i].Shape };
            if (av != b.Covers[i] || !SameShape(a.Covers[i].Shape, b.Covers[i].Shape)) return false;
        }
        for (var i = 0; i < a.Masks.Length; i++)
        {
            var x = a.Masks[i];
            var y = b.Masks[i];
            // The three array members are copied over in the same way and then compared separately
            // by content.
            var core = x with { Speed = y.Speed, Concealment = y.Concealment, Smoke = y.Smoke };
            if (core != y || !x.Speed.SequenceEqual(y.Speed)
                || !x.Concealment.SequenceEqual(y.Concealment)
                || !x.Smoke.SequenceEqual(y.Smoke))
                return false;
        }
        return true;
    }

    public GeometryHandle PrepareGeometry(GeometryInit init)
    {
        // Only positive epochs are accepted.
        if (init.WorldEpoch <= 0)
            throw new CombatInputException("Invalid geometry epoch", ResultCode.InvalidInput);
        return AdoptPrepared(new CombatGeometry(init, false));
    }

    internal GeometryHandle AdoptPrepared(CombatGeometry geometry)
    {
        var init = geometry.InitialInput;
        _prepared.Add(geometry);
        var profiles = new int[init.Profiles.Length];
        // New geometries get an identity table. With 3 profiles it is [0,1,2].
        for (var i = 0; i < profiles.Length; i++) profiles[i] = i;
        var id = ++_nextId;
        _handles.Add(id, (init.WorldEpoch, geometry, profiles));
        return new GeometryHandle(init.WorldEpoch, id);
    }

    public int PreparedCount => _prepared.Count;
    public int LeaseCount => _handles.Count;

    public GeometryHandle RegisterProfiles(GeometryHandle handle, MovementProfile[] profiles)
    {
        var (geometry, _) = Get(handle);
        // The new lease's index i maps to mapped[i], the geometry's id for the i-th profile passed
        // in.
        var mapped = geometry.RegisterProfiles(profiles);
        var id = ++_nextId;
        _handles.Add(id, (handle.WorldEpoch, geometry, mapped));
        return new GeometryHandle(handle.WorldEpoch, id);
    }

    public CombatGeometry TakeForCombat(GeometryHandle handle, GeometryInit input)
    {
        var entry = Get(handle);
        // The count must be exactly 1, meaning this handle. Any extra query lease on the same
        // geometry blocks the handover.
        if (_handles.Values.Count(value => ReferenceEquals(value.Geometry, entry.Geometry)) != 1)
            throw new CombatInputException(
                "Release geometry query leases before combat", ResultCode.InvalidInput);
        _handles.Remove(handle.Id);
        _prepared.Remove(entry.Geometry);
        // The handle is already consumed at this point. A match transfers ownership to the caller;
        // a mismatch disposes the geometry and returns null.
        if (SameInput(entry.Geometry.InitialInput, input)) return entry.Geometry;
        entry.Geometry.Dispose();
        return null;
    }
    private (CombatGeometry Geometry, int[] Profiles) Get(GeometryHandle handle)
    {
        // Unknown ids and ids whose epoch differs both report StaleEpoch.
        if (!_handles.TryGetValue(handle.Id, out var value) || value.Epoch != handle.WorldEpoch)
            throw new CombatInputException("Expired geometry handle", ResultCode.StaleEpoch);
        return (value.Geometry, value.Profiles);
    }

    private static GeometryRequest[] MapProfiles(GeometryRequest[] requests, int[] profiles)
    {
        var result = new GeometryRequest[requests.Length];
        for (var i = 0; i < requests.Length; i++)
        {
            // The unsigned cast rejects negative ids as well, because -1 becomes a huge value.
            if ((uint)requests[i].ProfileId >= profiles.Length)
                throw new CombatInputException("Missing movement profile", ResultCode.InvalidInput);
            // Results go into a new array, so the caller's requests keep their original ids.
            result[i] = requests[i] with { ProfileId = profiles[requests[i].ProfileId] };
        }
        return result;
    }

    public GeometryResult[] GeometryBatch(GeometryHandle handle, GeometryRequest[] requests)
    { var (geometry, profiles) = Get(handle); return geometry.GeometryBatch(MapProfiles(requests, profiles)); }
    public GeometryResult[] ReachBatch(GeometryHandle handle, GeometryRequest[] requests)
    { var (geometry, profiles) = Get(handle); return geometry.ReachBatch(MapProfiles(requests, profiles)); }
    public bool AllReachable(GeometryHandle handle, GeometryRequest[] requests)
    { var (geometry, profiles) = Get(handle); return geometry.AllReachable(MapProfiles(requests, profiles)); }
    public void ReleaseGeometry(GeometryHandle handle)
    {
        var entry = Get(handle);
        _handles.Remove(handle.Id);
        // When another lease still shares the geometry, only this lease is removed.
        foreach (var (_, otherGeometry, _) in _handles.Values)
            if (ReferenceEquals(otherGeometry, entry.Geometry)) return;
        _prepared.Remove(entry.Geometry);
        entry.Geometry.Dispose();
    }
    /// <summary>
    /// All owned geometries are disposed even if leases remain. Clearing the handles makes later
    /// lookups throw StaleEpoch.
    /// </summary>
    public void Dispose()
    { foreach (var geometry in _prepared) geometry.Dispose(); _prepared.Clear(); _handles.Clear(); }
}
