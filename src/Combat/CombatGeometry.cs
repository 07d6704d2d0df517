/*
 * Builds and maintains the collision geometry for a combat map in fixed-point arithmetic: height
 * regions give floors, ramps and ceilings; terrain bodies in a spatial index block movement, sight
 * or shots; terrain masks scale speed and add concealment and smoke. The constructor validates and
 * deep-copies the input, then bakes a distance field on a Cell-spaced grid and, when asked, a
 * half-unit navigation grid with per-edge walking tables, climb links and per-radius-tier
 * component maps that answer reach queries. Terrain edits through PatchTerrain rebake only the
 * area around the edit and mark component maps dirty; AdvanceReachUpdates then runs the amortised
 * relabel in bounded steps, and reach queries report Blocked while a map is dirty. Path search is
 * an A* over the navigation grid that may be limited to a sector corridor, and point, sweep and
 * ray tests serve movement, shots and line of sight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Buffers;

namespace Protocol1401.Combat;

public sealed partial class CombatGeometry : IDisposable
{
    /// <summary>
    /// Spacing of the distance field, its floor cache and the per-channel speed caches; each of
    /// these grids starts at _origin and has a node every Cell along X and Z.
    /// </summary>
    public static readonly Fix Cell = new Fix(8192);
    /// <summary>
    /// One raw fixed-point unit, the smallest positive Fix; used as the tolerance in open, touching
    /// and degenerate tests throughout, so results are decided on exact raw values plus this single
    /// step.
    /// </summary>
    private static readonly Fix Epsilon = new Fix(1);
    /// <summary>
    /// Neighbour offsets in half-unit navigation cells. Slots 0 to 3 are +X, +Z, −X, −Z and slots 4
    /// to 7 the diagonals; the same slot numbering indexes _navNeighbors, the walking-edge tables,
    /// the component edge bits and DirectionSlot, and spiders add climb slots 8 to 11.
    /// </summary>
    private static readonly (int X, int Z)[] NavDirections =
        { (1, 0), (0, 1), (-1, 0), (0, -1), (1, 1), (-1, 1), (-1, -1), (1, -1) };
    /// <summary>
    /// sqrt(2) − 1, the extra length a diagonal costs over an axis move; Octile adds it once per
    /// unit of the shorter axis, so dx 3 and dz 1 estimate 3.414.
    /// </summary>
    private static readonly Fix OctileDiagonalExtra = FixMath.Sqrt((Fix)2) - 1;
    /// <summary>
    /// Half·sqrt(2), the cost of one diagonal nav move; axis moves cost Fix.Half, so path costs are
    /// world distances on the half-unit grid.
    /// </summary>
    private static readonly Fix DiagonalStep = Fix.Half + Fix.Half * OctileDiagonalExtra;
    /// <summary>
    /// Extra clearance beyond the profile radius that LineCellOpen demands of every cell a grid
    /// line passes through.
    /// </summary>
    private static readonly Fix LineCellRadius = FixMath.Sqrt(new Fix(8192));
    /// <summary>
    /// Radius tiers for the navigation bake. RadiusIndex puts a radius in the first tier at least
    /// as large, and radii above the last tier also land in tier 3; ceilings, climb tables and
    /// component maps are baked per tier, and component maps and climb tables use the tier radius
    /// in place of the profile's own.
    /// </summary>
    private static readonly Fix[] NavRadii = { new Fix(19661), new Fix(29491), new Fix(39322), new Fix(58982) };
    /// <summary>
    /// Opposite slot of each NavDirections slot, e.g. slot 0 (+X) maps to 2 (−X) and slot 4 (+1,
    /// +1) to 6 (−1, −1); BuildSectors uses it to demand the reverse edge.
    /// </summary>
    private static readonly int[] ReverseNavDirection = { 2, 3, 0, 1, 6, 7, 4, 5 };
    /// <summary>
    /// Cap on every stored clearance: bodies are gathered only within this distance of a sample, so
    /// field, aerial and room values saturate at FieldRange.
    /// </summary>
    private static readonly Fix FieldRange = 4;
    /// <summary>
    /// Work units between yields in the amortised relabel and sector builds, and also the bit width
    /// of each Reachable word: component c lives in word c / 64 at bit c % 64.
    /// </summary>
    internal const int ReachChunk = 64;
    /// <summary>
    /// Upper bound on enumerator steps per AdvanceReachUpdates call, and the initial capacity
    /// reserved for path buffers.
    /// </summary>
    internal const int ReachChunksPerAdvance = 128;
    /// <summary>
    /// Side, in nav cells, of the square tiles that bound a sector; BuildSectors floods only within
    /// one tile and one layer.
    /// </summary>
    private const int SectorSide = 8;

    /// <summary>
    /// Frozen input. Its body array is the constructor's snapshot, while current bodies live in
    /// _bodies; RegisterProfiles and BindCombatProfiles replace it to change the profile list.
    /// </summary>
    private GeometryInit _init;
    /// <summary>
    /// Every known body keyed by id, including inactive and broken ones; only active bodies with
    /// positive Hp are also in _index.
    /// </summary>
    private readonly StableMap<long, TerrainBody> _bodies = new();
    /// <summary>
    /// Cached published views of _bodies, reused until TerrainPublicationVersion changes.
    /// </summary>
    private TerrainView[] _terrainViews = Array.Empty<TerrainView>();
    /// <summary>
    /// Version the view cache was built at; −1 forces the first build, since the version starts at
    /// 0.
    /// </summary>
    private long _terrainViewsVersion = -1;
    /// <summary>
    /// Bumped by every patch and by every applied damage, so GetTerrainViews rebuilds after Hp
    /// changes too.
    /// </summary>
    internal long TerrainPublicationVersion { get; private set; }
    /// <summary>
    /// Planar bounds of active, living bodies keyed by body id; every nearby-blocker query goes
    /// through it.
    /// </summary>
    private readonly CombatSpatialIndex _index = new();
    /// <summary>
    /// Region bounds keyed by region index plus one, so lookups subtract one to reach
    /// _init.Regions.
    /// </summary>
    private readonly CombatSpatialIndex _regionIndex = new();
    /// <summary>
    /// Private pools for query scratch; the constructor pre-rents sizes that match the index
    /// counts.
    /// </summary>
    private readonly ArrayPool<long> _queryIds = ArrayPool<long>.Create();
    private readonly ArrayPool<Fix> _queryCuts = ArrayPool<Fix>.Create();
    private readonly ArrayPool<TerrainBody> _terrainQueryBuffers = ArrayPool<TerrainBody>.Create();
    private readonly ArrayPool<HeightRegion> _regionQueryBuffers = ArrayPool<HeightRegion>.Create();
    /// <summary>
    /// Per-channel speed cache indexed by (int)LocomotionKind, one entry per field cell; null until
    /// PrepareSpeedCells runs for that channel.
    /// </summary>
    private readonly Fix[][] _speedCells = new Fix[6][];
    /// <summary>
    /// Per-cell cache state: 0 not yet examined, 1 uniform and cached in _speedCells, 2 varies
    /// inside the cell and is always resampled.
    /// </summary>
    private readonly byte[][] _speedStates = new byte[6][];
    /// <summary>
    /// Per-channel product of each relevant mask's largest speed, at least 1 each; e.g. two ground
    /// masks with maxima 2 and 1.5 give 3.
    /// </summary>
    private readonly Fix[] _maximumTerrainScales = new Fix[6];
    /// <summary>
    /// Allocates a channel's speed cache sized to the distance field, so it must run after
    /// BuildDistanceField; a channel already allocated keeps its cached entries.
    /// </summary>
    private void PrepareSpeedCells(LocomotionKind channel)
    {
        int index = (int)channel;
        if (_speedCells[index] != null) return;
        _speedCells[index] = new Fix[_distance.Length];
        _speedStates[index] = new byte[_distance.Length];
    }
    /// <summary>
    /// Ground clearance at each field node: signed distance to the nearest blocker overlapping a
    /// standing body's height band, capped at FieldRange and by the distance to the map bounds.
    /// </summary>
    private Fix[] _distance = Array.Empty<Fix>();
    /// <summary>
    /// Parameter buffer for SmokeLine, sized in the constructor to hold both ends plus every grid
    /// line of every smoke mask.
    /// </summary>
    private Fix[] _smokeLineCuts = Array.Empty<Fix>();
    /// <summary>
    /// Only regions whose ceiling is below the global ceiling; CeilingAt scans just these.
    /// </summary>
    private readonly HeightRegion[] _ceilingRegions;
    /// <summary>
    /// Highest region floor, counting both ends of ramps, and lowest region ceiling, fixed at
    /// construction.
    /// </summary>
    private readonly Fix _highestFloor, _lowestCeiling;
    /// <summary>
    /// Public change counter, bumped once per PatchTerrain; starts at 1.
    /// </summary>
    public long Revision { get; private set; } = 1;
    /// <summary>
    /// Per nav cell floor height, copied from GridHeight on the first bake.
    /// </summary>
    private Fix[] _navFloor = Array.Empty<Fix>();
    /// <summary>
    /// _navTop is the quantised top of the climbable box supporting the cell; _navClearance is the
    /// ground field sampled at the cell.
    /// </summary>
    private Fix[] _navTop = Array.Empty<Fix>(), _navClearance = Array.Empty<Fix>();
    /// <summary>
    /// How far the cell lies inside its support body's outline, the room a spider has on that top.
    /// </summary>
    private Fix[] _navTopClearance = Array.Empty<Fix>();
    /// <summary>
    /// Id of the highest climbable box containing the cell, or 0 when none; 0 is never a valid body
    /// id.
    /// </summary>
    private long[] _navSupport = Array.Empty<long>();
    /// <summary>
    /// Per-node search stamps compared with _searchId, so a new search needs no clearing.
    /// SearchCorridor reuses _closedStamp (negated) and _parent per sector.
    /// </summary>
    private int[] _searchStamp = Array.Empty<int>(), _closedStamp = Array.Empty<int>(), _parent = Array.Empty<int>();
    /// <summary>
    /// Binary min-heap of node ids ordered by HeapLess.
    /// </summary>
    private int[] _heap = Array.Empty<int>();
    /// <summary>
    /// Heap slot of each node, or −1 when it is not in the heap.
    /// </summary>
    private int[] _heapAt = Array.Empty<int>();
    /// <summary>
    /// _pathNodes holds the reversed path and doubles as the sector queue; _openStamp caches
    /// NavOpen as +_searchId or −_searchId.
    /// </summary>
    private int[] _pathNodes = Array.Empty<int>(), _openStamp = Array.Empty<int>();
    /// <summary>
    /// A* cost so far, and cost plus heuristic, per node.
    /// </summary>
    private Fix[] _cost = Array.Empty<Fix>(), _priority = Array.Empty<Fix>();
    /// <summary>
    /// Reusable list for path reconstruction, copied into _pathView before returning.
    /// </summary>
    private readonly List<V3d> _path = new();
    /// <summary>
    /// Aerial clearance per nav cell, against blockers in the air band.
    /// </summary>
    private Fix[] _navAirClearance = Array.Empty<Fix>();
    /// <summary>
    /// Floor slope per nav cell, horizontal over vertical normal component.
    /// </summary>
    private Fix[] _navSlope = Array.Empty<Fix>();
    /// <summary>
    /// Ceiling per radius tier and cell, indexed tier * _navCount + cell.
    /// </summary>
    private Fix[] _navCeiling = Array.Empty<Fix>();
    /// <summary>
    /// Room on a climb top: distance to other blockers that overlap a spider standing there.
    /// </summary>
    private Fix[] _navTopRoom = Array.Empty<Fix>();
    /// <summary>
    /// Eight neighbour cells per cell in slot order, −1 where the step leaves the grid.
    /// </summary>
    private int[] _navNeighbors = Array.Empty<int>();
    /// <summary>
    /// Climb links per radius tier: four entries per node across both layers, each a target node or
    /// −1.
    /// </summary>
    private readonly int[][] _climbCells = new int[4][];
    /// <summary>
    /// Set once a tier has been baked, so EnsureComponents bakes a missing tier only once.
    /// </summary>
    private readonly bool[] _climbTierPrepared = new bool[4];
    /// <summary>
    /// Conservative merged profiles per class, rebuilt by PreparePlanningProfiles.
    /// </summary>
    private MovementProfile _groundPlan = new(), _spiderPlan = new() { Kind = LocomotionKind.Spider },
        _airPlan = new() { Kind = LocomotionKind.Flight };
    /// <summary>
    /// Lowest altitude among flight and hover profiles; BakeCells counts a non-boundary blocker as
    /// an air blocker only when its top reaches the floor plus this.
    /// </summary>
    private Fix _minimumAirAltitude = new Fix(157286);
    /// <summary>
    /// Backing store for the slices SearchPath returns.
    /// </summary>
    private readonly FrameBuffer<V3d> _pathView = new();
    /// <summary>
    /// Current search id and number of live heap entries.
    /// </summary>
    private int _searchId, _heapCount;
    /// <summary>
    /// In-flight amortised refresh and the map it serves; both null when idle.
    /// </summary>
    private IEnumerator<int> _reachWork;
    private Components _updatingReach;
    /// <summary>
    /// Generation of _updatingReach when its refresh started; a later edit changes the map's
    /// generation, so the map stays dirty.
    /// </summary>
    private int _updatingGeneration;
    /// <summary>
    /// _components holds one map per planning template and radius tier; _profileComponents maps
    /// each profile index to its map.
    /// </summary>
    private readonly List<Components> _components = new(), _profileComponents = new();
    /// <summary>
    /// Tarjan scratch over both layers: discovery order, low-link and the explicit DFS stack;
    /// BuildSectors also uses _dfs as a flood stack and as CSR write cursors.
    /// </summary>
    private int[] _disc = Array.Empty<int>(), _low = Array.Empty<int>(), _dfs = Array.Empty<int>();
    /// <summary>
    /// Nodes of strongly connected components still being formed.
    /// </summary>
    private int[] _sccStack = Array.Empty<int>();
    /// <summary>
    /// Next neighbour slot to try per DFS depth; a byte holds the 12 slots.
    /// </summary>
    private byte[] _dfsSlot = Array.Empty<byte>();
    /// <summary>
    /// Marks nodes on _sccStack for low-link updates.
    /// </summary>
    private bool[] _onStack = Array.Empty<bool>();
    /// <summary>
    /// Per sector, equal to _searchId when SearchCorridor allows it in the current search.
    /// </summary>
    private int[] _sectorAllowed = Array.Empty<int>();
    /// <summary>
    /// Per edge (cell * 8 + slot), room from raised region edges sampled along the edge.
    /// </summary>
    private Fix[] _walkRoom = Array.Empty<Fix>();
    /// <summary>
    /// Per edge, minimum of the ground distance field from EdgeFieldMinimum.
    /// </summary>
    private Fix[] _walkTerrainRoom = Array.Empty<Fix>();
    /// <summary>
    /// Per edge, the steepest slope seen along it.
    /// </summary>
    private Fix[] _walkSlope = Array.Empty<Fix>();
    /// <summary>
    /// Per cell, room from raised region edges at the cell point, read by LineCellOpen.
    /// </summary>
    private Fix[] _groundBoundaryRoom = Array.Empty<Fix>();
    private bool _disposed, _hasSmoke;
    /// <summary>
    /// Query radius for regions while baking walking edges; set to FieldRange.
    /// </summary>
    private Fix _walkRegionRadius;
    /// <summary>
    /// Nav grid origin and extent in half-unit integer coordinates (world coordinate times two),
    /// and the cell count.
    /// </summary>
    private int _navMinX, _navMinZ, _navWidth, _navHeight, _navCount;
    /// <summary>
    /// Quantised floor height per field node; read by GridHeight and by RebuildField's changed-body
    /// filter.
    /// </summary>
    private Fix[] _floor = Array.Empty<Fix>();
    /// <summary>
    /// World position of field node (0, 0), a multiple of Cell at or below the bounds minimum.
    /// </summary>
    private V2d _origin;
    private int _width, _height;
    /// <summary>
    /// Clearance at each field node against blockers in the aerial band at _airAltitude.
    /// </summary>
    private Fix[] _airDistance = Array.Empty<Fix>();
    /// <summary>
    /// Altitude of the first flight or hover profile, or this default when there is none.
    /// </summary>
    private Fix _airAltitude = new Fix(157286);
    public Bounds2d Bounds => _init.Bounds;
    /// <summary>
    /// The frozen input as stored, with the constructor's body snapshot.
    /// </summary>
    internal GeometryInit InitialInput => _init;
    /// <summary>
    /// Freezes again so callers get a detached copy; bodies come from _bodies, including inactive
    /// and broken ones, and the epoch is reset to zero.
    /// </summary>
    public GeometryInit Input => Freeze(_init with { WorldEpoch = 0, Bodies = _bodies.Values.ToArray() });
    public bool HasDistanceField => _distance.Length > 0;

    /// <summary>
    /// Public construction always prepares reach, building the navigation grid and component maps.
    /// </summary>
    public CombatGeometry(GeometryInit input) : this(input, true) { }
    /// <summary>
    /// With prepareReach false only the distance field is built; the navigation grid waits for
    /// PrepareReach, QueryReach or BindCombatProfiles.
    /// </summary>
    internal CombatGeometry(GeometryInit input, bool prepareReach)
    {
        // Validation runs on the caller's object first, so nothing is copied or indexed for
        // rejected input; Freeze then detaches every array from the caller.
        Validate(input);
        _init = Freeze(input);
        _ceilingRegions = _init.Regions.Where(r => r.Ceiling < _init.Ceiling).ToArray();
        _highestFloor = 0; _lowestCeiling = _init.Ceiling;
        foreach (var region in _init.Regions)
        {
            // For a ramp both ends count, e.g. Height 1 and RampFrom 3 give 3.
            _highestFloor = FixMath.Max(_highestFloor,
                region.RampAxis == RampAxis.None ? region.Height : FixMath.Max(region.Height, region.RampFrom));
            _lowestCeiling = FixMath.Min(_lowestCeiling, region.Ceiling);
        }
        foreach (var body in _init.Bodies)
        {
            // A repeated id throws; dead or inactive bodies are kept in _bodies but left out of
            // the spatial index.
            if (!_bodies.TryAdd(body.Id, body)) throw new CombatInputException("Duplicate terrain ID", ResultCode.InvalidInput);
            if (body.Active && body.Hp > 0) _index.Upsert(body.Id, ShapeBounds(body.Shape));
        }
        // Region ids start at 1, matching the id − 1 lookups.
        for (int i = 0; i < _init.Regions.Length; i++)
            _regionIndex.Upsert(i + 1, GroundBounds(_init.Regions[i]));
        // Prepare collection scratch at feature setup, not in every combat query.
        CombatQueryBuffers.Prepare(_queryIds, Math.Max(_index.Count, _regionIndex.Count));
        // Walking-edge cut buffer: the two ends plus at most two crossings per region.
        CombatQueryBuffers.Prepare(_queryCuts, 2 + _init.Regions.Length * 2);
        CombatQueryBuffers.Prepare(_terrainQueryBuffers, _index.Count);
        CombatQueryBuffers.Prepare(_regionQueryBuffers, _regionIndex.Count);
        // Each channel starts at 1 and multiplies in every mask that affects it.
        Array.Fill(_maximumTerrainScales, (Fix)1);
        foreach (var mask in _init.Masks)
        {
            if (mask.Speed.Length == 0) continue;
            // Masks that only slow movement still contribute 1, so the product never drops below
            // 1.
            Fix maximum = FixMath.Max((Fix)1, mask.Speed.Max());
            for (int channel = 0; channel < _maximumTerrainScales.Length; channel++)
                if ((mask.LocomotionMask & (1 << channel)) != 0)
                    _maximumTerrainScales[channel] *= maximum;
        }
        // The field must exist before PrepareSpeedCells, which sizes caches from it, and before
        // any navigation bake, which samples it.
        BuildDistanceField();
        foreach (var profile in _init.Profiles) PrepareSpeedCells(profile.Kind);
        // With no positive smoke anywhere, SmokeLine answers false without sampling.
        _hasSmoke = _init.Masks.Any(mask => mask.Smoke.Any(value => value > 0));
        // AddGridCuts can add up to count + 1 lines per axis, so each smoke mask needs Width +
        // Height + 2 slots besides the two ends.
        if (_hasSmoke)
            _smokeLineCuts = new Fix[2 + _init.Masks.Sum(mask =>
                mask.Smoke.Length == 0 ? 0 : mask.Width + mask.Height + 2)];
        if (prepareReach) PrepareReach();
    }
    /// <summary>
    /// Rejects null, undefined kinds and non-finite values; radius, height, climb speed and terrain
    /// speed must be positive, the other numbers non-negative.
    /// </summary>
    public static void ValidateProfile(MovementProfile p)
    {
        if (p == null || !Enum.IsDefined(p.Kind) || !Numeric.Finite(p.Speed) || p.Speed < 0 ||
            !Numeric.Finite(p.Radius) || p.Radius <= 0 || !Numeric.Finite(p.Height) || p.Height <= 0 ||
            !Numeric.Finite(p.MaxStep) || p.MaxStep < 0 || !Numeric.Finite(p.MaxSlope) || p.MaxSlope < 0 ||
            !Numeric.Finite(p.Altitude) || p.Altitude < 0 || !Numeric.Finite(p.Ceiling) || p.Ceiling < 0 ||
            !Numeric.Finite(p.ClimbHeight) || p.ClimbHeight < 0 || !Numeric.Finite(p.ClimbSpeed) || p.ClimbSpeed <= 0 ||
            !Numeric.Finite(p.ClimbClearance) || p.ClimbClearance < 0 ||
            !Numeric.Finite(p.TerrainSpeed) || p.TerrainSpeed <= 0)
            throw new CombatInputException("Invalid movement profile", ResultCode.InvalidInput);
        // Hover durations are passed through Numeric.Ticks and the result discarded.
        Numeric.Ticks(p.HoverDurationSeconds);
        Numeric.Ticks(p.HoverCooldownSeconds);
    }
    /// <summary>
    /// Checks that the bounds are finite, non-empty and within ±1,000,000 on each axis, the ceiling
    /// is positive, every collection is present and MaxCells is positive, then each profile, body,
    /// region, cover and mask in turn.
    /// </summary>
    private static void Validate(GeometryInit g)
    {
        if (g == null || !Numeric.Finite(g.Bounds.MinX) || !Numeric.Finite(g.Bounds.MinZ) ||
            !Numeric.Finite(g.Bounds.MaxX) || !Numeric.Finite(g.Bounds.MaxZ) ||
            g.Bounds.MaxX <= g.Bounds.MinX || g.Bounds.MaxZ <= g.Bounds.MinZ ||
            Fix.Max(Fix.Max(Fix.Abs(g.Bounds.MinX), Fix.Abs(g.Bounds.MaxX)),
                Fix.Max(Fix.Abs(g.Bounds.MinZ), Fix.Abs(g.Bounds.MaxZ))) > 1_000_000 ||
            !Numeric.Finite(g.Ceiling) || g.Ceiling <= 0 || g.Bodies == null || g.Regions == null ||
            g.Covers == null || g.Masks == null || g.Profiles == null || g.MaxCells <= 0)
            throw new CombatInputException("Invalid geometry", ResultCode.InvalidInput);
        foreach (var profile in g.Profiles) ValidateProfile(profile);
        foreach (var body in g.Bodies) ValidateBody(body);
        foreach (var region in g.Regions)
        {
            if (region == null) throw new CombatInputException("Missing height region", ResultCode.InvalidInput);
            ValidateShape(region.Shape);
            if (!Numeric.Finite(region.Height) || !Numeric.Finite(region.RampFrom) ||
                !Numeric.Finite(region.Ceiling) || region.Ceiling <= 0 || !Enum.IsDefined(region.RampAxis))
                throw new CombatInputException("Invalid height region", ResultCode.InvalidInput);
        }
        foreach (var cover in g.Covers)
        {
            if (cover == null) throw new CombatInputException("Missing cover region", ResultCode.InvalidInput);
            ValidateShape(cover.Shape);
            if (!Numeric.Finite(cover.DetectionRange) || !Numeric.Finite(cover.RevealRange) || !Numeric.Finite(cover.CloseRange) ||
                cover.DetectionRange < 0 || cover.RevealRange < 0 || cover.CloseRange < 0)
                throw new CombatInputException("Invalid absolute cover policy", ResultCode.InvalidInput);
        }
        foreach (var mask in g.Masks)
        {
            if (mask == null || mask.Speed == null || mask.Concealment == null || mask.Smoke == null)
                throw new CombatInputException("Missing terrain mask arrays", ResultCode.InvalidInput);
            // Cell count in long, so Width × Height cannot overflow before the MaxCells test.
            long cells = (long)mask.Width * mask.Height;
            // Each channel array is either empty, meaning absent, or holds one value per cell;
            // speed and smoke must be non-negative and concealment within 0 to 1.
            if (mask.Width <= 0 || mask.Height <= 0 || cells > g.MaxCells ||
                mask.Bounds.MaxX <= mask.Bounds.MinX || mask.Bounds.MaxZ <= mask.Bounds.MinZ ||
                !Numeric.Finite(mask.Bounds.MinX) || !Numeric.Finite(mask.Bounds.MinZ) ||
                !Numeric.Finite(mask.Bounds.MaxX) || !Numeric.Finite(mask.Bounds.MaxZ) ||
                (mask.Speed.Length != 0 && mask.Speed.Length != cells) ||
                (mask.Concealment.Length != 0 && mask.Concealment.Length != cells) ||
                (mask.Smoke.Length != 0 && mask.Smoke.Length != cells) ||
                mask.Speed.Any(v => !Numeric.Finite(v) || v < 0) ||
                mask.Concealment.Any(v => !Numeric.Finite(v) || v < 0 || v > 1) ||
                mask.Smoke.Any(v => !Numeric.Finite(v) || v < 0))
                throw new CombatInputException("Invalid terrain mask", ResultCode.InvalidInput);
        }
    }
    /// <summary>
    /// Ids must be positive because 0 stands for no body in _navSupport, support arguments and
    /// traces.
    /// </summary>
    private static void ValidateBody(TerrainBody b)
    {
        if (b == null || b.Id <= 0 || !Numeric.Finite(b.Hp) || b.Hp < 0)
            throw new CombatInputException("Invalid terrain body", ResultCode.InvalidInput);
        ValidateShape(b.Shape);
    }
    internal static void ValidateShape(ShapeDefinition s)
    {
        if (s == null || !Enum.IsDefined(s.Kind) || !Numeric.Finite(s.Center) || !Numeric.Finite(s.Size) || !Numeric.Finite(s.End) ||
            !Numeric.Finite(s.Rotation) || !Numeric.Finite(s.Radius) || s.Radius < 0 || !Numeric.Finite(s.BaseHeight) ||
            !Numeric.Finite(s.Height) || s.Height < 0 || s.Vertices == null ||
            s.Vertices.Any(v => !Numeric.Finite(v)))
            throw new CombatInputException("Invalid shape", ResultCode.InvalidInput);
        // Boxes need positive size on both axes.
        if (s.Kind == ShapeKind.Box && (s.Size.X <= 0 || s.Size.Z <= 0))
            throw new CombatInputException("Invalid box", ResultCode.InvalidInput);
        if (s.Kind == ShapeKind.Convex)
        {
            // Convex polygons need 3 to 4096 vertices, listed counter-clockwise.
            if (s.Vertices.Length < 3 || s.Vertices.Length > 4096)
                throw new CombatInputException("Invalid polygon size", ResultCode.InvalidInput);
            Int128 area = 0;
            for (int i = 0; i < s.Vertices.Length; i++)
            {
                // Each consecutive triple must not turn right (collinear is allowed), and no edge
                // may have zero length.
                V2d a = s.Vertices[i], b = s.Vertices[(i + 1) % s.Vertices.Length], c = s.Vertices[(i + 2) % s.Vertices.Length];
                V2d edge = b - a;
                if (Cross(edge, c - b) < 0 || edge == default) throw new CombatInputException("Polygon must be convex CCW", ResultCode.InvalidInput);
                // Twice the signed area as a fan from vertex 0, in checked Int128; the square
                // (0,0), (1,0), (1,1), (0,1) sums to a positive value, while clockwise order gives
                // a negative one and is rejected below.
                area = checked(area + Cross(a - s.Vertices[0], b - s.Vertices[0]));
            }
            if (area <= 0) throw new CombatInputException("Degenerate polygon", ResultCode.InvalidInput);
        }
    }
    /// <summary>
    /// Record copies share arrays, so vertex arrays are cloned to keep stored shapes independent of
    /// the caller.
    /// </summary>
    public static ShapeDefinition CopyShape(ShapeDefinition s) => s with { Vertices = s.Vertices.Clone() as V2d[] };
    public static TerrainBody CopyBody(TerrainBody b) => b with { Shape = CopyShape(b.Shape) };
    /// <summary>
    /// Clones all three channel arrays for the same reason.
    /// </summary>
    public static TerrainMask CopyMask(TerrainMask m) =>
        m with { Speed = m.Speed.Clone() as Fix[], Concealment = m.Concealment.Clone() as Fix[],
            Smoke = m.Smoke.Clone() as Fix[] };
    /// <summary>
    /// Deep copy of every shape, body and mask; the profile array is cloned but its elements are
    /// shared.
    /// </summary>
    public static GeometryInit Freeze(GeometryInit g) => g with { Bodies = g.Bodies.Select(CopyBody).ToArray(),
        Regions = g.Regions.Select(r => r with { Shape = CopyShape(r.Shape) }).ToArray(),
        Covers = g.Covers.Select(c => c with { Shape = CopyShape(c.Shape) }).ToArray(),
        Masks = g.Masks.Select(CopyMask).ToArray(), Profiles = g.Profiles.Clone() as MovementProfile[] };

    /// <summary>
    /// Applies one terrain edit. Install stores a fresh copy marked non-static and rejects an id
    /// that is still alive; any other operation needs an existing body and stores it deactivated,
    /// Break also zeroing Hp, while Remove deletes it. The index entry for that id is then rebuilt,
    /// versions advance and InvalidateReach rebakes the affected area.
    /// </summary>
    public void PatchTerrain(TerrainBody input, TerrainOperation operation)
    {
        CheckLive(); ValidateBody(input);
        if (!Enum.IsDefined(operation)) throw new CombatInputException("Invalid terrain operation", ResultCode.InvalidInput);
        TerrainBody next;
        Bounds2d changed;
        if (operation == TerrainOperation.Install)
        {
            // An inactive or broken body with the same id may be replaced.
            if (_bodies.TryGetValue(input.Id, out var old) && old.Active && old.Hp > 0) throw new CombatInputException("Terrain already exists", ResultCode.InvalidInput);
            next = CopyBody(input) with { Static = false };
        }
        else
        {
            if (!_bodies.TryGetValue(input.Id, out var old)) throw new CombatInputException("Missing terrain", ResultCode.InvalidInput);
            next = old with { Active = false, Hp = operation == TerrainOperation.Break ? 0 : old.Hp };
        }
        if (operation == TerrainOperation.Remove) _bodies.Remove(input.Id);
        else _bodies[input.Id] = next;
        // Removing then re-adding leaves at most one index entry, present only for a living,
        // active result.
        _index.Remove(input.Id);
        if (operation != TerrainOperation.Remove && next.Active && next.Hp > 0)
            _index.Upsert(next.Id, ShapeBounds(next.Shape));
        // The area to rebake starts from the resulting body's shape; when the id is still stored
        // it is widened by the caller's shape, and for Remove only the stored shape counts.
        changed = ShapeBounds(next.Shape);
        if (_bodies.TryGetValue(input.Id, out var previous))
        {
            Bounds2d prior = ShapeBounds(input.Shape);
            changed = new(Fix.Min(changed.MinX, prior.MinX), Fix.Min(changed.MinZ, prior.MinZ),
                Fix.Max(changed.MaxX, prior.MaxX), Fix.Max(changed.MaxZ, prior.MaxZ));
        }
        // Views and public revision both advance before the rebake.
        TerrainPublicationVersion++;
        Revision++;
        InvalidateReach(changed, next);
    }
    /// <summary>
    /// Returns false and changes nothing for unknown, inactive or dead bodies and for boundaries or
    /// invulnerable ones. Hp is clamped at zero, e.g. Hp 5 and damage 8 give 0, which breaks the
    /// body through PatchTerrain and sets destroyed.
    /// </summary>
    internal bool DamageTerrain(long id, Fix amount, out bool destroyed)
    {
        destroyed = false;
        if (!_bodies.TryGetValue(id, out var body) || !body.Active || body.Hp <= 0 ||
            body.SolidBoundary || body.Invulnerable) return false;
        Fix hp = Fix.Max(0, body.Hp - amount);
        _bodies[id] = body with { Hp = hp };
        // Damage that leaves Hp positive still changes the published views.
        TerrainPublicationVersion++;
        if (hp == 0)
        {
            // Only the id and shape of this pre-damage copy are read; the break itself uses the
            // stored record.
            PatchTerrain(body, TerrainOperation.Break);
            destroyed = true;
        }
        return true;
    }
    /// <summary>
    /// Returns a lease of living, active bodies whose bounds meet the area, in the order the index
    /// reports them. Both buffers are rented at least one long so Rent never sees zero; the id
    /// buffer goes back in finally, the body buffer travels with the lease, or is returned here if
    /// anything throws.
    /// </summary>
    internal QueryLease<TerrainBody> TerrainNear(Bounds2d area)
    {
        long[] ids = _queryIds.Rent(Math.Max(1, _index.Count));
        TerrainBody[] bodies = _terrainQueryBuffers.Rent(Math.Max(1, _index.Count));
        int count = 0;
        try
        {
            int found = _index.Query(area, ids);
            for (int i = 0; i < found; i++)
            {
                TerrainBody body = _bodies[ids[i]];
                if (body.Active && body.Hp > 0) bodies[count++] = body;
            }
            return new QueryLease<TerrainBody>(bodies, count, _terrainQueryBuffers);
        }
        catch
        {
            _terrainQueryBuffers.Return(bodies, true);
            throw;
        }
        finally { _queryIds.Return(ids); }
    }
    /// <summary>
    /// Null for an unknown id; inactive and broken bodies are still returned.
    /// </summary>
    internal TerrainBody Terrain(long id) => _bodies.TryGetValue(id, out var body) ? body : null;
    /// <summary>
    /// Checks whether a wall may be placed. InvalidInput means the wall itself is malformed or its
    /// id is alive; Blocked means it leaves the bounds or a ceiling, sits on uneven or higher
    /// floor, or overlaps a blocker; Ok otherwise.
    /// </summary>
    internal ResultCode WallPlacement(TerrainBody wall)
    {
        CheckLive(); ValidateBody(wall);
        var shape = wall.Shape;
        if (shape.Kind != ShapeKind.Wall || !wall.BlocksMovement || !wall.Active || wall.Hp <= 0 ||
            wall.SolidBoundary ||
            shape.Radius <= 0 || shape.Height <= 0 || (shape.End - shape.Center).Length <= Epsilon)
            return ResultCode.InvalidInput;
        if (_bodies.TryGetValue(wall.Id, out var existing) && existing.Active && existing.Hp > 0)
            return ResultCode.InvalidInput;
        if (!WithinBounds(shape.Center, shape.Radius) || !WithinBounds(shape.End, shape.Radius) ||
            shape.BaseHeight < 0 || shape.BaseHeight + shape.Height > _init.Ceiling + Epsilon)
            return ResultCode.Blocked;
        // Parameters along the wall axis where the floor may change; a sorted set orders them and
        // drops duplicates.
        var cuts = new SortedSet<Fix> { 0, 1 };
        using (var regions = RegionsNear(ShapeBounds(shape)))
        foreach (var region in regions)
        {
            // Where the wall's capsule touches the region's outline.
            var hit = ShapeInterval(region.Shape, shape.Center, shape.End, shape.Radius);
            if (hit.Low > hit.High) continue;
            // The whole wall must fit under the region's ceiling.
            if (shape.BaseHeight + shape.Height > region.Ceiling + Epsilon) return ResultCode.Blocked;
            Fix a = RegionHeight(region, shape.Center + (shape.End - shape.Center) * hit.Low);
            Fix b = RegionHeight(region, shape.Center + (shape.End - shape.Center) * hit.High);
            Fix high = FixMath.Max(a, b);
            // Floor under the capsule: the higher end height plus slope times radius for the part
            // the radius reaches sideways, capped at the ramp's higher end.
            high = FixMath.Min(FixMath.Max(region.Height, region.RampFrom),
                high + FixMath.Abs(RegionSlope(region)) * shape.Radius);
            // A flat region is simply its height.
            if (region.RampAxis == RampAxis.None) high = region.Height;
            // A floor above the wall base by more than Epsilon would bury it.
            if (high > shape.BaseHeight + Epsilon) return ResultCode.Blocked;
            // Radius 0: where the axis itself crosses the outline, the only places the floor
            // height can change.
            var i = ShapeInterval(region.Shape, shape.Center, shape.End, 0);
            if (i.Low <= i.High) { cuts.Add(i.Low); cuts.Add(i.High); }
        }
        Fix previous = 0;
        // Each piece between cuts is probed at its start, middle and end; with cuts {0, 0.4, 1}
        // the probes are 0, 0, 0, then 0, 0.2, 0.4, then 0.4, 0.7, 1. Any floor off the base by
        // more than Epsilon blocks.
        foreach (Fix cut in cuts)
        {
            for (int phase = 0; phase < 3; phase++)
            {
                Fix amount = phase == 0 ? previous : phase == 1 ? (previous + cut) * Fix.Half : cut;
                if (Fix.Abs(HeightAt(shape.Center + (shape.End - shape.Center) * amount) - shape.BaseHeight) > Epsilon)
                    return ResultCode.Blocked;
            }
            previous = cut;
        }
        using (var terrain = TerrainNear(ShapeBounds(shape)))
        foreach (var body in terrain)
        {
            // Only blockers and boundaries matter; boundaries overlap at any height.
            if (!body.SolidBoundary && !body.BlocksMovement) continue;
            if (WallOverlapsShape(shape, body.Shape, body.SolidBoundary)) return ResultCode.Blocked;
        }
        return ResultCode.Ok;
    }
    /// <summary>
    /// Solid boundaries skip the height test; other shapes must share more than Epsilon of vertical
    /// range. The planar test grows the other shape by the wall radius and checks that the wall
    /// axis enters it.
    /// </summary>
    internal static bool WallOverlapsShape(
        ShapeDefinition wall, ShapeDefinition other, bool solidBoundary = false)
    {
        if (!solidBoundary &&
            (wall.BaseHeight + wall.Height <= other.BaseHeight + Epsilon ||
            other.BaseHeight + other.Height <= wall.BaseHeight + Epsilon)) return false;
        var capsule = ShapeInterval(other, wall.Center, wall.End, wall.Radius);
        return capsule.Low <= capsule.High;
    }
    /// <summary>
    /// Non-finite points are never within bounds.
    /// </summary>
    public bool WithinBounds(V2d p, Fix radius) => Numeric.Finite(p) && Bounds.Contains(p, radius);
    /// <summary>
    /// Same lease pattern as TerrainNear; ids map back to regions by subtracting one.
    /// </summary>
    private QueryLease<HeightRegion> RegionsNear(Bounds2d area)
    {
        long[] ids = _queryIds.Rent(Math.Max(1, _regionIndex.Count));
        var regions = _regionQueryBuffers.Rent(Math.Max(1, _regionIndex.Count));
        try
        {
            int count = _regionIndex.Query(area, ids);
            for (int i = 0; i < count; i++) regions[i] = _init.Regions[(int)ids[i] - 1];
            return new QueryLease<HeightRegion>(regions, count, _regionQueryBuffers);
        }
        catch
        {
            _regionQueryBuffers.Return(regions, true);
            throw;
        }
        finally { _queryIds.Return(ids); }
    }
    /// <summary>
    /// Rise per unit along the ramp axis: (Height − RampFrom) / extent, where a box's extent is its
    /// size along that local axis and other shapes use their world bounds. Height 2, RampFrom 0 and
    /// size X 4 give 0.5; flat regions give 0.
    /// </summary>
    private static Fix RegionSlope(HeightRegion region)
    {
        if (region.RampAxis == RampAxis.None) return 0;
        var b = ShapeBounds(region.Shape);
        Fix extent = region.RampAxis == RampAxis.X
            ? (region.Shape.Kind == ShapeKind.Box ? region.Shape.Size.X : b.MaxX - b.MinX)
            : (region.Shape.Kind == ShapeKind.Box ? region.Shape.Size.Z : b.MaxZ - b.MinZ);
        return (region.Height - region.RampFrom) / extent;
    }
    /// <summary>
    /// Regions near the point, held on the stack up to 128, otherwise in a pooled array; null when
    /// the map has no regions.
    /// </summary>
    private HeightRegion FloorRegionAt(V2d point)
    {
        if (_init.Regions.Length == 0) return null;
        long[] scratch = null;
        Span<long> ids = _regionIndex.Count <= 128 ? stackalloc long[_regionIndex.Count]
            : (scratch = _queryIds.Rent(_regionIndex.Count));
        int count = _regionIndex.Query(new(point.X, point.Z, point.X, point.Z), ids);
        try { return SelectFloor(_init.Regions, ids[..count], point); }
        finally { if (scratch != null) _queryIds.Return(scratch); }
    }
    /// <summary>
    /// Picks the floor region for a point. First pass: the highest region containing the point,
    /// later candidates winning ties; the running best starts at zero, so a region of negative
    /// height is never chosen there. Second pass: a higher region whose edge the point sits on wins
    /// when another region meets it at that seam from the opposite side with a matching height.
    /// </summary>
    private static HeightRegion SelectFloor(
        HeightRegion[] regions, ReadOnlySpan<long> nearby, V2d point)
    {
        HeightRegion best = null;
        Fix bestHeight = 0;
        for (int i = 0; i < nearby.Length; i++)
        {
            var region = regions[(int)nearby[i] - 1];
            if (!Contains(region.Shape, point)) continue;
            Fix height = RegionHeight(region, point);
            if (height >= bestHeight) { best = region; bestHeight = height; }
        }
        for (int i = 0; i < nearby.Length; i++)
        {
            var region = regions[(int)nearby[i] - 1];
            Fix height = RegionHeight(region, point);
            if (height <= bestHeight) continue;
            // Within Fix.Epsilon of the outline counts as on it.
            Fix distance = Fix.Epsilon;
            if (FixedGeometry.SignedDistance(region.Shape, point) > distance) continue;
            for (int j = 0; j < nearby.Length; j++)
            {
                var other = regions[(int)nearby[j] - 1];
                if (ReferenceEquals(other, region)) continue;
                Fix otherDistance = Fix.Epsilon;
                if (FixedGeometry.SignedDistance(other.Shape, point) > otherDistance) continue;
                var nearestRegion = point - ClosestBoundary(region.Shape, point);
                var nearestOther = point - ClosestBoundary(other.Shape, point);
                // The two outlines must face each other, their outward directions not pointing the
                // same way.
                if (nearestRegion.Dot(nearestOther) > 0) continue;
                // Heights must agree within Epsilon plus each region's slope times its distance.
                Fix provenSlope = Epsilon +
                    FixMath.Abs(RegionSlope(region)) * distance +
                    FixMath.Abs(RegionSlope(other)) * otherDistance;
                if (FixMath.Abs(height - RegionHeight(other, point)) > provenSlope) continue;
                best = region; bestHeight = height;
                break;
            }
        }
        return best;
    }
    /// <summary>
    /// Grown by Fix.Epsilon so a point lying on an outline still finds the region in an index
    /// query.
    /// </summary>
    internal static Bounds2d GroundBounds(HeightRegion region) =>
        ShapeBounds(region.Shape).Grow(Fix.Epsilon);
    /// <summary>
    /// Index-free variant for callers holding precomputed bounds; candidates needs one slot per
    /// region, and ids are stored as index plus one as SelectFloor expects. Returns 0 where no
    /// region applies.
    /// </summary>
    public static Fix SampleGroundHeight(HeightRegion[] regions, Bounds2d[] bounds,
        Span<long> candidates, V2d point)
    {
        Bounds2d query = new(point.X, point.Z, point.X, point.Z);
        int count = 0;
        for (int i = 0; i < regions.Length; i++)
            if (bounds[i].Intersects(query)) candidates[count++] = i + 1;
        var floor = SelectFloor(regions, candidates[..count], point);
        return floor == null ? 0 : RegionHeight(floor, point);
    }
    /// <summary>
    /// Floor height at a point, 0 outside every region.
    /// </summary>
    public Fix HeightAt(V2d p)
    {
        var floor = FloorRegionAt(p);
        return floor == null ? 0 : RegionHeight(floor, p);
    }
    /// <summary>
    /// Flat regions return Height. A box ramp is measured in its rotated local frame from RampFrom
    /// at the minimum edge to Height at the maximum, clamped; other shapes use world coordinates
    /// against world bounds. A box of size X 4 at the origin with RampFrom 0 and Height 2 gives 1.5
    /// at local X 1, ratio (1 + 2) / 4.
    /// </summary>
    private static Fix RegionHeight(HeightRegion r, V2d p)
    {
        if (r.RampAxis == RampAxis.None) return r.Height;
        V2d local = r.Shape.Rotate(p - r.Shape.Center, true);
        Bounds2d box = r.Shape.Kind == ShapeKind.Box
            ? new Bounds2d(-FixMath.OutwardHalf(r.Shape.Size.X), -FixMath.OutwardHalf(r.Shape.Size.Z),
                FixMath.OutwardHalf(r.Shape.Size.X), FixMath.OutwardHalf(r.Shape.Size.Z))
            : ShapeBounds(r.Shape);
        // Non-box ramps drop the rotation and measure the world point against world bounds.
        if (r.Shape.Kind != ShapeKind.Box) local = p;
        Fix ratio = r.RampAxis == RampAxis.X
            ? (local.X - box.MinX) / (box.MaxX - box.MinX)
            : (local.Z - box.MinZ) / (box.MaxZ - box.MinZ);
        return r.RampFrom + (r.Height - r.RampFrom) * FixMath.Clamp(ratio, 0, 1);
    }
    /// <summary>
    /// Up vector of the floor: (−gx, 1, −gz) normalised, where g is the ramp gradient, rotated into
    /// world space for boxes; slope 0.5 along X gives (−0.5, 1, 0) normalised.
    /// </summary>
    public V3d SurfaceUp(V2d p)
    {
        var region = FloorRegionAt(p);
        if (region == null || region.RampAxis == RampAxis.None) return V3d.Up;
        Fix slope = RegionSlope(region);
        var gradient = region.RampAxis == RampAxis.X ? new V2d(slope, 0) : new V2d(0, slope);
        if (region.Shape.Kind == ShapeKind.Box) gradient = region.Shape.Rotate(gradient, false);
        return new V3d(-gradient.X, 1, -gradient.Z).Normalized;
    }
    /// <summary>
    /// Global ceiling, lowered by any lower-ceiling region whose outline lies within radius of p,
    /// so a body overlapping the region's edge already meets it.
    /// </summary>
    private Fix CeilingAt(V2d p, Fix radius)
    {
        Fix ceiling = _init.Ceiling;
        for (int i = 0; i < _ceilingRegions.Length; i++)
        {
            var r = _ceilingRegions[i];
            if (FixedGeometry.SignedDistance(r.Shape, p) <= radius)
                ceiling = FixMath.Min(ceiling, r.Ceiling);
        }
        return ceiling;
    }
    /// <summary>
    /// Speed scale for a channel. With no masks it is 1; points outside the field grid, or on a
    /// channel without a cache, are sampled directly. Otherwise each field cell is examined once:
    /// if every mask affecting the channel and overlapping the cell holds the whole cell in one
    /// mask cell, the first sampled value is cached, else the cell is marked for resampling.
    /// </summary>
    public Fix SpeedAt(V2d p, LocomotionKind channel)
    {
        CheckLive();
        if (_init.Masks.Length == 0) return 1;
        int x = (int)FixMath.Floor((p.X - _origin.X) / Cell);
        int z = (int)FixMath.Floor((p.Z - _origin.Z) / Cell);
        int slot = (int)channel;
        // Unsigned comparison also rejects negative indices.
        if (unchecked((uint)x) >= _width || unchecked((uint)z) >= _height || _speedCells[slot] == null)
            return SampleSpeed(p, channel);
        int cell = z * _width + x;
        byte state = _speedStates[slot][cell];
        if (state == 1) return _speedCells[slot][cell];
        Fix value = SampleSpeed(p, channel);
        if (state == 2) return value;
        // One-time proof that no overlapping speed mask changes inside this cell.
        Bounds2d probe = new(_origin.X + x * Cell, _origin.Z + z * Cell,
            _origin.X + (x + 1) * Cell, _origin.Z + (z + 1) * Cell);
        bool uniform = true;
        foreach (var mask in _init.Masks)
        {
            if (mask.Speed.Length == 0 || (mask.LocomotionMask & (1 << (int)channel)) == 0 ||
                !mask.Bounds.Intersects(probe)) continue;
            // Mask cells are axis-aligned and MaskCell is monotonic, so equal cells at both
            // corners mean the whole probe lies in one mask cell.
            if (!mask.Bounds.Contains(new(probe.MinX, probe.MinZ)) ||
                !mask.Bounds.Contains(new(probe.MaxX, probe.MaxZ)) ||
                MaskCell(mask, new(probe.MinX, probe.MinZ)) != MaskCell(mask, new(probe.MaxX, probe.MaxZ)))
            {
                uniform = false; break;
            }
        }
        _speedStates[slot][cell] = uniform ? (byte)1 : (byte)2;
        if (uniform) _speedCells[slot][cell] = value;
        return value;
    }
    /// <summary>
    /// Product of every covering speed mask for the channel, e.g. 0.5 and 2 give 1; 1 where none
    /// applies.
    /// </summary>
    private Fix SampleSpeed(V2d p, LocomotionKind kind)
    {
        Fix scale = 1;
        foreach (var mask in _init.Masks)
            if (mask.Speed.Length != 0 && mask.Bounds.Contains(p) &&
                (mask.LocomotionMask & (1 << (int)kind)) != 0)
                scale *= mask.Speed[MaskCell(mask, p)];
        return scale;
    }
    /// <summary>
    /// Row-major mask cell of a point, clamped to the grid; bounds 0 to 10 with Width 5 map x 10 to
    /// floor(5) = 5, clamped to 4.
    /// </summary>
    private static int MaskCell(TerrainMask m, V2d p)
    {
        int x = FixMath.Clamp((int)FixMath.Floor((p.X - m.Bounds.MinX) * m.Width /
            (m.Bounds.MaxX - m.Bounds.MinX)), 0, m.Width - 1);
        int z = FixMath.Clamp((int)FixMath.Floor((p.Z - m.Bounds.MinZ) * m.Height /
            (m.Bounds.MaxZ - m.Bounds.MinZ)), 0, m.Height - 1);
        return z * m.Width + x;
    }
    /// <summary>
    /// The first cover containing the point decides: within its CloseRange the range is unchanged,
    /// otherwise it is capped by the reveal or detection range. Outside every cover the range is
    /// returned as given.
    /// </summary>
    public Fix CoverRange(V2d point, Fix distance, Fix range, bool revealed)
    { foreach (var c in _init.Covers) if (Contains(c.Shape, point)) return distance <= c.CloseRange ? range : FixMath.Min(range, revealed ? c.RevealRange : c.DetectionRange); return range; }
    /// <summary>
    /// Rebuilds only when the publication version moved; the array grows to twice the body count,
    /// at least 16. Vertex arrays are wrapped, not copied.
    /// </summary>
    internal ReadOnlyMemory<TerrainView> GetTerrainViews()
    {
        if (_terrainViewsVersion == TerrainPublicationVersion)
            return _terrainViews.AsMemory(0, _bodies.Count);
        if (_terrainViews.Length < _bodies.Count)
            Array.Resize(ref _terrainViews, Math.Max(16, _bodies.Count * 2));
        int index = 0;
        foreach (var t in _bodies.Values)
            _terrainViews[index++] = new TerrainView(t.Id, t.Active, t.Static, t.BlocksMovement, t.BlocksSight,
                t.BlocksShots, t.SolidBoundary, t.Climbable, t.HoverCrossable, t.Shape.Kind, t.Hp, t.Shape.Center, t.Shape.Size,
                t.Shape.Rotation, t.Shape.End, t.Shape.Radius, t.Shape.BaseHeight, t.Shape.Height,
                new ReadOnlyMemory<V2d>(t.Shape.Vertices));
        _terrainViewsVersion = TerrainPublicationVersion;
        return _terrainViews.AsMemory(0, index);
    }
    /// <summary>
    /// Highest concealment among covering masks, 0 where none.
    /// </summary>
    public Fix ConcealmentAt(V2d p) => SampleChannel(p, true);
    public Fix SmokeAt(V2d p) => SampleChannel(p, false);
    /// <summary>
    /// Takes the maximum, not the sum, over overlapping masks.
    /// </summary>
    private Fix SampleChannel(V2d p, bool concealment)
    {
        Fix value = 0;
        foreach (var m in _init.Masks)
        {
            var array = concealment ? m.Concealment : m.Smoke;
            if (array.Length != 0 && m.Bounds.Contains(p)) value = FixMath.Max(value, array[MaskCell(m, p)]);
        }
        return value;
    }
    /// <summary>
    /// A spider first looks for a climb support under the position. The point fails when not
    /// finite, outside bounds by its radius, airborne below the floor, short of clearance, or when
    /// its head (Y + TorsoHeight + Height / 2) passes the ceiling. Grounded points without support
    /// must also pass GroundPointOpen.
    /// </summary>
    public bool PointOpen(V3d position, MovementProfile profile, bool airborne = false, bool certifiedStatic = false, V3d? surfaceUp = null)
    {
        CheckLive();
        long support = profile.Kind == LocomotionKind.Spider ? SupportAt(position) : 0;
        if (!Numeric.Finite(position) || !WithinBounds(position.XZ, profile.Radius) ||
            airborne && position.Y + Epsilon < HeightAt(position.XZ) ||
            Clearance(position, profile, airborne || support != 0, support) + Epsilon < profile.Radius ||
            position.Y + CombatAbi.TorsoHeight + profile.Height * Fix.Half > CeilingAt(position.XZ, profile.Radius))
            return false;
        return airborne || support != 0 || GroundPointOpen(position.XZ, profile);
    }
    /// <summary>
    /// Ground check beyond body clearance: non-spiders reject slopes above MaxSlope, then raised
    /// region edges near the point must leave room for the radius. Passing from lets ApproachRoom
    /// ignore edges the mover is leaving.
    /// </summary>
    private bool GroundPointOpen(V2d point, MovementProfile profile, V2d? from = null)
    {
        V3d normal = SurfaceUp(point);
        // Slope as horizontal over vertical normal part, i.e. rise per unit; a 0.5 ramp gives 0.5.
        Fix slope = FixMath.Sqrt(normal.X * normal.X + normal.Z * normal.Z) /
            FixMath.Max(normal.Y, Epsilon);
        if (profile.Kind != LocomotionKind.Spider && slope > profile.MaxSlope + Epsilon) return false;
        Fix height = HeightAt(point);
        long[] scratch = null;
        Span<long> nearby = _regionIndex.Count <= 128 ? stackalloc long[_regionIndex.Count]
            : (scratch = _queryIds.Rent(_regionIndex.Count));
        try
        {
            int count = _regionIndex.Query(Bounds2d.Segment(point, point).Grow(profile.Radius), nearby);
            return ApproachRoom(from ?? point, point, height, nearby[..count],
                from.HasValue) >= profile.Radius - Epsilon;
        }
        finally { if (scratch != null) _queryIds.Return(scratch); }
    }
    /// <summary>
    /// Moves a body along from→to in equal chunks no longer than the larger of a fixed minimum and
    /// half the radius; each chunk is projected from the last accepted pose. A projection displaced
    /// by more than Epsilon stops the sweep with the fraction of accepted chunks and that pose,
    /// e.g. six chunks blocked at the fourth report 3/6.
    /// </summary>
    public SweepResult SweepBody(V3d from, V3d to, MovementProfile profile, bool airborne = false, V3d? surfaceUp = null)
    {
        CheckLive();
        // A zero-length move tests only the start.
        if ((to - from).LengthSquared < Epsilon) return new(PointOpen(from, profile, airborne),
            1, from, surfaceUp ?? V3d.Up);
        // Segment endpoints are safe; use terrain-scale chunks to bound cost.
        V3d estimate = from;
        int count = Math.Max(1, (int)FixMath.Ceiling((to - from).Length / FixMath.Max(new Fix(1638), profile.Radius * Fix.Half)));
        for (int i = 1; i <= count; i++)
        {
            V3d candidate = from + (to - from) * ((Fix)i / count);
            V3d pose = ProjectTerrain(estimate, candidate, profile, airborne);
            if ((pose - candidate).LengthSquared > Epsilon)
                return new(false, (Fix)(i - 1) / count, estimate, surfaceUp ?? V3d.Up);
            estimate = pose;
        }
        return new(true, 1, estimate, surfaceUp ?? V3d.Up);
    }
    /// <summary>
    /// Both forward to SweepDistance; struct clearance types let the generic call At without
    /// boxing.
    /// </summary>
    internal static Fix SweepShape(V3d from, V3d to, ShapeDefinition shape, Fix radius) =>
        SweepDistance(from, to, new ShapeClearance(shape, radius));
    internal static Fix SweepAxis(V3d from, V3d to, V3d a, V3d b, Fix radius) =>
        SweepDistance(from, to, new AxisClearance(a, b, radius));
    /// <summary>
    /// Clearance sample used by SweepDistance: distance from a point to the obstacle minus the
    /// swept radius.
    /// </summary>
    private interface ISweepClearance { Fix At(V3d point); }
    private readonly record struct ShapeClearance(ShapeDefinition Shape, Fix Radius) : ISweepClearance
    { public Fix At(V3d point) => PointShapeDistance(point, Shape) - Radius; }
    /// <summary>
    /// Clearance from a capsule axis a→b.
    /// </summary>
    private readonly record struct AxisClearance(V3d A, V3d B, Fix Radius) : ISweepClearance
    {
        public Fix At(V3d point) =>
            FixedGeometry.RawDistance(FixedGeometry.SegmentDistanceSquaredRaw(point, A, B)) - Radius;
    }
    /// <summary>
    /// Boundaries use planar distance only, other bodies the prism distance.
    /// </summary>
    private readonly record struct TerrainClearance(TerrainBody Body, Fix Radius) : ISweepClearance
    { public Fix At(V3d point) => TerrainPointDistance(point, Body) - Radius; }
    /// <summary>
    /// Conservative advancement along a→b, returning the last safe fraction. Each step moves by the
    /// clearance minus half the guard, so a segment of length 10 with clearance 3 advances about
    /// 0.3; within the guard the minimum over the rest is located by ternary search, and if it dips
    /// below zero a bisection finds the last non-negative point, backed off by Guard / length.
    /// </summary>
    private static Fix SweepDistance<T>(V3d a, V3d b, T clearance) where T : struct, ISweepClearance
    {
        const int MaximumRefinement = 32, MaximumAdvances = 160;
        Fix length = (b - a).Length;
        // A degenerate segment is all or nothing at its start.
        if (length <= Epsilon) return clearance.At(a) >= -Epsilon ? 1 : 0;
        Fix s = 0;
        for (int advance = 0; advance < MaximumAdvances; advance++)
        {
            Fix value = clearance.At(Numeric.Lerp(a, b, s));
            // Already penetrating: report the current fraction backed off by the guard.
            if (value < -Epsilon)
                return Fix.Max(0, s - CombatAbi.Guard / length);
            // The final permitted advance also goes into refinement, so the capped loop ends with
            // a decided fraction.
            if (value <= CombatAbi.Guard || advance == MaximumAdvances - 1)
            {
                // Along a segment, clearance is concave outside its motion volume.
                Fix low = s, high = 1;
                for (int refinement = 0;
                     refinement < MaximumRefinement && high.Raw - low.Raw > 2; refinement++)
                {
                    Fix first = (2 * low + high) / 3;
                    Fix second = (low + 2 * high) / 3;
                    if (clearance.At(Numeric.Lerp(a, b, first)) <= clearance.At(Numeric.Lerp(a, b, second)))
                        high = second;
                    else low = first;
                }
                Fix contact = (low + high) * Fix.Half;
                Fix contactClearance = clearance.At(Numeric.Lerp(a, b, contact));
                // The endpoint is the unique contact when no interior point
                // crosses the guard. Do not default to the endpoint on ties.
                if (clearance.At(b) < contactClearance)
                { contactClearance = clearance.At(b); contact = 1; }
                // A minimum no lower than −Epsilon means the rest of the segment is clear.
                if (contactClearance >= -Epsilon) return 1;
                low = s;
                high = contact;
                // Bisection for the last non-negative point before contact, at most 16 rounds.
                for (int refinement = 0; refinement < 16 && high.Raw - low.Raw > 1; refinement++)
                {
                    Fix midpoint = (low + high) * Fix.Half;
                    if (clearance.At(Numeric.Lerp(a, b, midpoint)) >= 0) low = midpoint;
                    else high = midpoint;
                }
                return Fix.Max(0, low - CombatAbi.Guard / length);
            }
            // Fraction to advance: clearance less half the guard, divided by length.
            Fix advanceAmount = (value - CombatAbi.Guard * Fix.Half) / length;
            if (advanceAmount >= 1 - s) return 1;
            // Negative clearance can lag the true interval by the fixed-point length.
            s += Fix.Max(advanceAmount, Epsilon);
        }
        return s;
    }
    /// <summary>
    /// Planar box of the segment grown by radius, for index queries.
    /// </summary>
    internal static Bounds2d ShapeQueryBounds(V3d a, V3d b, Fix radius) =>
        Bounds2d.Segment(a.XZ, b.XZ).Grow(radius);
    /// <summary>
    /// Capsule axis of a standing body: the centre sits TorsoHeight above position along up, and
    /// the half-axis is Height / 2 − Radius (never negative), so the capsule spans the full Height.
    /// Height 2 and radius 0.5 give a half-axis of 0.5 and a capsule from centre − 1 to centre + 1.
    /// </summary>
    internal static void CapsuleAxis(V3d position, V3d up, MovementProfile p, out V3d a, out V3d b)
    {
        V3d center = position + up * CombatAbi.TorsoHeight;
        V3d half = up * Fix.Max(0, p.Height * Fix.Half - p.Radius);
        a = center - half; b = center + half;
    }
    /// <summary>
    /// Solid boundaries act as infinitely tall: only the planar signed distance counts.
    /// </summary>
    private static Fix TerrainPointDistance(V3d point, TerrainBody body) =>
        body.SolidBoundary ? FixedGeometry.SignedDistance(body.Shape, point.XZ) : PointShapeDistance(point, body.Shape);
    /// <summary>
    /// Outward unit gradient of PointShapeDistance. The planar part points away from the nearest
    /// outline point, or toward it from inside; the vertical part points down below the base and up
    /// above the top. Outside both, the two excesses combine; otherwise the larger term's face
    /// wins. On the outline a central difference of the signed distance is used, then +X.
    /// </summary>
    internal static V3d ShapeNormal(ShapeDefinition s, V3d p)
    {
        Fix radial = FixedGeometry.SignedDistance(s, p.XZ);
        Fix below = s.BaseHeight - p.Y, above = p.Y - s.BaseHeight - s.Height;
        Fix vertical = Fix.Max(below, above), up = below > above ? -1 : 1;
        if (vertical > radial && radial <= 0) return new V3d(0, up, 0);
        V2d nearest = ClosestBoundary(s, p.XZ);
        V2d planar = radial < 0 ? nearest - p.XZ : p.XZ - nearest;
        if (planar == default)
            planar = new(
                FixedGeometry.SignedDistance(s, new(p.X + Epsilon, p.Z)) -
                FixedGeometry.SignedDistance(s, new(p.X - Epsilon, p.Z)),
                FixedGeometry.SignedDistance(s, new(p.X, p.Z + Epsilon)) -
                FixedGeometry.SignedDistance(s, new(p.X, p.Z - Epsilon)));
        V3d flat = planar == default ? new V3d(1, 0, 0) : new V3d(planar.X, 0, planar.Z).Normalized;
        return radial > 0 && vertical > 0
            ? new V3d(flat.X * radial, up * vertical, flat.Z * radial).Normalized : flat;
    }
    /// <summary>
    /// Boundaries get a planar normal only: away from the nearest outline point outside, toward it
    /// inside, then a central difference of the signed distance, then +X.
    /// </summary>
    private static V3d TerrainNormal(TerrainBody body, V3d point)
    {
        if (!body.SolidBoundary) return ShapeNormal(body.Shape, point);
        V2d nearest = ClosestBoundary(body.Shape, point.XZ);
        V2d normal = FixedGeometry.SignedDistance(body.Shape, point.XZ) < 0
            ? nearest - point.XZ : point.XZ - nearest;
        if (normal == default)
        {
            Fix epsilon = Epsilon;
            normal = new(
                FixedGeometry.SignedDistance(body.Shape, new(point.X + epsilon, point.Z)) -
                FixedGeometry.SignedDistance(body.Shape, new(point.X - epsilon, point.Z)),
                FixedGeometry.SignedDistance(body.Shape, new(point.X, point.Z + epsilon)) -
                FixedGeometry.SignedDistance(body.Shape, new(point.X, point.Z - epsilon)));
        }
        return normal != default
            ? new V3d(normal.X, 0, normal.Z).Normalized : new V3d(1, 0, 0);
    }
    /// <summary>
    /// Signed distance to the shape extruded from BaseHeight to BaseHeight + Height. Outside in
    /// both senses it is the Euclidean length of the two excesses, e.g. radial 3 and vertical 4
    /// give 5; inside it is the larger term, e.g. −1 and −2 give −1.
    /// </summary>
    internal static Fix PointShapeDistance(V3d p, ShapeDefinition shape)
    {
        Fix radial = FixedGeometry.SignedDistance(shape, p.XZ);
        Fix vertical = Fix.Max(shape.BaseHeight - p.Y, p.Y - shape.BaseHeight - shape.Height);
        return FixMath.Sqrt(FixMath.Max(radial, 0) * FixMath.Max(radial, 0) +
            FixMath.Max(vertical, 0) * FixMath.Max(vertical, 0)) +
            FixMath.Min(Fix.Max(radial, vertical), 0);
    }
    /// <summary>
    /// Fraction where the segment first enters a body, or 1 on a miss. Non-boundary bodies first
    /// narrow the open interval to the part between base and top height in raw Int128; planar entry
    /// then comes from the circle, the polygon or, for walls, the earliest of rectangle and both
    /// end discs. The result is backed off by Guard / length, the length being computed once and
    /// shared through the ref argument.
    /// </summary>
    private static Fix RayTerrain(V3d from, V3d to, TerrainBody body, ref Fix length)
    {
        var open = new FixedGeometry.OpenSegment();
        var shape = body.Shape;
        // Each Clip narrows the interval by one vertical bound, base then top; an empty result is
        // a miss.
        if (!body.SolidBoundary && (!open.Clip(
                (Int128)from.Y.Raw - shape.BaseHeight.Raw,
                (Int128)to.Y.Raw - from.Y.Raw) ||
            !open.Clip((Int128)shape.BaseHeight.Raw + shape.Height.Raw - from.Y.Raw,
                (Int128)from.Y.Raw - to.Y.Raw)))
            return 1;
        Fix enter;
        if (shape.Kind == ShapeKind.Circle)
        {
            if (!RayCircleInterior(from.XZ, to.XZ, shape.Center, shape.Radius, open, out enter))
                return 1;
        }
        else
        {
            Span<V2d> corners = stackalloc V2d[4];
            FixedGeometry.PolygonCorners(shape, corners);
            ReadOnlySpan<V2d> points = shape.Kind == ShapeKind.Convex
                ? shape.Vertices : corners;
            bool hit = RayPolygonInterior(from.XZ, to.XZ, points, open, out enter);
            if (shape.Kind == ShapeKind.Wall)
            {
                if (RayCircleInterior(from.XZ, to.XZ, shape.Center, shape.Radius, open,
                        out Fix start))
                { enter = hit ? Fix.Min(enter, start) : start; hit = true; }
                if (RayCircleInterior(from.XZ, to.XZ, shape.End, shape.Radius, open,
                        out Fix end))
                { enter = hit ? Fix.Min(enter, end) : end; hit = true; }
            }
            if (!hit) return 1;
        }
        // Computed on the first hit and reused for later bodies of the same trace.
        if (length == 0) length = (to - from).Length;
        // A segment no longer than Fix.Epsilon reports contact at its start.
        return length <= Fix.Epsilon ? 0 :
            Fix.Max(0, enter - CombatAbi.Guard / length);
    }
    /// <summary>
    /// Entry into a disc: the open interval must reach the disc's interior, and the entry is the
    /// later of the interval's start and the exact circle entry.
    /// </summary>
    private static bool RayCircleInterior(V2d from, V2d to, V2d center, Fix radius,
        FixedGeometry.OpenSegment interval, out Fix enter)
    {
        enter = 0;
        if (!interval.CircleInterior(
            from - center, to - from, radius)) return false;
        enter = Fix.Max(interval.FloorStart,
            CircleInterval(from, to, center, radius).Low);
        return true;
    }
    /// <summary>
    /// Clips the open interval by each edge's half-plane using raw Int128 cross products; any empty
    /// clip is a miss, otherwise the entry is the interval's start. Fewer than three points never
    /// hit.
    /// </summary>
    private static bool RayPolygonInterior(
        V2d from, V2d to, ReadOnlySpan<V2d> points, FixedGeometry.OpenSegment interval,
        out Fix enter)
    {
        enter = 0;
        if (points.Length < 3) return false;
        V2d delta = to - from;
        for (int i = 0; i < points.Length; i++)
        {
            V2d edge = points[(i + 1) % points.Length] - points[i];
            V2d start = from - points[i];
            Int128 denominator = (Int128)edge.X.Raw * start.Z.Raw -
                (Int128)edge.Z.Raw * start.X.Raw;
            Int128 direction = (Int128)edge.X.Raw * delta.Z.Raw -
                (Int128)edge.Z.Raw * delta.X.Raw;
            if (!interval.Clip(denominator, direction)) return false;
        }
        enter = interval.FloorStart;
        return true;
    }
    /// <summary>
    /// Shortest distance between segments p→q and a→b from clamped closest-point parameters.
    /// Degenerate segments (squared length within Epsilon) reduce to point–segment cases, and
    /// near-parallel ones start from s = 0 before t is clamped and s recomputed.
    /// </summary>
    internal static Fix SegmentSegmentDistance(V3d p, V3d q, V3d a, V3d b)
    {
        V3d u = q - p, v = b - a, w = p - a;
        Fix uu = u.Dot(u), vv = v.Dot(v), vw = v.Dot(w);
        if (uu <= Epsilon && vv <= Epsilon) return w.Length;
        Fix s, t;
        if (uu <= Epsilon) { s = 0; t = FixMath.Clamp(vw / vv, 0, 1); }
        else
        {
            Fix uw = u.Dot(w);
            if (vv <= Epsilon) { t = 0; s = FixMath.Clamp(-uw / uu, 0, 1); }
            else
            {
                Fix uv = u.Dot(v), denominator = uu * vv - uv * uv;
                s = denominator > Epsilon ? FixMath.Clamp((uv * vw - uw * vv) / denominator, 0, 1) : 0;
                t = (uv * s + vw) / vv;
                if (t < 0) { t = 0; s = FixMath.Clamp(-uw / uu, 0, 1); }
                else if (t > 1) { t = 1; s = FixMath.Clamp((uv - uw) / uu, 0, 1); }
            }
        }
        return (p + u * s - (a + v * t)).Length;
    }
    /// <summary>
    /// Shots test BlocksShots bodies and sight traces BlocksSight ones; radius 0 is an exact ray.
    /// </summary>
    public ShotTrace TraceShot(V3d from, V3d to, Fix radius = default, bool sight = false) =>
        TraceTerrain(from, to, radius, sight, false);
    public ShotTrace TraceShot(V3d from, V3d to) => TraceShot(from, to, default(Fix), false);
    public ShotTrace TraceShot(V3d from, V3d to, Fix radius) => TraceShot(from, to, radius, false);
    private static void AddGridCuts(
        Span<Fix> cuts, ref int length, Fix a, Fix b, Fix origin, Fix size, int count)
    {
        // No movement on this axis crosses no lines.
        if (a == b) return;
        int first = FixMath.Clamp((int)FixMath.Ceiling((FixMath.Min(a, b) - origin) / size), 0, count);
        int last = FixMath.Clamp((int)FixMath.Floor((FixMath.Max(a, b) - origin) / size), 0, count);
        for (int line = first; line <= last; line++)
        {
            Fix value = (origin + line * size - a) / (b - a);
            if (value > 0 && value < 1) cuts[length++] = value;
        }
    }
    /// <summary>
    /// True when any smoke lies under the segment's planar path. Smoke is constant within each mask
    /// cell, so probing the start, middle and end of every piece between grid crossings reaches
    /// every cell the path touches. Y is ignored.
    /// </summary>
    public bool SmokeLine(V3d from, V3d to)
    {
        if (!_hasSmoke) return false;
        Span<Fix> cuts = _smokeLineCuts;
        int cutCount = 2;
        // The two ends always bound the pieces.
        cuts[0] = 0; cuts[1] = 1;
        foreach (var mask in _init.Masks)
        {
            if (mask.Smoke.Length == 0) continue;
            AddGridCuts(cuts, ref cutCount, from.X, to.X, mask.Bounds.MinX,
                (mask.Bounds.MaxX - mask.Bounds.MinX) / mask.Width, mask.Width);
            AddGridCuts(cuts, ref cutCount, from.Z, to.Z, mask.Bounds.MinZ,
                (mask.Bounds.MaxZ - mask.Bounds.MinZ) / mask.Height, mask.Height);
        }
        cuts = cuts[..cutCount];
        // Sorted so consecutive cuts bound pieces; duplicates only repeat probes.
        cuts.Sort();
        Fix previous = 0;
        foreach (Fix cut in cuts)
        {
            if (SmokeAt(Numeric.Lerp(from, to, previous).XZ) > 0 ||
                SmokeAt(Numeric.Lerp(from, to, (previous + cut) * Fix.Half).XZ) > 0 ||
                SmokeAt(Numeric.Lerp(from, to, cut).XZ) > 0) return true;
            previous = cut;
        }
        return false;
    }
    /// <summary>
    /// Earliest terrain contact along from→to: an exact ray for radius 0, a swept sphere otherwise.
    /// Sight traces test BlocksSight bodies and shots BlocksShots. Bodies come in id order, so ties
    /// keep the lower id; anyHit returns at the first contact. A miss has Fraction 1, the end
    /// position, an Up normal and TerrainId 0.
    /// </summary>
    private ShotTrace TraceTerrain(V3d from, V3d to, Fix radius, bool sight, bool anyHit)
    {
        Fix best = 1, length = 0;
        TerrainBody hit = null;
        foreach (var body in TerrainNear(ShapeQueryBounds(from, to, radius)))
        {
            if (sight ? !body.BlocksSight : !body.BlocksShots) continue;
            // Radius 0 uses the exact ray and any other radius a swept sphere; the ray length is
            // shared across bodies through length.
            Fix fraction = radius == 0 ? RayTerrain(from, to, body, ref length)
                : SweepDistance(from, to, new TerrainClearance(body, radius));
            if (fraction >= best) continue;
            best = fraction; hit = body;
            if (anyHit) break;
        }
        V3d position = Numeric.Lerp(from, to, best);
        return new ShotTrace(hit != null, best, position,
            hit == null ? V3d.Up : TerrainNormal(hit, position), 0, hit?.Id ?? 0);
    }
    /// <summary>
    /// Only hit or miss matters here, so the trace stops at its first sight-blocking body.
    /// </summary>
    public bool LineOfSight(V3d from, V3d to) => !TraceTerrain(from, to, 0, true, true).Hit;
    /// <summary>
    /// Open only if the whole sweep succeeds.
    /// </summary>
    public bool EdgeOpen(V3d from, V3d to, MovementProfile profile, bool airborne = false) => SweepBody(from, to, profile, airborne).Open;
    // A padded segment and two endpoint disks form the only closed travel proof.
    internal static V2d[] Polygon(ShapeDefinition s)
    {
        // Convex shapes return their stored vertex array itself, not a copy. Walls become the
        // rectangle around their axis offset by radius on each side, counter-clockwise; boxes
        // become their four rotated corners, also counter-clockwise.
        if (s.Kind == ShapeKind.Convex) return s.Vertices;
        if (s.Kind == ShapeKind.Wall)
        {
            V2d axis = s.End - s.Center; Fix length = axis.Length;
            // Left normal of the axis scaled to radius; a zero-length wall uses (radius, 0).
            V2d side = length > Epsilon ? new V2d(-axis.Z / length * s.Radius, axis.X / length * s.Radius) : new(s.Radius, 0);
            return new[] { s.Center - side, s.End - side, s.End + side, s.Center + side };
        }
        V2d b = new(FixMath.OutwardHalf(s.Size.X), FixMath.OutwardHalf(s.Size.Z));
        return new V2d[] { new(-b.X, -b.Z), new(b.X, -b.Z), new(b.X, b.Z), new(-b.X, b.Z) }.Select(p => s.Center + s.Rotate(p, false)).ToArray();
    }
    /// <summary>
    /// Points up to Epsilon outside the outline count as inside.
    /// </summary>
    public static bool Contains(ShapeDefinition s, V2d p) => FixedGeometry.SignedDistance(s, p) <= Epsilon;
    /// <summary>
    /// Planar bounding box: the disc, the wall segment grown by its radius, or the extremes of the
    /// rotated box corners or convex vertices.
    /// </summary>
    internal static Bounds2d ShapeBounds(ShapeDefinition s)
    {
        if (s.Kind == ShapeKind.Circle) return Bounds2d.Segment(s.Center, s.Center).Grow(s.Radius);
        if (s.Kind == ShapeKind.Wall) return Bounds2d.Segment(s.Center, s.End).Grow(s.Radius);
        V2d[] points = Polygon(s);
        Bounds2d result = Bounds2d.Segment(points[0], points[0]);
        foreach (V2d p in points)
            result = new(FixMath.Min(result.MinX, p.X), FixMath.Min(result.MinZ, p.Z),
                FixMath.Max(result.MaxX, p.X), FixMath.Max(result.MaxZ, p.Z));
        return result;
    }
    /// <summary>
    /// The part of [0, 1] along a→b where the point lies inside the shape grown by radius, or
    /// (2, −1) when it never does. A grown box or polygon adds a capsule around every edge, its
    /// padded rectangle and end discs, which together make the exact Minkowski sum.
    /// </summary>
    internal static (Fix Low, Fix High) ShapeInterval(ShapeDefinition s, V2d a, V2d b, Fix radius = default)
    {
        if (s.Kind == ShapeKind.Circle) return CircleInterval(a, b, s.Center, s.Radius + radius);
        if (s.Kind == ShapeKind.Wall) return CapsuleInterval(s.Center, s.End, s.Radius + radius, a, b);
        V2d[] points = Polygon(s);
        var result = ConvexInterval(points, a, b);
        if (radius > 0)
            for (int i = 0; i < points.Length; i++)
                result = Union(result, CapsuleInterval(points[i], points[(i + 1) % points.Length], radius, a, b));
        return result;
    }
    /// <summary>
    /// Capsule crossing as the union of its padded rectangle and two end discs. Union keeps the
    /// smallest interval covering both, and the empty marker (2, −1) drops out of the min and max,
    /// so (2, −1) with (0.3, 0.5) gives (0.3, 0.5).
    /// </summary>
    private static (Fix Low, Fix High) CapsuleInterval(V2d start, V2d end, Fix radius, V2d a, V2d b) =>
        Union(Union(ConvexInterval(Polygon(new ShapeDefinition { Kind = ShapeKind.Wall, Center = start, End = end, Radius = radius }), a, b),
            CircleInterval(a, b, start, radius)), CircleInterval(a, b, end, radius));
    /// <summary>
    /// The nearest point on the outline, from inside or outside, so its distance to p is
    /// |SignedDistance|. A point on a circle's centre goes out along +X, and one on a wall's axis
    /// out to the wall's side.
    /// </summary>
    private static V2d ClosestBoundary(ShapeDefinition s, V2d p)
    {
        if (s.Kind == ShapeKind.Circle) return PushOut(s.Center, p, s.Radius, new V2d(s.Radius, 0));
        if (s.Kind == ShapeKind.Wall)
            return PushOut(ClosestOnSegment(p, s.Center, s.End), p, s.Radius, Polygon(s)[3] - s.Center);
        V2d[] points = Polygon(s);
        V2d best = points[0];
        Int128 bestDistance = Int128.MaxValue;
        for (int i = 0; i < points.Length; i++)
        {
            V2d candidate = ClosestOnSegment(p, points[i], points[(i + 1) % points.Length]);
            // Exact raw squared distances; strict less-than keeps the earliest edge on ties.
            Int128 distance = FixedGeometry.SquaredRaw(p - candidate);
            if (distance < bestDistance) { best = candidate; bestDistance = distance; }
        }
        return best;
    }
    /// <summary>
    /// center + (p − center)·radius/|p − center|, rounded away from zero as in ProjectOutsideCircle;
    /// center + fallback when p is on the center.
    /// </summary>
    private static V2d PushOut(V2d center, V2d p, Fix radius, V2d fallback)
    {
        V2d delta = p - center;
        long length = checked((long)Fix.IntegerSqrt((UInt128)FixedGeometry.SquaredRaw(delta)));
        if (length == 0) return center + fallback;
        return center + new V2d(new Fix(FixedGeometry.ScaleAwayFromZero(delta.X.Raw, radius.Raw, length)),
            new Fix(FixedGeometry.ScaleAwayFromZero(delta.Z.Raw, radius.Raw, length)));
    }
    /// <summary>
    /// The projection of p on segment a→b, clamped to its ends, in exact raw arithmetic.
    /// </summary>
    private static V2d ClosestOnSegment(V2d p, V2d a, V2d b)
    {
        V2d edge = b - a, delta = p - a;
        Int128 lengthSquared = FixedGeometry.SquaredRaw(edge);
        Int128 projection = (Int128)delta.X.Raw * edge.X.Raw + (Int128)delta.Z.Raw * edge.Z.Raw;
        // A degenerate segment, or a point projecting before a, returns a; one projecting past b
        // returns b.
        if (lengthSquared == 0 || projection <= 0) return a;
        if (projection >= lengthSquared) return b;
        // Integer division truncates the interpolated offset toward zero.
        return a + new V2d(new Fix((long)(edge.X.Raw * projection / lengthSquared)),
            new Fix((long)(edge.Z.Raw * projection / lengthSquared)));
    }
    /// <summary>
    /// Covering interval of two intervals; two empty markers stay empty.
    /// </summary>
    private static (Fix Low, Fix High) Union((Fix Low, Fix High) a, (Fix Low, Fix High) b) =>
        (FixMath.Min(a.Low, b.Low), FixMath.Max(a.High, b.High));
    /// <summary>
    /// Solves |m + t·d|² = r² in raw Int128, with m = a − c and d = b − a. The root is rounded up
    /// and the bounds rounded outward, then clamped to [0, 1]. a (−2, 0), b (2, 0), centre 0 and
    /// radius 1 give d² 16, m·d −8, c 3, discriminant 16, root 4 and the interval 0.25 to 0.75.
    /// </summary>
    private static (Fix Low, Fix High) CircleInterval(V2d a, V2d b, V2d c, Fix r)
    {
        V2d delta = b - a, m = a - c;
        Int128 distanceSquared = FixedGeometry.SquaredRaw(delta);
        Int128 c2 = FixedGeometry.SquaredRaw(m) - FixedGeometry.RadiusSquaredRaw(r);
        // Zero-length segment: inside for all t, or never.
        if (distanceSquared == 0)
            return c2 <= 0 ? (0, 1) : ((Fix)2, (Fix)(-1));
        Int128 b2 = (Int128)m.X.Raw * delta.X.Raw + (Int128)m.Z.Raw * delta.Z.Raw;
        Int128 discriminant = b2 * b2 - distanceSquared * c2;
        if (discriminant < 0) return ((Fix)2, (Fix)(-1));
        Int128 root = (Int128)Fix.IntegerSqrt((UInt128)discriminant);
        if (root * root < discriminant) ++root;
        Fix low = Fix.Max(0, RoundedRatio(-b2 - root, distanceSquared, false));
        Fix high = Fix.Min(1, RoundedRatio(-b2 + root, distanceSquared, true));
        return low <= high ? (low, high) : ((Fix)2, (Fix)(-1));
    }
    /// <summary>
    /// Raw cross product in Int128, positive when b turns counter-clockwise from a in the
    /// orientation the polygons use.
    /// </summary>
    internal static Int128 Cross(V2d a, V2d b) =>
        (Int128)a.X.Raw * b.Z.Raw - (Int128)a.Z.Raw * b.X.Raw;
    /// <summary>
    /// numerator × Scale / denominator as a Fix, with C# truncation corrected: ceiling rounds a
    /// positive remainder up and floor rounds a negative one down. With a positive denominator the
    /// raw quotient of 7 by 2 becomes 4 under ceiling and that of −7 by 2 becomes −4 under floor.
    /// Overflow throws.
    /// </summary>
    internal static Fix RoundedRatio(Int128 numerator, Int128 denominator, bool ceiling)
    {
        numerator = checked(numerator * Fix.Scale);
        Int128 quotient = numerator / denominator, remainder = numerator % denominator;
        if (ceiling && remainder > 0) quotient++;
        if (!ceiling && remainder < 0) quotient--;
        return new(checked((Int64)quotient));
    }
    // Fast ray-convex predicate; open pre-clip already rejects all endpoint-closed contacts.
    private static (Fix Low, Fix High) ConvexInterval(ReadOnlySpan<V2d> points, V2d a, V2d b)
    {
        // Clips [0, 1] by every edge's half-plane; fromDistance is the start's signed side and
        // delta its rate along the segment. Edges parallel within Epsilon keep all or nothing by
        // the start's side, and an empty result is (2, −1).
        Fix low = 0, high = 1;
        for (int i = 0; i < points.Length; i++)
        {
            V2d edge = points[(i + 1) % points.Length] - points[i];
            Fix fromDistance = edge.Cross(a - points[i]), delta = edge.Cross(b - a);
            if (FixMath.Abs(delta) <= Epsilon)
            { if (fromDistance < -Epsilon) return ((Fix)2, (Fix)(-1)); continue; }
            if (delta > 0) low = FixMath.Max(low, -fromDistance / delta);
            else high = FixMath.Min(high, -fromDistance / delta);
            if (low > high) return ((Fix)2, (Fix)(-1));
        }
        return (low, high);
    }
    // Supported grounded support selects one piecewise-linear floor.
    internal V3d GroundPosition(V3d relative) =>
        relative with { Y = HeightAt(relative.XZ) + relative.Y };
    /// <summary>
    /// Turns ground-relative points, whose Y is an offset above the floor, into absolute points.
    /// The unsigned subtraction accepts only LinePreview and the kind valued one above it; any
    /// other kind asking for this throws.
    /// </summary>
    internal GeometryRequest ResolveGroundPoints(GeometryRequest request)
    {
        if (!request.GroundRelativePoints) return request;
        if ((uint)((int)request.Kind - (int)GeometryKind.LinePreview) > 1)
            throw new CombatInputException("Ground-relative points require movement geometry", ResultCode.InvalidInput);
        return request with
        {
            Points = Array.ConvertAll(request.Points, GroundPosition),
            GroundRelativePoints = false
        };
    }
    /// <summary>
    /// Checks the request, then dispatches: Reach answers from the component maps and returns the
    /// goal on success or the start otherwise; line kinds trace terrain; the rest sweep a body with
    /// the chosen profile. Only the first two points are used.
    /// </summary>
    internal GeometryResult EvaluateStaticGeometry(GeometryRequest request)
    {
        CheckLive();
        if (request.Points.Length < 2 || !Enum.IsDefined(request.Kind)) throw new CombatInputException("Invalid geometry request", ResultCode.InvalidInput);
        foreach (V3d point in request.Points)
            if (!Numeric.Finite(point)) throw new CombatInputException("Invalid geometry point", ResultCode.InvalidInput);
        // Unsigned compare also rejects negative profile ids.
        if (unchecked((uint)request.ProfileId) >= _init.Profiles.Length)
            throw new CombatInputException("Missing movement profile", ResultCode.InvalidInput);
        V3d from = request.Points[0], to = request.Points[1];
        if (request.Kind == GeometryKind.Reach)
        {
            // Reach resolves ground-relative points itself.
            ResultCode code = Reach(from, to, request.ProfileId, request.GroundRelativePoints);
            return new GeometryResult(request.RequestId, code, code == ResultCode.Ok, code == ResultCode.Ok ? to : from, Array.Empty<V3d>());
        }
        request = ResolveGroundPoints(request);
        from = request.Points[0]; to = request.Points[1];
        if (request.Kind is GeometryKind.LinePreview or GeometryKind.LineOfSight)
        {
            var trace = TraceShot(from, to, sight: request.Kind == GeometryKind.LineOfSight);
            return new GeometryResult(request.RequestId, trace.Hit ? ResultCode.Blocked : ResultCode.Ok, !trace.Hit,
                trace.Position, new[] { from, trace.Position });
        }
        var result = SweepBody(from, to, _init.Profiles[request.ProfileId]);
        return new GeometryResult(request.RequestId, result.Open ? ResultCode.Ok : ResultCode.Blocked, result.Open, result.Position, new[] { from, result.Position });
    }
    /// <summary>
    /// Advances pending reach work once, then evaluates every request against that same state.
    /// </summary>
    public GeometryResult[] GeometryBatch(GeometryRequest[] requests)
    {
        CheckLive(); AdvanceReachUpdates();
        var results = new GeometryResult[requests.Length];
        // Committed reach and strict reach-all use separate entry points.
        for (int i = 0; i < requests.Length; i++) results[i] = EvaluateStaticGeometry(requests[i]);
        return results;
    }
    /// <summary>
    /// Accepts only Reach requests; a wrong kind throws and results already computed are discarded.
    /// </summary>
    public GeometryResult[] ReachBatch(GeometryRequest[] requests)
    {
        CheckLive(); AdvanceReachUpdates();
        var results = new GeometryResult[requests.Length];
        for (int i = 0; i < requests.Length; i++)
        {
            if (requests[i].Kind != GeometryKind.Reach) throw new CombatInputException("Reach batch kind", ResultCode.InvalidInput);
            results[i] = EvaluateStaticGeometry(requests[i]);
        }
        return results;
    }

    private void CheckLive() { if (_disposed) throw new ObjectDisposedException(nameof(CombatGeometry)); }
    /// <summary>
    /// Stops any in-flight refresh and drops large buffers; later calls that check liveness throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose() { _reachWork?.Dispose(); _reachWork = null; _disposed = true; _terrainViews = Array.Empty<TerrainView>(); _distance = Array.Empty<Fix>(); _index.Clear(); _regionIndex.Clear(); _bodies.Clear(); Array.Clear(_speedCells); Array.Clear(_speedStates); _components.Clear(); _profileComponents.Clear(); _airDistance = Array.Empty<Fix>(); _floor = Array.Empty<Fix>(); }

    /// <summary>
    /// Recomputes the minimum air altitude (the default when no flight or hover profile exists) and
    /// the merged planning profile of each class.
    /// </summary>
    private void PreparePlanningProfiles()
    {
        _minimumAirAltitude = Fix.MaxValue;
        foreach (var profile in _init.Profiles)
            if (AirGrid(profile)) _minimumAirAltitude = FixMath.Min(_minimumAirAltitude, profile.Altitude);
        if (_minimumAirAltitude == Fix.MaxValue) _minimumAirAltitude = new Fix(157286);
        _groundPlan = PlanningProfile(LocomotionKind.Ground);
        _spiderPlan = PlanningProfile(LocomotionKind.Spider);
        _airPlan = PlanningProfile(LocomotionKind.Flight);
    }
    /// <summary>
    /// Merges every profile of one class (spiders; air, meaning flight or hover; ground, meaning
    /// the rest) into the most demanding one: tallest height, lowest slope limit, highest altitude,
    /// lowest climb height and largest climb clearance, so slopes 0.5 and 0.8 give 0.5. Other
    /// fields come from the first match; radius, speed and climb speed are then fixed.
    /// </summary>
    private MovementProfile PlanningProfile(LocomotionKind kind)
    {
        MovementProfile result = null;
        foreach (var profile in _init.Profiles)
        {
            // Parsed as (kind == Spider) != (profile is a spider): a profile passes only when both
            // class flags agree.
            if (kind == LocomotionKind.Spider != (profile.Kind == LocomotionKind.Spider) ||
                kind == LocomotionKind.Flight != AirGrid(profile)) continue;
            result = result == null ? profile : result with
            {
                Height = FixMath.Max(result.Height, profile.Height),
                MaxSlope = FixMath.Min(result.MaxSlope, profile.MaxSlope),
                Altitude = FixMath.Max(result.Altitude, profile.Altitude),
                ClimbHeight = FixMath.Min(result.ClimbHeight, profile.ClimbHeight),
                ClimbClearance = FixMath.Max(result.ClimbClearance, profile.ClimbClearance)
            };
        }
        return (result ?? new()) with { Kind = kind, Radius = new Fix(19661), Speed = 1, ClimbSpeed = 1 };
    }
    // Static bake: distances, endpoint heights, and support-body ownership.
    private void BuildNavigationGrid()
    {
        // Nav cells sit at half-unit points inside the bounds, from ceil(min × 2) to floor(max ×
        // 2); bounds 0 to 10 on X give columns 0 to 20, 21 in all.
        _navMinX = (int)FixMath.Ceiling(Bounds.MinX * 2);
        _navMinZ = (int)FixMath.Ceiling(Bounds.MinZ * 2);
        _navWidth = (int)FixMath.Floor(Bounds.MaxX * 2) - _navMinX + 1;
        _navHeight = (int)FixMath.Floor(Bounds.MaxZ * 2) - _navMinZ + 1;
        // Checked, so an oversized grid throws rather than wraps; then capped by MaxCells.
        _navCount = checked(_navWidth * _navHeight);
        if (_navCount > _init.MaxCells) throw new CombatInputException("Navigation grid exceeds limit", ResultCode.InvalidInput);
        _navFloor = new Fix[_navCount]; _navTop = new Fix[_navCount];
        _navSupport = new long[_navCount]; _navClearance = new Fix[_navCount];
        _navTopClearance = new Fix[_navCount];
        _navAirClearance = new Fix[_navCount]; _navSlope = new Fix[_navCount];
        _navCeiling = new Fix[_navCount * 4];
        _navTopRoom = new Fix[_navCount];
        _navNeighbors = new int[_navCount * 8];
        // Neighbour table built once so searches avoid division.
        for (int z = 0; z < _navHeight; z++)
            for (int x = 0; x < _navWidth; x++)
            {
                int index = z * _navWidth + x;
                for (int direction = 0; direction < NavDirections.Length; direction++)
                    _navNeighbors[index * 8 + direction] = NavOffset(index,
                        NavDirections[direction].X, NavDirections[direction].Z);
            }
        // Planning profiles must exist before baking, since BakeCells reads the air and spider
        // plans.
        PreparePlanningProfiles();
        // Nodes span two layers: floor nodes at the cell index and climb-top nodes at index +
        // _navCount.
        int nodeLimit = checked(_navCount * 2);
        _searchStamp = new int[nodeLimit]; _closedStamp = new int[nodeLimit];
        _parent = new int[nodeLimit]; _heap = new int[nodeLimit]; _openStamp = new int[nodeLimit];
        _sectorAllowed = new int[nodeLimit];
        _heapAt = new int[nodeLimit];
        _pathNodes = new int[nodeLimit];
        _cost = new Fix[nodeLimit]; _priority = new Fix[nodeLimit];
        _path.EnsureCapacity(ReachChunksPerAdvance);
        _pathView.Reserve(ReachChunksPerAdvance);
        // Bootstrap the complete clearance field once; later edits are local.
        BakeNavigation(Bounds);
    }
    /// <summary>
    /// Absolute half-unit coordinates to a cell index, or −1 outside; the unsigned compare also
    /// catches negatives.
    /// </summary>
    private int NavIndex(int x, int z)
    {
        x -= _navMinX; z -= _navMinZ;
        return unchecked((uint)x) < _navWidth && unchecked((uint)z) < _navHeight ? z * _navWidth + x : -1;
    }
    // Direction-only offsets skip coordinate division and validation.
    private int NavOffset(int index, int dx, int dz) =>
        NavIndex(_navMinX + index % _navWidth + dx, _navMinZ + index / _navWidth + dz);
    /// <summary>
    /// Cell index back to world coordinates: integer position times one half.
    /// </summary>
    private V2d NavPlanar(int index) => new((index % _navWidth + _navMinX) * Fix.Half, (index / _navWidth + _navMinZ) * Fix.Half);
    // Human flight and hover-drone clearance; ground uses certified body height.
    private bool AirGrid(MovementProfile p) => p.Kind is LocomotionKind.Flight or LocomotionKind.Hover;
    /// <summary>
    /// World point of a node: a climb-top node stands at its support top plus ClimbClearance, a
    /// floor node at the baked floor; air profiles add their altitude.
    /// </summary>
    private V3d NavPoint(int node, MovementProfile p)
    {
        int planar = node % _navCount;
        V2d xz = NavPlanar(planar);
        Fix y = node >= _navCount ? _navTop[planar] + p.ClimbClearance : _navFloor[planar];
        if (AirGrid(p)) y += p.Altitude;
        return new V3d(xz.X, y, xz.Z);
    }
    /// <summary>
    /// First tier not smaller than the radius; larger radii use tier 3.
    /// </summary>
    private static int RadiusIndex(Fix radius) =>
        radius <= NavRadii[0] ? 0 : radius <= NavRadii[1] ? 1 : radius <= NavRadii[2] ? 2 : 3;
    // Full clearance recomputation after bootstrap or terrain mutation.
    public long NavigationBakeCount { get; private set; }
    /// <summary>
    /// Counts the bake and recomputes clearances, supports and walking edges in the area.
    /// </summary>
    private void BakeNavigation(Bounds2d bounds)
    {
        PreparationCounters.Increment(PreparationCounters.Kind.NavigationBake);
        NavigationBakeCount++;
        BakeCells(bounds, true);
    }
    /// <summary>
    /// Counts the bake and recomputes only profile-dependent values; terrain-derived values stay.
    /// </summary>
    private void BakeProfileNavigation(Bounds2d bounds)
    {
        PreparationCounters.Increment(PreparationCounters.Kind.ProfileNavigationPreparation);
        BakeCells(bounds, false);
    }
    /// <summary>
    /// Fills per-cell navigation values in 4 × 4 blocks, querying nearby bodies once per block
    /// within FieldRange. Floors, slopes and ceilings depend only on regions and are written on the
    /// first terrain bake alone; supports, tops and ground clearance only when terrain changed;
    /// aerial clearance and top room every time, as they also depend on planning profiles.
    /// </summary>
    private void BakeCells(Bounds2d bounds, bool terrainChanged)
    {
        int minX = FixMath.Max(_navMinX, (int)FixMath.Floor(bounds.MinX * 2));
        int maxX = FixMath.Min(_navMinX + _navWidth - 1, (int)FixMath.Ceiling(bounds.MaxX * 2));
        int minZ = FixMath.Max(_navMinZ, (int)FixMath.Floor(bounds.MinZ * 2));
        int maxZ = FixMath.Min(_navMinZ + _navHeight - 1, (int)FixMath.Ceiling(bounds.MaxZ * 2));
        // True only before the walking tables exist, i.e. on the first terrain bake.
        bool floorChanged = terrainChanged && _walkRoom.Length == 0;
        // Body ids fit on the stack up to 256; beyond that a shared-pool array is rented and
        // returned in finally.
        long[] scratch = null;
        // This buffer holds terrain body ids from _index, not region ids.
        Span<long> bodyIds = _index.Count <= 256 ? stackalloc long[_index.Count]
            : scratch = ArrayPool<long>.Shared.Rent(_index.Count);
        try
        {
        for (int blockZ = minZ; blockZ <= maxZ; blockZ += 4)
            for (int blockX = minX; blockX <= maxX; blockX += 4)
            {
                int lastX = FixMath.Min(maxX, blockX + 3), lastZ = FixMath.Min(maxZ, blockZ + 3);
                // One index query per block, grown by FieldRange so every body that can cap a
                // cell's clearance is included.
                int nearby = _index.Query(new Bounds2d(blockX * Fix.Half, blockZ * Fix.Half,
                    lastX * Fix.Half, lastZ * Fix.Half).Grow(FieldRange), bodyIds);
        for (int z = blockZ; z <= lastZ; z++)
            for (int x = blockX; x <= lastX; x++)
        {
            int index = NavIndex(x, z);
            V2d xz = NavPlanar(index);
            // Ground clearance is the bilinear field at the cell point.
            if (terrainChanged) _navClearance[index] = SampleField(_distance, xz);
            if (floorChanged)
            {
                _navFloor[index] = GridHeight(xz);
                var normal = SurfaceUp(xz);
                _navSlope[index] = FixMath.Sqrt(normal.X * normal.X + normal.Z * normal.Z) /
                    FixMath.Max(normal.Y, Epsilon);
                // Each radius tier starts at the global ceiling and is lowered by regions within
                // that tier's radius.
                for (int tier = 0; tier < 4; tier++) _navCeiling[tier * _navCount + index] = _init.Ceiling;
                foreach (var region in _ceilingRegions)
                {
                    Fix cellDistance = FixedGeometry.SignedDistance(region.Shape, xz);
                    for (int tier = 0; tier < 4; tier++) if (cellDistance <= NavRadii[tier]) _navCeiling[tier * _navCount + index] = FixMath.Min(_navCeiling[tier * _navCount + index], region.Ceiling);
                }
            }
            // Supports are recomputed from scratch when terrain changed.
            if (terrainChanged) { _navTop[index] = 0; _navSupport[index] = 0; _navTopClearance[index] = 0; }
            // Aerial clearance starts at FieldRange, capped by the distance to the bounds.
            Fix aerialClearance = FixMath.Min(FieldRange, BoundClearance(xz));
            Fix floor = _navFloor[index];
            for (int terrain = 0; terrain < nearby; terrain++)
            {
                var body = _bodies[bodyIds[terrain]];
                if (!body.Active || body.Hp <= 0) continue;
                Fix distance = FixedGeometry.SignedDistance(body.Shape, xz);
                Fix top = body.Shape.BaseHeight + body.Shape.Height;
                // An air blocker is a boundary, or a blocking body whose top reaches the floor
                // plus the minimum air altitude and whose base lies below the air plan's body top.
                if ((body.BlocksMovement || body.SolidBoundary) && (body.SolidBoundary ||
                    top >= floor + _minimumAirAltitude &&
                    body.Shape.BaseHeight < floor + _airPlan.Altitude + _airPlan.Height))
                    aerialClearance = FixMath.Min(aerialClearance, distance);
                // Only climbable non-boundary boxes containing the cell become supports; the
                // highest quantised top wins, and its depth inside the outline is kept as top
                // clearance.
                if (terrainChanged && body.Climbable && !body.SolidBoundary &&
                    body.Shape.Kind == ShapeKind.Box && distance <= 0)
                {
                    // Quantised the same way as _floor.
                    Fix topCandidate = FixMath.Round(top * 4) * new Fix(16384);
                    if (_navSupport[index] == 0 || topCandidate > _navTop[index])
                    {
                        _navTop[index] = topCandidate; _navSupport[index] = body.Id;
                        _navTopClearance[index] = -distance;
                    }
                }
            }
            _navAirClearance[index] = aerialClearance;
            // Precompute all static roof capacities for remote elevated visibility.
            _navTopRoom[index] = FixMath.Min(FieldRange, BoundClearance(xz));
            // Cells without support keep top room at the bounds cap.
            if (_navSupport[index] == 0) continue;
            for (int terrain = 0; terrain < nearby; terrain++)
            {
                var other = _bodies[bodyIds[terrain]];
                if (other.Id == _navSupport[index] || !other.Active || other.Hp <= 0 || !other.BlocksMovement && !other.SolidBoundary) continue;
                // Other blockers count when they overlap a spider standing on this top: its span
                // from top + ClimbClearance up by Height against the blocker's base up to its top
                // plus a margin. Boundaries always count.
                if (!other.SolidBoundary &&
                    (_navTop[index] + _spiderPlan.ClimbClearance >= other.Shape.BaseHeight + other.Shape.Height + new Fix(655) ||
                    _navTop[index] + _spiderPlan.ClimbClearance + _spiderPlan.Height <= other.Shape.BaseHeight)) continue;
                _navTopRoom[index] = FixMath.Min(_navTopRoom[index],
                    FixedGeometry.SignedDistance(other.Shape, xz));
            }
        }
            }
        }
        finally { if (scratch != null) ArrayPool<long>.Shared.Return(scratch); }
        // Walking edges depend on terrain room, so they follow every terrain bake.
        if (terrainChanged) BakeWalkingEdges(bounds);
    }
    /// <summary>
    /// Static openness of a node for a profile, from baked tables only. Climb-top nodes are open
    /// only to spiders with a support, room of at least the radius and head room over the top;
    /// floor nodes need field clearance (aerial for air profiles), an acceptable slope unless
    /// spider or air, and head room under the tier ceiling.
    /// </summary>
    private bool NavOpen(int node, MovementProfile p)
    {
        if (node < 0) return false;
        int planar = node % _navCount;
        Fix ceiling = _navCeiling[RadiusIndex(p.Radius) * _navCount + planar];
        if (node >= _navCount)
            return p.Kind == LocomotionKind.Spider && _navSupport[planar] != 0 && FixMath.Min(
                _navTopClearance[planar], _navTopRoom[planar]) + Epsilon >= p.Radius &&
                _navTop[planar] + p.ClimbClearance + CombatAbi.TorsoHeight + p.Height * Fix.Half <= ceiling;
        bool aerial = AirGrid(p);
        return (aerial ? _navAirClearance[planar] : _navClearance[planar]) + Epsilon >= p.Radius &&
            (aerial || p.Kind == LocomotionKind.Spider || _navSlope[planar] <= p.MaxSlope + Epsilon) &&
            _navFloor[planar] + (aerial ? p.Altitude : 0) + CombatAbi.TorsoHeight + p.Height * Fix.Half <= ceiling;
    }
    /// <summary>
    /// NavOpen memoised per search in _openStamp as ±_searchId.
    /// </summary>
    private bool SearchNodeOpen(int node, MovementProfile p)
    {
        if (node < 0) return false;
        int state = _openStamp[node];
        if (state == _searchId) return true;
        if (state == -_searchId) return false;
        bool open = NavOpen(node, p);
        _openStamp[node] = open ? _searchId : -_searchId;
        return open;
    }
    /// <summary>
    /// Derives the slot from the cell offset; non-adjacent cells give −1, which only air profiles
    /// and moves from climb-top nodes accept.
    /// </summary>
    private bool NavStep(int from, int to, MovementProfile p)
    {
        int fromCell = from % _navCount, toCell = to % _navCount;
        return NavStep(from, to, DirectionSlot(toCell % _navWidth - fromCell % _navWidth,
            toCell / _navWidth - fromCell / _navWidth), p);
    }
    /// <summary>
    /// Edge test: the target must be open. Moves from a climb-top node must stay on that layer and
    /// support with tops within a fixed height difference; air profiles pass; ground edges need
    /// baked room (region and terrain minimum) of at least the radius and, unless spider, slope
    /// within MaxSlope.
    /// </summary>
    private bool NavStep(int from, int to, int slot, MovementProfile p, bool searching = false)
    {
        if (!(searching ? SearchNodeOpen(to, p) : NavOpen(to, p))) return false;
        int fromCell = from % _navCount, toCell = to % _navCount;
        if (from >= _navCount)
            return to >= _navCount && _navSupport[fromCell] == _navSupport[toCell] &&
                FixMath.Abs(_navTop[fromCell] - _navTop[toCell]) <= new Fix(16384);
        if (AirGrid(p)) return true;
        return slot >= 0 && FixMath.Min(_walkRoom[fromCell * 8 + slot],
            _walkTerrainRoom[fromCell * 8 + slot]) + Epsilon >= p.Radius &&
            (p.Kind == LocomotionKind.Spider || _walkSlope[fromCell * 8 + slot] <= p.MaxSlope + Epsilon);
    }
    // Shared by shortest travel and reach; climb nodes are the additional slots.
    private int NavNeighbor(int node, int slot, MovementProfile p, bool searching = false)
    {
        // Slots 0 to 7 step within the node's layer; slots 8 to 11 are climbs, for spiders only,
        // read from the tier's climb table.
        int planar = node % _navCount, layer = node / _navCount;
        if (slot >= 8)
        {
            if (p.Kind != LocomotionKind.Spider) return -1;
            int climb = _climbCells[RadiusIndex(p.Radius)][node * 4 + slot - 8];
            if (climb < 0 || !(searching ? SearchNodeOpen(climb, p) : NavOpen(climb, p))) return -1;
            // Rise is measured from the floor end to the top end whichever way the climb goes, and
            // must stay within the fixed cap and the profile's ClimbHeight.
            int lowFloor = layer == 0 ? planar : climb;
            int highFloor = layer == 0 ? climb - _navCount : planar;
            return _navTop[highFloor] - _navFloor[lowFloor] <=
                FixMath.Min(new Fix(249037), p.ClimbHeight) + Epsilon ? climb : -1;
        }
        int step = _navNeighbors[planar * 8 + slot];
        if (step < 0) return -1;
        step += layer * _navCount;
        if (!NavStep(node, step, slot, p, searching)) return -1;
        // Diagonals also need both orthogonal neighbours reachable from the node and both able to
        // reach the target, so no corner is cut; for slot 4 (+1, +1) these are slots 0 and 1.
        if (slot >= 4)
        {
            var side = NavDirections[slot];
            int first = side.X > 0 ? 0 : 2, second = side.Z > 0 ? 1 : 3;
            int firstCell = _navNeighbors[planar * 8 + first];
            int secondCell = _navNeighbors[planar * 8 + second];
            if (firstCell < 0 || secondCell < 0 ||
                !NavStep(node, firstCell + layer * _navCount, first, p, searching) ||
                !NavStep(node, secondCell + layer * _navCount, second, p, searching) ||
                !NavStep(firstCell + layer * _navCount, step, second, p, searching) ||
                !NavStep(secondCell + layer * _navCount, step, first, p, searching)) return -1;
        }
        return step;
    }
    /// <summary>
    /// Builds climb links for every tier a spider profile uses, or only onlyTier. Each floor cell
    /// looks outward along the four axes for the first cell with a climbable top within the rise
    /// limits whose body starts near the floor; the crossing on the outline, pushed out by radius
    /// plus a margin, must be walkable to, climbable and lead onto the top node. Links go floor→top
    /// and, unless a nearer floor holds it, top→floor.
    /// </summary>
    private void BakeClimbs(Bounds2d bounds, int onlyTier = -1)
    {
        bool climbs = false;
        foreach (var profile in _init.Profiles)
            if (profile.Kind == LocomotionKind.Spider) { climbs = true; break; }
        // Without spider profiles there are no climbs at all.
        if (!climbs) return;
        int minX = FixMath.Max(_navMinX, (int)FixMath.Floor(bounds.MinX * 2));
        int maxX = FixMath.Min(_navMinX + _navWidth - 1, (int)FixMath.Ceiling(bounds.MaxX * 2));
        int minZ = FixMath.Max(_navMinZ, (int)FixMath.Floor(bounds.MinZ * 2));
        int maxZ = FixMath.Min(_navMinZ + _navHeight - 1, (int)FixMath.Ceiling(bounds.MaxZ * 2));
        for (int tier = 0; tier < 4; tier++)
        {
            if (onlyTier >= 0 && tier != onlyTier) continue;
            bool used = false;
            foreach (var candidate in _init.Profiles)
                if (candidate.Kind == LocomotionKind.Spider && RadiusIndex(candidate.Radius) == tier) { used = true; break; }
            if (!used) continue;
            if (_climbCells[tier] == null)
            {
                _climbCells[tier] = new int[_navCount * 8];
                Array.Fill(_climbCells[tier], -1);
            }
            // A proven empty column is distinct from an unrebaked column.
            _climbTierPrepared[tier] = true;
            // The merged spider plan at the tier radius stands for every spider in the tier.
            var profile = _spiderPlan with { Radius = NavRadii[tier] };
            var climbCells = _climbCells[tier];
            // Clears both layers' entries in the area before re-proposing them.
            for (int layer = 0; layer < 2; layer++)
                for (int z = minZ; z <= maxZ; z++)
                    for (int x = minX; x <= maxX; x++)
                        Array.Fill(climbCells, -1, (NavIndex(x, z) + layer * _navCount) * 4, 4);
            // Only the floor layer proposes climb transitions. Source->destination
            // is one atomic edge class; ceiling layers only support exploration.
            for (int layer = 0; layer < 1; layer++)
                for (int z = minZ; z <= maxZ; z++)
                    for (int x = minX; x <= maxX; x++)
                {
                    int planar = NavIndex(x, z), layered = planar + layer * _navCount;
                    for (int direction = 0; direction < 4; direction++)
                    {
                        climbCells[layered * 4 + direction] = -1;
                        if (!NavOpen(layered, profile)) continue;
                        var directionOffset = NavDirections[direction];
                        // Search reach in cells is (2r + 1) × 2, e.g. 4 cells for radius 0.5.
                        int maximumClimbDistance = (int)FixMath.Ceiling(
                            (profile.Radius * 2 + 1) * 2);
                        for (int step = 1; step <= maximumClimbDistance; step++)
                        {
                            int routed = NavOffset(planar,
                                directionOffset.X * step, directionOffset.Z * step);
                            if (routed < 0) break; // Stop at the routed-map boundary.
                            int floor = layer == 1 ? routed : planar, top = layer == 1 ? planar : routed;
                            if (_navSupport[top] == 0 || !NavOpen(floor, profile) ||
                                !NavOpen(top + _navCount, profile)) continue;
                            var body = _bodies[_navSupport[top]];
                            Fix rise = _navTop[top] - _navFloor[floor];
                            // Rises no higher than a fixed minimum are not climbs, higher ones
                            // must respect the cap and ClimbHeight, and bodies floating above the
                            // floor are skipped.
                            if (rise <= new Fix(16384) || rise > FixMath.Min(new Fix(249037), profile.ClimbHeight) + Epsilon ||
                                body.Shape.BaseHeight > _navFloor[floor] + new Fix(16384)) continue;
                            V2d floorXZ = NavPlanar(floor), topXZ = NavPlanar(top);
                            var crossing = ShapeInterval(body.Shape, floorXZ, topXZ, 0);
                            // The crossing must lie strictly inside the segment: floor cell
                            // outside the body, top cell inside.
                            if (crossing.Low <= 0 || crossing.Low >= 1) continue;
                            V2d crossXZ = floorXZ + (topXZ - floorXZ) * crossing.Low;
                            // Planar normal only: 15-degree banks do not make faces climbable.
                            V2d outward = ShapeNormal(body.Shape, new(crossXZ.X,
                                _navFloor[floor] + rise * Fix.Half, crossXZ.Z)).XZ;
                            // Foot position just outside the face, by radius plus a small margin.
                            var offset = crossXZ + outward * (profile.Radius + new Fix(655));
                            var floorPoint = new V3d(offset.X, _navFloor[floor], offset.Z);
                            var topPoint = new V3d(offset.X, _navTop[top] + profile.ClimbClearance, offset.Z);
                            // Walk to the foot, climb the face, then step onto the top node; the
                            // support body is excused from clearance.
                            if (!StraightOpen(NavPoint(floor, profile), floorPoint, profile) ||
                                !ClimbSpanOpen(floorPoint, topPoint, profile, body.Id) ||
                                !ClimbSpanOpen(topPoint, NavPoint(top + _navCount, profile), profile, body.Id)) continue;
                            climbCells[layered * 4 + direction] = top + _navCount;
                            // Reverse link from the top back down in the opposite direction slot;
                            // the nearer floor wins.
                            int opposite = (top + _navCount) * 4 + (direction + 2) % 4;
                            int existing = climbCells[opposite];
                            if (existing < 0 || (NavPlanar(existing) - topXZ).LengthSquared > (floorXZ - topXZ).LengthSquared)
                                climbCells[opposite] = floor;
                            // Only the first valid climb per direction is kept.
                            break;
                        }
                    }
                }
        }
    }
    /// <summary>
    /// Tests a straight span a→b that may move vertically: both ends within bounds; no boundary,
    /// and no blocker other than the support, whose grown outline the path crosses while the body's
    /// Y range there overlaps it; region ceilings along each crossing, and the global ceiling at
    /// the higher end.
    /// </summary>
    private bool ClimbSpanOpen(V3d a, V3d b, MovementProfile p, long support)
    {
        if (!WithinBounds(a.XZ, p.Radius) || !WithinBounds(b.XZ, p.Radius)) return false;
        using var terrain = TerrainNear(Bounds2d.Segment(a.XZ, b.XZ).Grow(p.Radius));
        foreach (var body in terrain)
        {
            if (body.Id == support || !body.BlocksMovement && !body.SolidBoundary) continue;
            var interval = ShapeInterval(body.Shape, a.XZ, b.XZ, p.Radius);
            if (interval.Low > interval.High) continue;
            Fix start = a.Y + (b.Y - a.Y) * interval.Low;
            Fix end = a.Y + (b.Y - a.Y) * interval.High;
            if (body.SolidBoundary ||
                FixMath.Min(start, end) < body.Shape.BaseHeight + body.Shape.Height + new Fix(655) &&
                FixMath.Max(start, end) + p.Height > body.Shape.BaseHeight) return false;
        }
        foreach (var region in _init.Regions)
        {
            var interval = ShapeInterval(region.Shape, a.XZ, b.XZ, p.Radius);
            if (interval.Low <= interval.High &&
                FixMath.Max(a.Y + (b.Y - a.Y) * interval.Low,
                    a.Y + (b.Y - a.Y) * interval.High) +
                CombatAbi.TorsoHeight + p.Height * Fix.Half > region.Ceiling)
                return false;
        }
        return FixMath.Max(a.Y, b.Y) + CombatAbi.TorsoHeight + p.Height * Fix.Half <= _init.Ceiling;
    }
    /// <summary>
    /// Stricter than NavOpen: the cell's clearance, also capped by boundary room for non-air floor
    /// nodes, must exceed the radius by LineCellRadius.
    /// </summary>
    private bool LineCellOpen(int node, MovementProfile p)
    {
        if (!NavOpen(node, p)) return false;
        int planar = node % _navCount;
        Fix clearance = node >= _navCount
            ? FixMath.Min(_navTopClearance[planar], _navTopRoom[planar])
            : AirGrid(p) ? _navAirClearance[planar] : _navClearance[planar];
        if (node < _navCount && !AirGrid(p))
            clearance = FixMath.Min(clearance, _groundBoundaryRoom[planar]);
        return clearance + Epsilon >= p.Radius + LineCellRadius;
    }
    /// <summary>
    /// Walks the half-unit cells a straight segment passes through, in DDA order: a point's cell is
    /// its nearest nav point, floor(2x + 1/2). nextX and nextZ are segment parameters of the next X
    /// and Z boundary, stepped by oneX and oneZ. Crossings within Fix.Epsilon of each other move
    /// diagonally and require both side cells. With a support every cell must lie on that support's
    /// climb-top layer.
    /// </summary>
    internal bool GridLineOpen(V3d from, V3d to, MovementProfile p, long support = 0)
    {
        int layer = support == 0 ? 0 : 1;
        int x = (int)FixMath.Floor(from.X * 2 + Fix.Half), z = (int)FixMath.Floor(from.Z * 2 + Fix.Half);
        int endX = (int)FixMath.Floor(to.X * 2 + Fix.Half), endZ = (int)FixMath.Floor(to.Z * 2 + Fix.Half);
        Fix dx = (to.X - from.X) * 2, dz = (to.Z - from.Z) * 2;
        int stepX = FixMath.Sign(dx), stepZ = FixMath.Sign(dz);
        Fix nextX = stepX == 0 ? Fix.Zero : (x + stepX * Fix.Half - from.X * 2) / dx;
        Fix nextZ = stepZ == 0 ? Fix.Zero : (z + stepZ * Fix.Half - from.Z * 2) / dz;
        Fix oneX = stepX == 0 ? Fix.Zero : 1 / FixMath.Abs(dx), oneZ = stepZ == 0 ? Fix.Zero : 1 / FixMath.Abs(dz);
        int currentCell = NavIndex(x, z);
        int current = currentCell < 0 ? -1 : currentCell + layer * _navCount;
        if (!LineCellOpen(current, p) || support != 0 && _navSupport[currentCell] != support) return false;
        while (x != endX || z != endZ)
        {
            // Both flags true means the segment passes through a corner.
            bool moveX = stepX != 0 && (stepZ == 0 || nextX <= nextZ + Fix.Epsilon);
            bool moveZ = stepZ != 0 && (stepX == 0 || nextZ <= nextX + Fix.Epsilon);
            int targetCell = NavIndex(x + (moveX ? stepX : 0), z + (moveZ ? stepZ : 0));
            if (targetCell < 0) return false;
            int target = targetCell + layer * _navCount;
            if (moveX && moveZ)
            {
                int a = NavIndex(x + stepX, z), b = NavIndex(x, z + stepZ);
                if (a < 0 || b < 0 || !LineCellOpen(a + layer * _navCount, p) ||
                    !LineCellOpen(b + layer * _navCount, p) ||
                    !NavStep(current, a + layer * _navCount, p) ||
                    !NavStep(current, b + layer * _navCount, p) ||
                    !NavStep(a + layer * _navCount, target, p) ||
                    !NavStep(b + layer * _navCount, target, p)) return false;
            }
            if (!LineCellOpen(target, p) || !NavStep(current, target, p) ||
                support != 0 && _navSupport[targetCell] != support) return false;
            current = target;
            if (moveX) { x += stepX; nextX += oneX; }
            if (moveZ) { z += stepZ; nextZ += oneZ; }
        }
        return true;
    }
    /// <summary>
    /// Support id under a point: nearest nav cell, Y within half a unit of the top, and the point
    /// inside the body outline; 0 otherwise.
    /// </summary>
    internal long SupportAt(V3d point)
    {
        int cell = NavIndex((int)FixMath.Round(point.X * 2), (int)FixMath.Round(point.Z * 2));
        if (cell < 0 || _navSupport[cell] == 0 || FixMath.Abs(point.Y - _navTop[cell]) > Fix.Half)
            return 0;
        var support = _bodies[_navSupport[cell]];
        return Contains(support.Shape, point.XZ) ? support.Id : 0;
    }
    /// <summary>
    /// Where a profile settles at a point: spiders at least their radius inside a climbable top,
    /// and within the climb cap above the floor, stand on the top plus ClimbClearance; everything
    /// else stands on the floor.
    /// </summary>
    internal V3d MovementDestination(V3d point, MovementProfile p)
    {
        Fix floorY = HeightAt(point.XZ);
        if (p.Kind == LocomotionKind.Spider)
        {
            int cell = NavIndex((int)FixMath.Round(point.X * 2),
                (int)FixMath.Round(point.Z * 2));
            if (cell >= 0 && _navSupport[cell] != 0 &&
                _navTop[cell] - floorY <= FixMath.Min(new Fix(249037), p.ClimbHeight) &&
                FixedGeometry.SignedDistance(_bodies[_navSupport[cell]].Shape, point.XZ)
                    <= -p.Radius)
                return point with { Y = _navTop[cell] + p.ClimbClearance };
        }
        return point with { Y = floorY };
    }
    /// <summary>
    /// Nearest open node within a 5 × 5 window of the point's cell, on both layers for spiders and,
    /// with components, only labelled nodes. Ties keep the lower node, climb-top nodes must be near
    /// the point's height, and the node must be reachable in a straight line; −1 when none.
    /// </summary>
    private int EndpointNode(V3d point, MovementProfile p, Components components = null)
    {
        int cellX = (int)FixMath.Round(point.X * 2), cellZ = (int)FixMath.Round(point.Z * 2);
        int result = -1; Fix best = Fix.MaxValue;
        for (int layer = 0; layer < (p.Kind == LocomotionKind.Spider ? 2 : 1); layer++)
            for (int ring = 0; ring <= 2; ring++)
            for (int dz = -2; dz <= 2; dz++)
                for (int dx = -2; dx <= 2; dx++)
            {
                // Rings visit the window from the centre outward; each pass tries only its ring's
                // border cells.
                if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                int cell = NavIndex(cellX + dx, cellZ + dz); if (cell < 0) continue;
                int node = cell + layer * _navCount;
                if (!NavOpen(node, p) || components != null && components.Label[node] < 0) continue;
                V3d destination = NavPoint(node, p);
                Fix distance = (destination - point).LengthSquared;
                if (distance > best || distance == best && node >= result) continue;
                // Prefer the selected height only when the same endpoint supports both layers.
                if (layer == 1 && Fix.Abs(destination.Y - point.Y) > new Fix(19661)) continue;
                if (!StraightOpen(point, destination, p, AirGrid(p) || layer == 1,
                        layer == 1 ? _navSupport[cell] : 0)) continue;
                result = node; best = distance;
            }
        return result;
    }
    /// <summary>
    /// Planar octile distance; Y is ignored.
    /// </summary>
    private static Fix Octile(V3d a, V3d b)
    {
        Fix dx = FixMath.Abs(a.X - b.X), dz = FixMath.Abs(a.Z - b.Z);
        return FixMath.Max(dx, dz) + OctileDiagonalExtra * FixMath.Min(dx, dz);
    }
    /// <summary>
    /// Lower priority first; ties prefer the larger cost, then the lower node index, so ordering is
    /// deterministic.
    /// </summary>
    private bool HeapLess(int a, int b) =>
        _priority[a] < _priority[b] || _priority[a] == _priority[b] &&
        (_cost[a] > _cost[b] || _cost[a] == _cost[b] && a < b);
    /// <summary>
    /// Inserts a node whose _heapAt is −1, or decreases the key of one already in the heap, by
    /// sifting up.
    /// </summary>
    private void HeapPut(int node)
    {
        int slot = _heapAt[node];
        if (slot < 0) { slot = _heapCount++; _heap[slot] = node; }
        for (int parent; slot > 0; slot = parent)
        {
            parent = (slot - 1) / 2;
            int value = _heap[parent];
            if (!HeapLess(node, value)) break;
            _heap[slot] = value; _heapAt[value] = slot;
        }
        _heap[slot] = node;
        _heapAt[node] = slot;
    }
    /// <summary>
    /// Pops the root, moves the last entry to the top and sifts it down; the popped node's slot
    /// becomes −1.
    /// </summary>
    private int HeapTake()
    {
        int result = _heap[0], value = _heap[--_heapCount];
        _heapAt[result] = -1;
        if (_heapCount == 0) return result;
        int parent = 0;
        for (int child; parent * 2 + 1 < _heapCount; parent = child)
        {
            child = parent * 2 + 1;
            if (child + 1 < _heapCount && HeapLess(_heap[child + 1], _heap[child])) child++;
            if (!HeapLess(_heap[child], value)) break;
            _heap[parent] = _heap[child]; _heapAt[_heap[parent]] = parent;
        }
        _heap[parent] = value; _heapAt[value] = parent;
        return result;
    }
    internal FrameSlice<V3d> FindPath(V3d from, V3d to, MovementProfile p, Fix range = default, bool planarRange = false) =>
        SearchPath(from, to, p, range: range, planarRange: planarRange);
    internal FrameSlice<V3d> FindPath(V3d from, V3d to, MovementProfile p) =>
        FindPath(from, to, p, 0);
    internal FrameSlice<V3d> FindPath(V3d from, V3d to, MovementProfile p, Fix range) =>
        FindPath(from, to, p, range, false);
    /// <summary>
    /// Without a range: octile plus vertical change times verticalCost. With a range: distance
    /// beyond the range times min(1, verticalCost), so range 5 at distance 8 gives 3 when
    /// verticalCost is 1.
    /// </summary>
    private static Fix PathEstimate(V3d point, V3d target, Fix verticalCost, Fix range,
        bool planarRange) =>
        range <= 0 ? Octile(point, target) + FixMath.Abs(point.Y - target.Y) * verticalCost :
        FixMath.Max(0, RangeDistance(point, target, planarRange) - range) * FixMath.Min(1, verticalCost);
    /// <summary>
    /// Euclidean distance, ignoring Y when planar.
    /// </summary>
    private static Fix RangeDistance(V3d point, V3d target, bool planar)
    {
        V3d delta = point - target;
        if (planar) delta = delta with { Y = 0 };
        return delta.Length;
    }
    /// <summary>
    /// A* over nav nodes. With range &gt; 0 any node within range of to ends the search, otherwise
    /// the goal node. A restricted search first takes allowed sectors from SearchCorridor and
    /// retries once unrestricted if that finds nothing. The path is then shortened: a waypoint is
    /// kept only where a straight grid line from the last one fails, layer changes keep both ends,
    /// and the exact goal node and, without a range, the requested point end the list.
    /// </summary>
    private FrameSlice<V3d> SearchPath(V3d from, V3d to, MovementProfile p, bool unrestricted = false,
        Fix range = default, bool planarRange = false)
    {
        int start = EndpointNode(from, p), goal = range > 0 ? -1 : EndpointNode(to, p);
        V3d goalPoint = goal >= 0 ? NavPoint(goal, p) : to;
        // Spider vertical movement costs Speed / ClimbSpeed per unit; speed 2 over climb speed 1
        // doubles it.
        Fix verticalCost = p.Kind == LocomotionKind.Spider ? p.Speed / p.ClimbSpeed : 1;
        // No start node, or no goal node when a goal is needed, gives an empty path.
        if (start < 0 || range <= 0 && goal < 0) return Array.Empty<V3d>();
        // Resets all stamps before the id could reach int.MaxValue, so stale stamps never match
        // and −_searchId stays valid.
        if (++_searchId == int.MaxValue)
        {
            Array.Clear(_searchStamp); Array.Clear(_closedStamp); Array.Clear(_openStamp);
            Array.Clear(_sectorAllowed);
            _searchId = 1;
        }
        // Solo path/reach uses supported reduced tiles; mutable terrain still
        // uses the authoritative vertex unions and is never routed here.
        Components corridor = unrestricted || range > 0 ? null : SearchCorridor(start, goal, p);
        // Ground profiles that fit within the corridor map's profile may reuse its stored edge
        // bits instead of recomputing edges.
        bool derived = corridor != null && p.Kind != LocomotionKind.Spider &&
            !AirGrid(p) && p.Radius <= corridor.Profile.Radius &&
            p.Height <= corridor.Profile.Height && p.MaxSlope >= corridor.Profile.MaxSlope;
        // SearchCorridor must run before these writes, since it reuses _parent and _pathNodes per
        // sector.
        _heapCount = 0;
        _searchStamp[start] = _searchId; _parent[start] = -1; _cost[start] = 0;
        _priority[start] = PathEstimate(NavPoint(start, p), goalPoint, verticalCost, range,
            planarRange);
        _heapAt[start] = -1;
        HeapPut(start);
        int goalNode = -1;
        while (_heapCount > 0)
        {
            int node = HeapTake();
            _closedStamp[node] = _searchId;
            // Closed nodes are final; the goal test happens when a node is popped.
            if (node == goal || range > 0 && RangeDistance(NavPoint(node, p), to, planarRange) <= range)
            { goalNode = node; break; }
            // Straight movement uses the always-accurate 8-way grid.
            int directions = p.Kind == LocomotionKind.Spider ? 12 : 8;
            V3d point = NavPoint(node, p);
            for (int direction = 0; direction < directions; direction++)
            {
                // Derived edges read the corridor map's bits and skip the geometry checks.
                int next = derived && (corridor.Edges[node] & (1 << direction)) != 0
                    ? _navNeighbors[node * 8 + direction]
                    : NavNeighbor(node, direction, p, true);
                if (next < 0 || _closedStamp[next] == _searchId) continue;
                // Nodes in unlabelled or disallowed sectors are pruned.
                if (corridor != null && (corridor.Sectors[next] < 0 ||
                    _sectorAllowed[corridor.Sectors[next]] != _searchId)) continue;
                V3d destination = NavPoint(next, p);
                // Axis moves cost one half, diagonals DiagonalStep and climbs their octile span,
                // plus vertical change weighted by verticalCost.
                Fix stepCost = direction < 4 ? Fix.Half :
                    direction < 8 ? DiagonalStep : Octile(point, destination);
                Fix cost = _cost[node] + stepCost + FixMath.Abs(point.Y - destination.Y) *
                    verticalCost;
                bool seen = _searchStamp[next] == _searchId;
                if (seen && cost >= _cost[next]) continue;
                // For a node already seen, its heuristic is recovered as priority − cost rather
                // than recomputed.
                Fix heuristic = seen ? _priority[next] - _cost[next] : PathEstimate(destination,
                    goalPoint, verticalCost, range, planarRange);
                if (!seen) { _searchStamp[next] = _searchId; _heapAt[next] = -1; }
                _parent[next] = node; _cost[next] = cost; _priority[next] = cost + heuristic;
                HeapPut(next);
            }
        }
        // Component uniqueness is necessary, not sufficient: clearance,
        // support/min-height style, polygon edges, and climb limits can still
        // reject a path. Unrestrict exactly once for those false positives.
        if (goalNode < 0)
            return corridor == null ? Array.Empty<V3d>() : SearchPath(from, to, p, true, range, planarRange);
        // Reconstruction resets the bounded path buffer; nodes must be rewritten.
        int count = 0;
        // The parent chain ends at the start, whose parent is −1; nodes land in reverse order.
        for (int node = goalNode; node >= 0; node = _parent[node]) _pathNodes[count++] = node;
        _path.Clear();
        V3d routePoint = from;
        int previous = -1;
        for (int i = count - 1; i >= 0; i--)
        {
            int node = _pathNodes[i]; int layer = node / _navCount;
            V3d destination = NavPoint(node, p);
            // A layer switch is a climb, so both of its ends are kept as waypoints.
            bool bridge = previous >= 0 && previous / _navCount != layer;
            if (bridge)
            {
                V3d bridgeStart = NavPoint(previous, p);
                if (_path.Count == 0 || _path[^1] != bridgeStart) _path.Add(bridgeStart);
                _path.Add(destination);
                routePoint = destination;
            }
            else if (!GridLineOpen(routePoint, destination, p,
                     layer == 1 ? _navSupport[node % _navCount] : 0))
            {
                // The straight line fails, so the previous node becomes a waypoint and the new
                // line origin.
                if (previous >= 0) { routePoint = NavPoint(previous, p); _path.Add(routePoint); }
            }
            previous = node;
        }
        // The goal node closes the route unless it is already the last point.
        V3d exact = NavPoint(goalNode, p);
        if (_path.Count == 0 || _path[^1] != exact) _path.Add(exact);
        // Always finish at requested coordinate; direct segments end at the goal.
        if (range <= 0) _path.Add(to);
        return _pathView.Copy(_path);
    }
    private FrameSlice<V3d> SearchPath(V3d from, V3d to, MovementProfile p) =>
        SearchPath(from, to, p, false, 0, false);
    private FrameSlice<V3d> SearchPath(V3d from, V3d to, MovementProfile p, bool unrestricted) =>
        SearchPath(from, to, p, unrestricted, 0, false);
    private FrameSlice<V3d> SearchPath(V3d from, V3d to, MovementProfile p, bool unrestricted, Fix range) =>
        SearchPath(from, to, p, unrestricted, range, false);
    /// <summary>
    /// Component label for a profile: its class's planning template with the given radius, so
    /// profiles of one class and tier share one map.
    /// </summary>
    private MovementProfile ComponentProfile(MovementProfile p, Fix radius)
    {
        var template = p.Kind == LocomotionKind.Spider ? _spiderPlan : AirGrid(p) ? _airPlan : _groundPlan;
        return template with { Radius = radius };
    }
    /// <summary>
    /// Builds the nav grid if needed, sizes Tarjan scratch for both layers, bakes climbs for the
    /// used tiers, then binds one map per profile in profile order.
    /// </summary>
    private void PrepareReach()
    {
        // Combat profiles share the certified raster; only graph labels differ.
        if (_navCount == 0) BuildNavigationGrid();
        int nodes = _navCount * 2;
        _disc = new int[nodes]; _low = new int[nodes]; _dfs = new int[nodes];
        _sccStack = new int[nodes]; _dfsSlot = new byte[nodes]; _onStack = new bool[nodes];
        BakeClimbs(Bounds);
        foreach (var profile in _init.Profiles)
        {
            EnsureComponents(profile);
            _profileComponents.Add(SelectComponents(profile));
        }
    }
    /// <summary>
    /// Adds a map for the profile's class and tier unless one with an equal label exists: its climb
    /// tier is baked first if missing, then edges over the whole map, a full labelling and scratch
    /// sizing follow.
    /// </summary>
    private void EnsureComponents(MovementProfile p)
    {
        int tier = RadiusIndex(p.Radius);
        MovementProfile label = ComponentProfile(p, NavRadii[tier]);
        foreach (var existing in _components) if (existing.Profile == label) return;
        // Scenarios normally provide every routed combat tier during setup.
        if (p.Kind == LocomotionKind.Spider && !_climbTierPrepared[tier]) BakeClimbs(Bounds, tier);
        var map = new Components(label, _navCount * 2);
        _components.Add(map);
        UpdateComponentEdges(map, Bounds);
        RelabelComponents(map, null);
        PrepareComponentScratch(map);
    }
    /// <summary>
    /// Grows per-component scratch to a power of two above Count, starting at 16: Count 5 gives 16,
    /// Count 16 gives 32. Later relabels within that capacity reuse the lists and bitsets; each
    /// bitset has (capacity + 63) / 64 words.
    /// </summary>
    private static void PrepareComponentScratch(Components map)
    {
        int capacity = 16;
        while (capacity <= map.Count) capacity = checked(capacity * 2);
        Array.Resize(ref map.Outgoing, capacity);
        Array.Resize(ref map.Incoming, capacity);
        Array.Resize(ref map.Reachable, capacity);
        Array.Resize(ref map.Remaining, capacity);
        Array.Resize(ref map.Affected, capacity);
        map.Free.EnsureCapacity(capacity);
        map.Ready.EnsureCapacity(capacity);
        int words = (capacity + 63) / ReachChunk;
        for (int i = 0; i < capacity; i++)
        {
            (map.Outgoing[i] ??= new()).EnsureCapacity(Math.Max(4, map.Outgoing[i].Count));
            (map.Incoming[i] ??= new()).EnsureCapacity(Math.Max(4, map.Incoming[i].Count));
            Array.Resize(ref map.Reachable[i], words);
        }
        // SCC labels, including empty slots made reusable, are bounded by nodes.
        Array.Resize(ref map.SectorOffsets, Math.Max(16, map.SectorOffsets.Length * 2));
        Array.Resize(ref map.SectorReverseOffsets, map.SectorOffsets.Length);
        Array.Resize(ref map.SectorNeighbors, Math.Max(16, map.SectorNeighbors.Length * 2));
        Array.Resize(ref map.SectorReverseNeighbors, map.SectorNeighbors.Length);
        map.SectorLinks.EnsureCapacity(Math.Max(16, map.SectorLinks.Count * 2));
    }
    /// <summary>
    /// Looks up the map EnsureComponents made; a profile with no map throws.
    /// </summary>
    private Components SelectComponents(MovementProfile p)
    {
        MovementProfile label = ComponentProfile(p, NavRadii[RadiusIndex(p.Radius)]);
        foreach (var map in _components) if (map.Profile == label) return map;
        throw new CombatInputException("Unsupported reach radius", ResultCode.InvalidInput);
    }
    /// <summary>
    /// Maps each requested profile to an index in the profile list, reusing an existing equal
    /// profile or appending a new one. When the list grows, planning profiles are recomputed; if
    /// any plan changed, in-flight reach work is dropped and maps are rebuilt, otherwise only the
    /// new profiles get maps.
    /// </summary>
    internal int[] RegisterProfiles(MovementProfile[] requested)
    {
        var profiles = new List<MovementProfile>(_init.Profiles);
        var result = new int[requested.Length];
        for (int request = 0; request < requested.Length; request++)
        {
            ValidateProfile(requested[request]);
            int index = profiles.IndexOf(requested[request]);
            if (index < 0)
            {
                index = profiles.Count;
                profiles.Add(requested[request]);
                PrepareSpeedCells(requested[request].Kind);
            }
            result[request] = index;
        }
        int old = _init.Profiles.Length;
        if (old != profiles.Count)
        {
            var ground = _groundPlan; var spider = _spiderPlan; var air = _airPlan;
            Fix minimumAir = _minimumAirAltitude;
            _init = _init with { Profiles = profiles.ToArray() };
            PreparePlanningProfiles();
            if (_navCount > 0)
            {
                bool changed = ground != _groundPlan || spider != _spiderPlan ||
                    air != _airPlan || minimumAir != _minimumAirAltitude;
                if (changed)
                {
                    // A plan change invalidates any in-flight relabel, which is dropped. Its map
                    // may already hold the new edges, so a restarted refresh would find no change;
                    // it is rebuilt instead.
                    Components dropped = _updatingReach;
                    _reachWork?.Dispose(); _reachWork = null; _updatingReach = null;
                    // Spider, air or altitude changes alter baked profile-dependent values, so
                    // every map is discarded and the profile-dependent bake and climbs are redone.
                    bool movementChanged =
                        spider != _spiderPlan || air != _airPlan ||
                        minimumAir != _minimumAirAltitude;
                    if (movementChanged)
                    {
                        // Height, slope, and altitude determine raw movement
                        // transitions. Rebuild the raster; reconnect only while
                        // preserving unaffected certified radius labels.
                        _components.Clear();
                        BakeProfileNavigation(Bounds); BakeClimbs(Bounds);
                    }
                    else
                    {
                        // Only the ground plan changed, so only ground maps whose label no longer
                        // matches the current template, and the map whose relabel was dropped,
                        // are dropped.
                        _components.RemoveAll(map => map == dropped ||
                            map.Profile != ComponentProfile(map.Profile, map.Profile.Radius));
                    }
                    _profileComponents.Clear();
                    foreach (var profile in profiles)
                    {
                        EnsureComponents(profile);
                        _profileComponents.Add(SelectComponents(profile));
                    }
                }
                else
                {
                    for (int index = old; index < profiles.Count; index++)
                    {
                        EnsureComponents(profiles[index]);
                        _profileComponents.Add(SelectComponents(profiles[index]));
                    }
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Prepares reach if needed, enforces maxCells on both grids and registers the profiles, then
    /// makes exactly this array the profile list so profile ids index it, and rebinds each id to
    /// its map.
    /// </summary>
    internal void BindCombatProfiles(long epoch, MovementProfile[] profiles, int maxCells)
    {
        if (_navCount == 0) PrepareReach();
        if (_distance.Length > maxCells || _navCount > maxCells)
            throw new CombatInputException("Prepared geometry exceeds limit", ResultCode.InvalidInput);
        RegisterProfiles(profiles);
        // The cloned archives intentionally retain bootstrap identity inside
        // their sealed bytes. A combat match is the single context allowed to
        // bind its own immutable identity and ordered profile array.
        _init = _init with { WorldEpoch = epoch, Profiles = profiles.Clone() as MovementProfile[],
            MaxCells = maxCells };
        _profileComponents.Clear();
        foreach (var profile in profiles) _profileComponents.Add(SelectComponents(profile));
    }
    /// <summary>
    /// Recomputes one node's edge bits: bit 12 marks it open and bits 0 to 11 its usable slots,
    /// with climb targets stored in Climbs; a closed node gets 0.
    /// </summary>
    private void UpdateComponentNode(Components map, int n)
    {
        map.Edges[n] = 0;
        if (!NavOpen(n, map.Profile)) return;
        map.Edges[n] = 1 << 12;
        int directions = map.Profile.Kind == LocomotionKind.Spider ? 12 : 8;
        for (int k = 0; k < directions; k++)
        {
            int next = NavNeighbor(n, k, map.Profile);
            if (next < 0) continue;
            map.Edges[n] |= (ushort)(1 << k);
            if (k >= 8) map.Climbs[n * 4 + k - 8] = next;
        }
    }
    /// <summary>
    /// Edge bits for every node in the area, on both layers for spiders.
    /// </summary>
    private void UpdateComponentEdges(Components map, Bounds2d area)
    {
        int minX = FixMath.Max(_navMinX, (int)FixMath.Floor(area.MinX * 2));
        int maxX = FixMath.Min(_navMinX + _navWidth - 1, (int)FixMath.Ceiling(area.MaxX * 2));
        int minZ = FixMath.Max(_navMinZ, (int)FixMath.Floor(area.MinZ * 2));
        int maxZ = FixMath.Min(_navMinZ + _navHeight - 1, (int)FixMath.Ceiling(area.MaxZ * 2));
        int layers = map.Profile.Kind == LocomotionKind.Spider ? 2 : 1;
        for (int layer = 0; layer < layers; layer++)
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++)
                {
                    int n = NavIndex(x, z) + layer * _navCount;
                    UpdateComponentNode(map, n);
                }
    }
    /// <summary>
    /// Neighbour through stored bits only, with no geometry: climbs come from Climbs, grid slots
    /// from offsets on the same layer.
    /// </summary>
    private int ComponentNeighbor(Components map, int n, int slot)
    {
        if ((map.Edges[n] & (1 << slot)) == 0) return -1;
        if (slot >= 8) return map.Climbs[n * 4 + slot - 8];
        // Solo travel queries the exact same slot, without remote route filters.
        var step = NavDirections[slot];
        int cell = NavOffset(n % _navCount, step.X, step.Z);
        return cell < 0 ? -1 : cell + n / _navCount * _navCount;
    }
    /// <summary>
    /// Runs the relabel to completion in one call.
    /// </summary>
    private void RelabelComponents(Components map, bool[] affected)
    {
        using var work = RelabelWork(map, affected).GetEnumerator();
        while (work.MoveNext()) { }
    }
    /// <summary>
    /// Strongly connected components of the node graph, then their reachability. With affected null
    /// every label is rebuilt; otherwise affected ids go on the free stack and their nodes lose
    /// labels while other labels stay. An iterative Tarjan pass labels open unlabelled nodes, the
    /// condensed graph is rebuilt, and Reachable bitsets are closed by handling each component
    /// after all its successors. Yields every ReachChunk units, then continues into BuildSectors.
    /// </summary>
    private IEnumerable<int> RelabelWork(Components map, bool[] affected)
    {
        const int chunk = ReachChunk;
        int nodes = map.Label.Length;
        int serial = 0, depth = 0, stackCount = 0;
        int workUnits = 0;
        var free = map.Free;
        if (affected == null)
        {
            map.Count = 0; free.Clear();
            Array.Fill(map.Label, -1);
        }
        else
        {
            // Pushed from high to low, so the lowest freed id is reused first.
            for (int c = map.Count - 1; c >= 0; c--) { if (affected[c]) free.Push(c); if (++workUnits >= chunk) { workUnits = 0; yield return 0; } }
            for (int n = 0; n < nodes; n++) { if (map.Label[n] >= 0 && affected[map.Label[n]]) map.Label[n] = -1; if (++workUnits >= chunk) { workUnits = 0; yield return 0; } }
        }
        for (int n = 0; n < nodes; n++) { _disc[n] = -1; _onStack[n] = false; if (++workUnits >= chunk) { workUnits = 0; yield return 0; } }
        int slots = map.Profile.Kind == LocomotionKind.Spider ? 12 : 8;
        for (int seed = 0; seed < nodes; seed++)
        {
            if (++workUnits >= chunk) { workUnits = 0; yield return 0; }
            // Seeds only open, unlabelled, undiscovered nodes.
            if (map.Label[seed] >= 0 || (map.Edges[seed] & (1 << 12)) == 0 || _disc[seed] >= 0) continue;
            _disc[seed] = _low[seed] = serial++;
            _dfs[0] = seed; _dfsSlot[0] = 0; depth = 1;
            _sccStack[stackCount++] = seed; _onStack[seed] = true;
            while (depth > 0)
            {
                if (++workUnits >= chunk) { workUnits = 0; yield return 0; }
                int n = _dfs[depth - 1], slot = _dfsSlot[depth - 1]++;
                if (slot < slots)
                {
                    // Labelled neighbours belong to kept components and are ignored.
                    int to = ComponentNeighbor(map, n, slot); if (to < 0 || map.Label[to] >= 0) continue;
                    if (_disc[to] < 0)
                    {
                        _disc[to] = _low[to] = serial++; _dfs[depth] = to; _dfsSlot[depth++] = 0;
                        _sccStack[stackCount++] = to; _onStack[to] = true;
                    }
                    else if (_onStack[to]) _low[n] = FixMath.Min(_low[n], _disc[to]);
                    continue;
                }
                // Root of a component: its members are popped and given a reused or new id.
                if (_low[n] == _disc[n])
                {
                    int component = free.Count > 0 ? free.Pop() : map.Count++;
                    int node;
                    do
                    {
                        node = _sccStack[--stackCount]; _onStack[node] = false; map.Label[node] = component;
                        if (++workUnits >= chunk) { workUnits = 0; yield return 0; }
                    } while (node != n);
                }
                // Passes the finished node's low-link up to its DFS parent.
                if (--depth > 0) _low[_dfs[depth - 1]] = FixMath.Min(_low[_dfs[depth - 1]], _low[n]);
            }
        }
        if (map.Outgoing.Length < map.Count)
        {
            Array.Resize(ref map.Outgoing, map.Count); Array.Resize(ref map.Incoming, map.Count);
        }
        var outgoing = map.Outgoing; var incoming = map.Incoming;
        for (int c = 0; c < map.Count; c++)
        {
            (outgoing[c] ??= new()).Clear(); (incoming[c] ??= new()).Clear();
            if (++workUnits >= chunk) { workUnits = 0; yield return 0; }
        }
        for (int n = 0; n < nodes; n++)
        {
            if (++workUnits >= chunk) { workUnits = 0; yield return 0; }
            int a = map.Label[n]; if (a < 0) continue;
            for (int slot = 0; slot < slots; slot++)
            {
                int to = ComponentNeighbor(map, n, slot); if (to < 0) continue;
                int b = map.Label[to];
                // HashSet Add is true once per pair, so each predecessor is listed once.
                if (b >= 0 && a != b && outgoing[a].Add(b)) incoming[b].Add(a);
            }
        }
        int words = (map.Count + 63) / ReachChunk;
        if (map.Reachable.Length < map.Count) Array.Resize(ref map.Reachable, map.Count);
        if (map.Remaining.Length < map.Count) Array.Resize(ref map.Remaining, map.Count);
        int[] remaining = map.Remaining; var ready = map.Ready; ready.Clear();
        for (int c = 0; c < map.Count; c++)
        {
            if (map.Reachable[c] == null || map.Reachable[c].Length < words) map.Reachable[c] = new ulong[words];
            else Array.Clear(map.Reachable[c]);
            // Each component reaches itself; component 70 sets word 1, bit 6.
            map.Reachable[c][c / ReachChunk] |= 1UL << c % ReachChunk;
            remaining[c] = outgoing[c].Count;
            // Components with no successors are complete and start the queue.
            if (remaining[c] == 0) ready.Enqueue(c);
            if (++workUnits >= chunk) { workUnits = 0; yield return 0; }
        }
        while (ready.TryDequeue(out int child))
        {
            if (++workUnits >= chunk) { workUnits = 0; yield return 0; }
            foreach (int parent in incoming[child])
            {
                for (int w = 0; w < words; w++)
                {
                    // The child's reach is ORed into each predecessor.
                    map.Reachable[parent][w] |= map.Reachable[child][w];
                    if (++workUnits >= chunk) { workUnits = 0; yield return 0; }
                }
                // A parent is ready once all its successors are merged.
                if (--remaining[parent] == 0) ready.Enqueue(parent);
                if (++workUnits >= chunk) { workUnits = 0; yield return 0; }
            }
        }
        // A trailing partial chunk still counts as one step.
        if (workUnits > 0) yield return 0;
        foreach (var part in BuildSectors(map)) yield return part;
    }
    /// <summary>
    /// Rebuilds after a terrain edit. The area grows by FieldRange plus Cell, since bodies affect
    /// clearance that far; the field and nav cells are rebaked, and climbs over 4 more units since
    /// climb links are found by scanning outward from floor cells. Each map widens its DirtyArea by
    /// 2 plus twice its radius, becomes dirty and gets a new generation.
    /// </summary>
    private void InvalidateReach(Bounds2d area, TerrainBody changedBody)
    {
        Bounds2d cleared = area.Grow(FieldRange + Cell);
        RebuildField(cleared, changedBody);
        if (_navCount == 0) return;
        BakeNavigation(cleared);
        BakeClimbs(cleared.Grow(4));
        foreach (var map in _components)
        {
            Bounds2d edgeArea = cleared.Grow(2 + map.Profile.Radius * 2);
            map.DirtyArea = map.Dirty ? new(
                Fix.Min(map.DirtyArea.MinX, edgeArea.MinX), Fix.Min(map.DirtyArea.MinZ, edgeArea.MinZ),
                Fix.Max(map.DirtyArea.MaxX, edgeArea.MaxX), Fix.Max(map.DirtyArea.MaxZ, edgeArea.MaxZ)) : edgeArea;
            map.Dirty = true; map.Generation++;
        }
    }

    // Matching-owned amortised reach preparation, independent of live planners.
    internal void AdvanceReachUpdates()
    {
        // Only a newly started relabel republishes; this bounds exactly 128 steps.
        for (int step = 0; step < ReachChunksPerAdvance; step++)
        {
            // When idle, the first dirty map in list order starts a refresh.
            if (_reachWork == null)
            {
                foreach (var map in _components) if (map.Dirty)
                {
                    _updatingReach = map; _updatingGeneration = map.Generation;
                    _reachWork = RefreshReachWork(map).GetEnumerator(); break;
                }
                if (_reachWork == null) return;
            }
            // One enumerator step per loop iteration.
            if (_reachWork.MoveNext()) continue;
            _reachWork.Dispose(); _reachWork = null;
            // Clean only if no edit arrived during the refresh; otherwise it stays dirty and
            // restarts later with its merged area.
            if (_updatingReach.Generation == _updatingGeneration) _updatingReach.Dirty = false;
            _updatingReach = null;
        }
    }
    /// <summary>
    /// Incremental refresh of a dirty map: components with a node in the dirty area become affected
    /// and edges in the area are recomputed. If any edge or climb changed, the affected set grows
    /// across every edge between an affected and an unaffected component until none remain, and
    /// only those components are relabelled.
    /// </summary>
    private IEnumerable<int> RefreshReachWork(Components map)
    {
        Bounds2d edges = map.DirtyArea;
        int workUnits = 0;
        // Node clearance is evaluated before amortised work starts, so terrain
        // can change during an update; a reusable buffer preserves the bound.
        if (map.Affected.Length < map.Count) Array.Resize(ref map.Affected, map.Count);
        Array.Clear(map.Affected);
        bool[] affected = map.Affected;
        for (int n = 0; n < map.Label.Length; n++)
        {
            if (map.Label[n] >= 0 && edges.Contains(NavPlanar(n % _navCount)))
                affected[map.Label[n]] = true;
            if (++workUnits >= ReachChunk) { workUnits = 0; yield return 0; }
        }
        // Changed faces recompute local edges before components merge or split.
        if (workUnits > 0) { workUnits = 0; yield return 0; }
        int x0 = FixMath.Max(_navMinX, (int)FixMath.Floor(edges.MinX * 2));
        int x1 = FixMath.Min(_navMinX + _navWidth - 1, (int)FixMath.Ceiling(edges.MaxX * 2));
        int z0 = FixMath.Max(_navMinZ, (int)FixMath.Floor(edges.MinZ * 2));
        int z1 = FixMath.Min(_navMinZ + _navHeight - 1, (int)FixMath.Ceiling(edges.MaxZ * 2));
        int layers = map.Profile.Kind == LocomotionKind.Spider ? 2 : 1;
        bool edgeChanged = false;
        for (int layer = 0; layer < layers; layer++)
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                {
                    int n = NavIndex(x, z) + layer * _navCount;
                    ushort previous = map.Edges[n];
                    int c0 = -1, c1 = -1, c2 = -1, c3 = -1;
                    if (layers == 2)
                    {
                        c0 = map.Climbs[n * 4]; c1 = map.Climbs[n * 4 + 1];
                        c2 = map.Climbs[n * 4 + 2]; c3 = map.Climbs[n * 4 + 3];
                    }
                    UpdateComponentNode(map, n);
                    edgeChanged |= previous != map.Edges[n] || layers == 2 && (
                        c0 != map.Climbs[n * 4] || c1 != map.Climbs[n * 4 + 1] ||
                        c2 != map.Climbs[n * 4 + 2] || c3 != map.Climbs[n * 4 + 3]);
                    // Yields after every node in the area.
                    if ((workUnits += ReachChunk) >= ReachChunk) { workUnits = 0; yield return 0; }
                }
        // Unchanged edges leave labels and reachability valid.
        if (!edgeChanged) yield break;
        bool changed;
        do
        {
            changed = false;
            for (int n = 0; n < map.Label.Length; n++)
            {
                if (++workUnits >= ReachChunk) { workUnits = 0; yield return 0; }
                int a = map.Label[n]; if (a < 0) continue;
                for (int slot = 0; slot < (map.Profile.Kind == LocomotionKind.Spider ? 12 : 8); slot++)
                {
                    int to = ComponentNeighbor(map, n, slot); if (to < 0) continue;
                    int b = map.Label[to];
                    // An edge joining an affected and an unaffected component marks both; repeated
                    // until stable.
                    if (b < 0 || affected[a] == affected[b]) continue;
                    affected[a] = affected[b] = true;
                    changed = true;
                }
            }
        } while (changed);
        if (workUnits > 0) yield return 0;
        foreach (var part in RelabelWork(map, affected)) yield return part;
    }
    internal ResultCode Reach(V3d start, V3d goal, int profileId, bool groundRelative = false) =>
        QueryReach(start, goal, profileId, groundRelative);
    /// <summary>
    /// Throws on a bad profile id or a non-finite point, converts ground-relative points in place
    /// so the caller sees them, then requires both ends open, as airborne for air profiles.
    /// </summary>
    private bool ReachEndpointsOpen(ref V3d start, ref V3d goal, int profileId,
        bool groundRelative)
    {
        if (profileId < 0 || profileId >= _init.Profiles.Length ||
            !Numeric.Finite(start) || !Numeric.Finite(goal))
            throw new CombatInputException("Invalid reach request", ResultCode.InvalidInput);
        if (groundRelative)
        { start = GroundPosition(start); goal = GroundPosition(goal); }
        MovementProfile profile = _init.Profiles[profileId];
        return PointOpen(start, profile, AirGrid(profile)) &&
            PointOpen(goal, profile, AirGrid(profile));
    }
    /// <summary>
    /// Strict all-reachable test. Every request is validated and its ends checked before any
    /// answer; without a nav grid a flood on the distance field may prove false cheaply, then each
    /// request must reach Ok.
    /// </summary>
    public bool AllReachable(GeometryRequest[] requests)
    {
        // This synchronous strict reader owns its warmup schedule and never
        // reports true from absent chunks or observes a partially rebuilt graph.
        CheckLive(); AdvanceReachUpdates();
        bool endpoints = true;
        foreach (var request in requests)
        {
            if (request.Kind != GeometryKind.Reach || request.Points.Length != 2)
                throw new CombatInputException("Reach-all request", ResultCode.InvalidInput);
            V3d start = request.Points[0], goal = request.Points[1];
            endpoints &= ReachEndpointsOpen(ref start, ref goal, request.ProfileId,
                request.GroundRelativePoints);
        }
        // Ground radius above four corners proves a climb-free grid is connected.
        if (!endpoints || _navCount == 0 && !MayConnectGroundEndpoints(requests)) return false;
        foreach (var request in requests)
            if (Reach(request.Points[0], request.Points[1], request.ProfileId,
                    request.GroundRelativePoints) != ResultCode.Ok) return false;
        return true;
    }
    /// <summary>
    /// Necessary condition only, so true means maybe. It applies when all requests share one ground
    /// profile and start point: a flood over half-unit cells with field clearance of at least the
    /// radius, crossing only edges whose field minimum keeps that clearance, starts from open cells
    /// within two cells of the start, and every goal needs a flooded cell within two cells.
    /// </summary>
    private bool MayConnectGroundEndpoints(GeometryRequest[] requests)
    {
        if (requests.Length == 0) return true;
        var first = requests[0];
        var profile = _init.Profiles[first.ProfileId];
        if (profile.Kind != LocomotionKind.Ground) return true;
        foreach (var request in requests)
            if (request.ProfileId != first.ProfileId ||
                request.Points[0].XZ != first.Points[0].XZ) return true;
        // This bootstrapped radius proof is static-only. Climb endpoints stay
        // outside it, so any pending route-component edit must take the query
        // sooner. Unique authoritative filters can still reject true results.
        int minX = (int)FixMath.Ceiling(Bounds.MinX * 2);
        int minZ = (int)FixMath.Ceiling(Bounds.MinZ * 2);
        int width = (int)FixMath.Floor(Bounds.MaxX * 2) - minX + 1;
        int height = (int)FixMath.Floor(Bounds.MaxZ * 2) - minZ + 1;
        int count = checked(width * height);
        if (count > _init.MaxCells) throw new CombatInputException("Navigation grid exceeds limit", ResultCode.InvalidInput);
        byte[] candidates = new byte[count];
        int[] stack = new int[count];
        // Only radii beyond the last tier are reduced.
        Fix radius = FixMath.Min(profile.Radius, NavRadii[RadiusIndex(profile.Radius)]);
        for (int cell = 0; cell < count; cell++)
        {
            V2d xz = new((cell % width + minX) * Fix.Half, (cell / width + minZ) * Fix.Half);
            if (SampleField(_distance, xz) + Epsilon >= radius) candidates[cell] = 1;
        }
        int used = 0;
        int startX = (int)FixMath.Round(first.Points[0].X * 2) - minX;
        int startZ = (int)FixMath.Round(first.Points[0].Z * 2) - minZ;
        for (int dz = -2; dz <= 2; dz++)
            for (int dx = -2; dx <= 2; dx++)
            {
                int x = startX + dx, z = startZ + dz;
                if (unchecked((uint)x) >= width || unchecked((uint)z) >= height ||
                    candidates[z * width + x] != 1) continue;
                candidates[z * width + x] = 2; stack[used++] = z * width + x;
            }
        for (int at = 0; at < used; at++)
        {
            int cell = stack[at]; int x = cell % width, z = cell / width;
            for (int direction = 0; direction < 4; direction++)
            {
                var step = NavDirections[direction];
                int nx = x + step.X, nz = z + step.Z;
                if (unchecked((uint)nx) >= width || unchecked((uint)nz) >= height ||
                    candidates[nz * width + nx] != 1) continue;
                V2d boundary = new((x + minX) * Fix.Half, (z + minZ) * Fix.Half);
                if (EdgeFieldMinimum(boundary, step.X, step.Z) + Epsilon < radius) continue;
                candidates[nz * width + nx] = 2; stack[used++] = nz * width + nx;
            }
        }
        foreach (var request in requests)
        {
            int x = (int)FixMath.Round(request.Points[1].X * 2) - minX;
            int z = (int)FixMath.Round(request.Points[1].Z * 2) - minZ;
            bool connected = false;
            for (int dz = -2; dz <= 2; dz++)
                for (int dx = -2; dx <= 2; dx++)
                    if (unchecked((uint)(x + dx)) < width && unchecked((uint)(z + dz)) < height &&
                        candidates[(z + dz) * width + x + dx] == 2) connected = true;
            if (!connected) return false;
        }
        return true;
    }
    /// <summary>
    /// Answers from the profile's map: Blocked when the ends are not open, the map is dirty, either
    /// end has no labelled node, or the goal's component is missing from the start's Reachable
    /// bitset. Label 70 tests word 1, bit 6.
    /// </summary>
    private ResultCode QueryReach(V3d start, V3d goal, int profileId, bool groundRelative)
    {
        if (!ReachEndpointsOpen(ref start, ref goal, profileId, groundRelative)) return ResultCode.Blocked;
        if (_navCount == 0) PrepareReach();
        MovementProfile profile = _init.Profiles[profileId];
        var map = _profileComponents[profileId];
        if (map.Dirty) return ResultCode.Blocked;
        int startNode = EndpointNode(start, profile, map), goalNode = EndpointNode(goal, profile, map);
        if (startNode < 0 || goalNode < 0) return ResultCode.Blocked;
        int a = map.Label[startNode], b = map.Label[goalNode];
        return a >= 0 && b >= 0 && (map.Reachable[a][b / ReachChunk] & (1UL << b % ReachChunk)) != 0
            ? ResultCode.Ok : ResultCode.Blocked;
    }
    /// <summary>
    /// Same layer and same 8 × 8 tile: cells at x 7 and 8 lie in different tiles.
    /// </summary>
    private bool SameSectorTile(int a, int b)
    {
        if (a / _navCount != b / _navCount) return false;
        a %= _navCount; b %= _navCount;
        return a % _navWidth / SectorSide == b % _navWidth / SectorSide &&
            a / _navWidth / SectorSide == b / _navWidth / SectorSide;
    }
    /// <summary>
    /// Sectors are floods of open nodes within one tile and layer along grid edges present in both
    /// directions. Links between sectors cover all slots, climbs included, deduplicated as packed
    /// keys (from &lt;&lt; 32 | to, so 3 → 5 is 3 × 2³² + 5), then stored in CSR form forward and
    /// reverse.
    /// </summary>
    private IEnumerable<int> BuildSectors(Components map)
    {
        const int chunk = ReachChunk;
        int[] labels = map.Sectors; map.SectorCount = 0;
        int work = 0;
        for (int node = 0; node < labels.Length; node++)
        {
            labels[node] = -1;
            if (++work >= chunk) { work = 0; yield return 0; }
        }
        for (int seed = 0; seed < labels.Length; seed++)
        {
            if (++work >= chunk) { work = 0; yield return 0; }
            if (labels[seed] >= 0 || (map.Edges[seed] & (1 << 12)) == 0) continue;
            int sector = map.SectorCount++, pending = 0;
            labels[seed] = sector; _dfs[pending++] = seed;
            while (pending > 0)
            {
                if (++work >= chunk) { work = 0; yield return 0; }
                int node = _dfs[--pending];
                for (int slot = 0; slot < 8; slot++)
                {
                    int next = ComponentNeighbor(map, node, slot);
                    if (next < 0 || labels[next] >= 0 || !SameSectorTile(node, next) ||
                        (map.Edges[next] & (1 << ReverseNavDirection[slot])) == 0) continue;
                    labels[next] = sector; _dfs[pending++] = next;
                }
            }
        }
        var links = map.SectorLinks; links.Clear();
        int slots = map.Profile.Kind == LocomotionKind.Spider ? 12 : 8;
        for (int node = 0; node < labels.Length; node++)
        {
            if (++work >= chunk) { work = 0; yield return 0; }
            int from = labels[node]; if (from < 0) continue;
            for (int slot = 0; slot < slots; slot++)
            {
                int next = ComponentNeighbor(map, node, slot); if (next < 0) continue;
                int to = labels[next];
                if (to >= 0 && from != to) links.TryAdd((long)from << 32 | (uint)to, 0);
            }
        }
        if (map.SectorOffsets.Length < map.SectorCount + 1)
            Array.Resize(ref map.SectorOffsets, map.SectorCount + 1);
        if (map.SectorReverseOffsets.Length < map.SectorCount + 1)
            Array.Resize(ref map.SectorReverseOffsets, map.SectorCount + 1);
        Array.Clear(map.SectorOffsets); Array.Clear(map.SectorReverseOffsets);
        foreach (long link in links.Keys)
        {
            // Counts land one slot ahead so the prefix sum below yields start offsets.
            map.SectorOffsets[(int)(link >> 32) + 1]++;
            map.SectorReverseOffsets[(int)(uint)link + 1]++;
            if (++work >= chunk) { work = 0; yield return 0; }
        }
        for (int i = 1; i <= map.SectorCount; i++)
        {
            map.SectorOffsets[i] += map.SectorOffsets[i - 1];
            map.SectorReverseOffsets[i] += map.SectorReverseOffsets[i - 1];
            if (++work >= chunk) { work = 0; yield return 0; }
        }
        if (map.SectorNeighbors.Length < links.Count) map.SectorNeighbors = new int[links.Count];
        if (map.SectorReverseNeighbors.Length < links.Count) map.SectorReverseNeighbors = new int[links.Count];
        for (int i = 0; i < map.SectorCount; i++)
        {
            // Write cursors start at each sector's offset.
            _dfs[i] = map.SectorOffsets[i];
            if (++work >= chunk) { work = 0; yield return 0; }
        }
        foreach (long link in links.Keys)
        {
            map.SectorNeighbors[_dfs[(int)(link >> 32)]++] = (int)(uint)link;
            if (++work >= chunk) { work = 0; yield return 0; }
        }
        for (int i = 0; i < map.SectorCount; i++)
        {
            _dfs[i] = map.SectorReverseOffsets[i];
            if (++work >= chunk) { work = 0; yield return 0; }
        }
        foreach (long link in links.Keys)
        {
            map.SectorReverseNeighbors[_dfs[(int)(uint)link]++] = (int)(link >> 32);
            if (++work >= chunk) { work = 0; yield return 0; }
        }
    }
    /// <summary>
    /// Limits a search to sectors on shortest sector paths. It takes the map of the profile's class
    /// and tier, giving up when absent or dirty; breadth-first search from the start sector stores
    /// depth in _parent and marks visits in _closedStamp with −_searchId, which cannot match the
    /// positive node stamps. A backward pass keeps predecessors exactly one level shallower, and
    /// their direct neighbours are then allowed too.
    /// </summary>
    private Components SearchCorridor(int start, int goal, MovementProfile profile)
    {
        var kind = profile.Kind == LocomotionKind.Spider ? LocomotionKind.Spider :
            AirGrid(profile) ? LocomotionKind.Flight : LocomotionKind.Ground;
        Fix radius = NavRadii[RadiusIndex(profile.Radius)];
        Components map = null;
        foreach (var candidate in _components)
            if (candidate.Profile.Kind == kind && candidate.Profile.Radius == radius)
            { map = candidate; break; }
        if (map == null || map.Dirty) return null;
        int startGroup = map.Sectors[start], goalGroup = map.Sectors[goal];
        // Nodes outside any sector give no corridor.
        if (startGroup < 0 || goalGroup < 0) return null;
        int popped = 0, count = 0;
        _pathNodes[count++] = startGroup;
        _parent[startGroup] = 0; _closedStamp[startGroup] = -_searchId;
        while (popped < count && _closedStamp[goalGroup] != -_searchId)
        {
            int group = _pathNodes[popped++];
            for (int at = map.SectorOffsets[group]; at < map.SectorOffsets[group + 1]; at++)
            {
                int next = map.SectorNeighbors[at];
                if (_closedStamp[next] == -_searchId) continue;
                _closedStamp[next] = -_searchId;
                _parent[next] = _parent[group] + 1;
                _pathNodes[count++] = next;
            }
        }
        // No sector path means no corridor, and the caller searches unrestricted.
        if (_closedStamp[goalGroup] != -_searchId) return null;
        popped = count = 0;
        _pathNodes[count++] = goalGroup;
        _sectorAllowed[goalGroup] = _searchId;
        while (popped < count)
        {
            int group = _pathNodes[popped++];
            for (int at = map.SectorReverseOffsets[group];
                 at < map.SectorReverseOffsets[group + 1]; at++)
            {
                int previous = map.SectorReverseNeighbors[at];
                // Only predecessors one level nearer the start lie on a shortest sector path.
                if (_closedStamp[previous] != -_searchId || _parent[previous] + 1 != _parent[group] ||
                    _sectorAllowed[previous] == _searchId) continue;
                _sectorAllowed[previous] = _searchId;
                _pathNodes[count++] = previous;
            }
        }
        // Geometry-permitted move/climb edges may reconnect a pruned loop.
        int allowed = count;
        for (int i = 0; i < allowed; i++)
        {
            int group = _pathNodes[i];
            for (int at = map.SectorOffsets[group]; at < map.SectorOffsets[group + 1]; at++)
                _sectorAllowed[map.SectorNeighbors[at]] = _searchId;
            for (int at = map.SectorReverseOffsets[group];
                 at < map.SectorReverseOffsets[group + 1]; at++)
                _sectorAllowed[map.SectorReverseNeighbors[at]] = _searchId;
        }
        return map;
    }
    /// <summary>
    /// Per-sector distance from origin to the nearest sight blocker inside the view cone, capped at
    /// range. Sector i spans facing − cone/2 + i·cone/N to the next boundary, so with N 4 sector 1
    /// ends at facing. Bodies whose vertical span excludes origin.Y are skipped, and an origin
    /// inside a blocker zeroes all sectors.
    /// </summary>
    internal Fix[] CameraDistances(V3d origin, Fix range, Fix facing, Fix cone, Fix[] distances)
    {
        // A buffer of the wrong length is replaced.
        if (distances.Length != CombatAbi.CameraSectorCount) distances = new Fix[CombatAbi.CameraSectorCount];
        Array.Fill(distances, range);
        // Two inward planes per sector; the 32-entry buffer holds up to 16 sectors.
        Span<V2d> planes = stackalloc V2d[32];
        Span<V2d> corners = stackalloc V2d[4];
        for (int i = 0; i < CombatAbi.CameraSectorCount; i++)
        {
            Fix from = facing - cone * Fix.Half + i * cone / CombatAbi.CameraSectorCount;
            Fix to = facing - cone * Fix.Half + (i + 1) * cone / CombatAbi.CameraSectorCount;
            planes[i * 2] = new V2d(-FixMath.Sin(from), FixMath.Cos(from));
            planes[i * 2 + 1] = new V2d(FixMath.Sin(to), -FixMath.Cos(to));
        }
        using var near = TerrainNear(new(origin.X - range, origin.Z - range,
            origin.X + range, origin.Z + range));
        foreach (var body in near)
        {
            var shape = body.Shape;
            if (!body.Active || body.Hp <= 0 || !body.BlocksSight ||
                origin.Y < shape.BaseHeight || origin.Y > shape.BaseHeight + shape.Height) continue;
            if (FixedGeometry.SignedDistance(shape, origin.XZ) <= 0)
            { Array.Fill(distances, (Fix)0); break; }
            scoped ReadOnlySpan<V2d> points;
            // Boxes and convex shapes use their outlines; circles and walls their bounding box.
            if (shape.Kind == ShapeKind.Box)
            { FixedGeometry.PolygonCorners(shape, corners); points = corners; }
            else if (shape.Kind == ShapeKind.Convex) points = shape.Vertices;
            else
            {
                var b = ShapeBounds(shape);
                corners[0] = new(b.MinX, b.MinZ); corners[1] = new(b.MaxX, b.MinZ);
                corners[2] = new(b.MaxX, b.MaxZ); corners[3] = new(b.MinX, b.MaxZ);
                points = corners;
            }
            for (int i = 0; i < CombatAbi.CameraSectorCount; i++)
            {
                for (int j = 0; j < points.Length; j++)
                {
                    var offset = points[j] - origin.XZ;
                    var delta = points[(j + 1) % points.Length] - points[j];
                    Fix low = 0, high = 1;
                    // Each edge is clipped to the wedge, and its nearest point to origin within
                    // the clip is taken.
                    if (!ClipCameraEdge(planes[i * 2], offset, delta, ref low, ref high) ||
                        !ClipCameraEdge(planes[i * 2 + 1], offset, delta, ref low, ref high)) continue;
                    Fix closest = delta.LengthSquared > 0
                        ? FixMath.Clamp(-offset.Dot(delta) / delta.LengthSquared, low, high) : low;
                    distances[i] = FixMath.Min(distances[i], (offset + delta * closest).Length);
                }
            }
        }
        return distances;
    }
    // Witness-only intersection; it can never extend authoritative locomotion.
    private static bool ClipCameraEdge(V2d inward, V2d start, V2d delta, ref Fix low, ref Fix high)
    {
        // Keeps the part of start + t·delta on the inward side of one plane; parallel edges stay
        // whole or vanish according to their start side.
        Fix startSide = inward.Dot(start), speed = inward.Dot(delta);
        if (FixMath.Abs(speed) < Epsilon) return startSide >= -Epsilon;
        Fix crossing = -startSide / speed;
        if (speed > 0) low = FixMath.Max(low, crossing); else high = FixMath.Min(high, crossing);
        return low <= high;
    }
    /// <summary>
    /// Inverse of NavDirections; −1 for any other offset.
    /// </summary>
    private static int DirectionSlot(int dx, int dz) => (dx, dz) switch
    { (1, 0) => 0, (0, 1) => 1, (-1, 0) => 2, (0, -1) => 3, (1, 1) => 4,
      (-1, 1) => 5, (-1, -1) => 6, (1, -1) => 7, _ => -1 };
    // Exact segment minima on the bilinear field; no corner-only misses.
    private Fix EdgeFieldMinimum(V2d from, int dx, int dz)
    {
        // Snaps the edge start to the nearest field node, then checks four field steps toward (dx,
        // dz).
        int x = (int)FixMath.Round((from.X - _origin.X) / Cell);
        int z = (int)FixMath.Round((from.Z - _origin.Z) / Cell);
        int start = z * _width + x, d = dz * _width + dx;
        Fix minimum = _distance[start];
        for (int i = 0; i < 4; i++)
        {
            Fix a = _distance[start], b = _distance[start + d];
            minimum = FixMath.Min(minimum, b);
            if (dx == 0 || dz == 0) { start += d; continue; } // Linear edge state.
            // Vertex is an interior stationary point of this bilinear edge.
            Fix c = _distance[start + dx] + _distance[start + dz * _width];
            Fix quadratic = a + b - c, linear = c - 2 * a;
            if (quadratic > 0 && linear < 0 && -linear < 2 * quadratic)
                minimum = FixMath.Min(minimum, a - linear * linear / (4 * quadratic));
            start += d;
        }
        return minimum;
    }
    /// <summary>
    /// Bakes the per-edge tables NavStep reads for the eight slots of every node. Terrain room is
    /// the distance-field minimum along the edge, redone for edges touching bounds. Region room,
    /// edge slope and the boundary room LineCellOpen reads depend only on height regions, which
    /// never change, so the first call allocates the tables and bakes them once. Each edge is cut
    /// where it crosses region outlines; every piece is sampled at its start, middle and end as an
    /// approach from the edge's start, and its slope is read at the middle. Rooms are capped at
    /// FieldRange, as the distance field is.
    /// </summary>
    private void BakeWalkingEdges(Bounds2d bounds)
    {
        // Region-based tables are allocated and baked once over the whole map; later calls refresh
        // terrain room only.
        bool regionsChanged = _walkRoom.Length == 0;
        if (regionsChanged)
        {
            _walkRoom = new Fix[_navCount * 8]; _walkTerrainRoom = new Fix[_navCount * 8];
            _walkSlope = new Fix[_navCount * 8]; _groundBoundaryRoom = new Fix[_navCount];
            _walkRegionRadius = FieldRange;
            bounds = Bounds;
        }
        // Edges from the nodes just outside the area cross it too.
        int minX = FixMath.Max(_navMinX, (int)FixMath.Floor(bounds.MinX * 2) - 1);
        int maxX = FixMath.Min(_navMinX + _navWidth - 1, (int)FixMath.Ceiling(bounds.MaxX * 2) + 1);
        int minZ = FixMath.Max(_navMinZ, (int)FixMath.Floor(bounds.MinZ * 2) - 1);
        int maxZ = FixMath.Min(_navMinZ + _navHeight - 1, (int)FixMath.Ceiling(bounds.MaxZ * 2) + 1);
        long[] ids = _queryIds.Rent(Math.Max(1, _regionIndex.Count));
        Fix[] cuts = _queryCuts.Rent(2 + _init.Regions.Length * 2);
        try
        {
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++)
                {
                    int cell = NavIndex(x, z);
                    V2d a = NavPlanar(cell);
                    int count;
                    if (regionsChanged)
                    {
                        count = _regionIndex.Query(Bounds2d.Segment(a, a).Grow(_walkRegionRadius), ids);
                        // Raised edges near the cell point, with no departure allowance.
                        _groundBoundaryRoom[cell] = FixMath.Min(FieldRange,
                            ApproachRoom(a, a, HeightAt(a), ids.AsSpan(0, count), false));
                    }
                    for (int slot = 0; slot < 8; slot++)
                    {
                        int next = _navNeighbors[cell * 8 + slot];
                        if (next < 0) continue;
                        // Terrain room is refreshed on every call.
                        _walkTerrainRoom[cell * 8 + slot] = EdgeFieldMinimum(a, NavDirections[slot].X, NavDirections[slot].Z);
                        if (!regionsChanged) continue;
                        V2d b = NavPlanar(next);
                        count = _regionIndex.Query(Bounds2d.Segment(a, b).Grow(_walkRegionRadius), ids);
                        // Cuts start with the two ends and gain every region crossing of the edge.
                        int cutCount = 2;
                        cuts[0] = 0; cuts[1] = 1;
                        for (int i = 0; i < count; i++)
                        {
                            var crossing = ShapeInterval(_init.Regions[(int)ids[i] - 1].Shape, a, b);
                            if (crossing.Low > crossing.High) continue;
                            cuts[cutCount++] = crossing.Low; cuts[cutCount++] = crossing.High;
                        }
                        cuts.AsSpan(0, cutCount).Sort();
                        // Room starts at FieldRange and slope at the steeper endpoint.
                        Fix room = FieldRange, slope = FixMath.Max(_navSlope[cell], _navSlope[next]), previous = 0;
                        for (int i = 0; i < cutCount; i++)
                        {
                            Fix cut = cuts[i];
                            for (int phase = 0; phase < 3; phase++)
                            {
                                V2d sample = a + (b - a) * (phase == 0 ? previous : phase == 1 ? (previous + cut) * Fix.Half : cut);
                                // Samples approach from the edge start, so outlines the mover is
                                // leaving are ignored.
                                room = FixMath.Min(room, ApproachRoom(a, sample, HeightAt(sample), ids.AsSpan(0, count), true));
                            }
                            var normal = SurfaceUp(a + (b - a) * ((previous + cut) * Fix.Half));
                            slope = FixMath.Max(slope, FixMath.Sqrt(normal.X * normal.X + normal.Z * normal.Z) /
                                FixMath.Max(normal.Y, Epsilon));
                            previous = cut;
                        }
                        _walkRoom[cell * 8 + slot] = room;
                        _walkSlope[cell * 8 + slot] = slope;
                    }
                }
        }
        finally { _queryIds.Return(ids); _queryCuts.Return(cuts); }
    }
    /// <summary>
    /// Distance to the nearest region outline that rises as a raised edge. Flat regions no higher
    /// than height plus a fixed margin are skipped, as are regions containing the point; for the
    /// rest, the outline point nudged one raw unit toward the shape centre must stand higher than
    /// that margin. With allowDeparture, outlines not closer to point than to from are ignored.
    /// MaxValue when none.
    /// </summary>
    private Fix ApproachRoom(V2d from, V2d point, Fix height, ReadOnlySpan<long> regions,
        bool allowDeparture)
    {
        Fix clearance = Fix.MaxValue;
        foreach (var index in regions)
        {
            var region = _init.Regions[(int)index - 1];
            if (region.RampAxis == RampAxis.None && region.Height <= height + new Fix(16384) + Epsilon) continue;
            Fix candidate = FixedGeometry.SignedDistance(region.Shape, point);
            if (candidate <= Epsilon || candidate >= clearance) continue;
            V2d nearestEdge = ClosestBoundary(region.Shape, point);
            var toCenter = region.Shape.Center - nearestEdge;
            if (toCenter.Length > Epsilon) nearestEdge += toCenter * (Epsilon / toCenter.Length);
            if (RegionHeight(region, nearestEdge) <= height + new Fix(16384) + Epsilon) continue;
            if (allowDeparture && candidate >= FixedGeometry.SignedDistance(region.Shape, from) - Epsilon) continue;
            clearance = candidate;
        }
        return clearance;
    }
    // Finite-step metric captures peaks and slopes between endpoints.
    private void BuildDistanceField()
    {
        // Origin floored to a multiple of Cell; width and height add one node past the ceiling so
        // the max bound is covered.
        _origin = new(FixMath.Floor(Bounds.MinX / Cell) * Cell, FixMath.Floor(Bounds.MinZ / Cell) * Cell);
        _width = checked((int)FixMath.Ceiling((Bounds.MaxX - _origin.X) / Cell) + 1);
        _height = checked((int)FixMath.Ceiling((Bounds.MaxZ - _origin.Z) / Cell) + 1);
        // Cell count in long before the MaxCells test.
        if ((long)_width * _height > _init.MaxCells) throw new CombatInputException("Distance field exceeds limit", ResultCode.InvalidInput);
        _distance = new Fix[_width * _height]; _airDistance = new Fix[_distance.Length]; _floor = new Fix[_distance.Length];
        foreach (var p in _init.Profiles) if (p.Kind is LocomotionKind.Flight or LocomotionKind.Hover) { _airAltitude = p.Altitude; break; }
        RebuildField(Bounds);
    }
    /// <summary>
    /// Distance to the nearest bounds edge, negative outside.
    /// </summary>
    private Fix BoundClearance(V2d p) => FixMath.Min(FixMath.Min(p.X - Bounds.MinX, Bounds.MaxX - p.X),
        FixMath.Min(p.Z - Bounds.MinZ, Bounds.MaxZ - p.Z));
    /// <summary>
    /// Recomputes field nodes in the area in 8 × 8 blocks, one index query per block. For a changed
    /// body, nodes where it is in neither height band, or lies farther than every cached value it
    /// could affect, keep their values, since it neither set nor can lower them. Ground clearance
    /// counts blockers rising a margin above the floor and starting below TorsoHeight plus half
    /// BodyHeight; aerial clearance counts blockers reaching the air altitude.
    /// </summary>
    private void RebuildField(Bounds2d area, TerrainBody changedBody = null)
    {
        int left = FixMath.Clamp((int)FixMath.Floor((area.MinX - _origin.X) / Cell), 0, _width - 1);
        int right = FixMath.Clamp((int)FixMath.Ceiling((area.MaxX - _origin.X) / Cell), 0, _width - 1);
        int low = FixMath.Clamp((int)FixMath.Floor((area.MinZ - _origin.Z) / Cell), 0, _height - 1);
        int high = FixMath.Clamp((int)FixMath.Ceiling((area.MaxZ - _origin.Z) / Cell), 0, _height - 1);
        long[] scratch = null;
        // Up to 256 ids on the stack; larger sets use the shared pool.
        Span<long> bodyIds = _index.Count <= 256 ? stackalloc long[_index.Count] : (scratch = ArrayPool<long>.Shared.Rent(_index.Count));
        try
        {
            for (int blockZ = low; blockZ <= high; blockZ += 8)
                for (int blockX = left; blockX <= right; blockX += 8)
                {
        int lastX = FixMath.Min(right, blockX + 7), lastZ = FixMath.Min(high, blockZ + 7);
        int nearby = _index.Query(new Bounds2d(_origin.X + blockX * Cell, _origin.Z + blockZ * Cell,
            _origin.X + lastX * Cell, _origin.Z + lastZ * Cell).Grow(FieldRange), bodyIds);
        for (int z = blockZ; z <= lastZ; z++)
            for (int x = blockX; x <= lastX; x++)
            {
                var point = new V2d(_origin.X + x * Cell, _origin.Z + z * Cell);
                int index = z * _width + x;
                if (changedBody != null)
                {
                    // The bands are taken around the cached floor with a margin on either side.
                    Fix floorMargin = new(8193);
                    Fix floor = _floor[index] - floorMargin;
                    Fix ceiling = _floor[index] + floorMargin;
                    // The projection cannot leave the region-based local floor,
                    // so retain only truly distance- and height-relevant cells.
                    var shape = changedBody.Shape;
                    Fix bodyTop = shape.BaseHeight + shape.Height;
                    bool groundBody = changedBody.SolidBoundary ||
                        changedBody.BlocksMovement && bodyTop > floor + new Fix(6554) &&
                        shape.BaseHeight < ceiling + CombatAbi.TorsoHeight + CombatAbi.BodyHeight * Fix.Half;
                    bool aerialBody = changedBody.SolidBoundary ||
                        changedBody.BlocksMovement && bodyTop >= floor + _airAltitude &&
                        shape.BaseHeight < ceiling + _airAltitude + CombatAbi.BodyHeight;
                    if (!groundBody && !aerialBody) continue;
                    Fix retainedDistance = FixedGeometry.SignedDistance(shape, point);
                    if ((!groundBody || retainedDistance > _distance[index]) &&
                        (!aerialBody || retainedDistance > _airDistance[index])) continue;
                }
                Fix height = HeightAt(point);
                Fix clearance = FixMath.Min(FieldRange, BoundClearance(point));
                Fix aerial = clearance;
                for (int slot = 0; slot < nearby; slot++)
                {
                    var body = _bodies[bodyIds[slot]];
                    if (!body.Active || body.Hp <= 0 || !body.BlocksMovement && !body.SolidBoundary) continue;
                    Fix distance = FixedGeometry.SignedDistance(body.Shape, point);
                    Fix bodyTop = body.Shape.BaseHeight + body.Shape.Height;
                    // Profile-specific filtering can run after caching.
                    if (body.SolidBoundary || bodyTop > height + new Fix(6554) &&
                        body.Shape.BaseHeight < height + CombatAbi.TorsoHeight + CombatAbi.BodyHeight * Fix.Half)
                        clearance = FixMath.Min(clearance, distance);
                    if (body.SolidBoundary || bodyTop >= height + _airAltitude &&
                        body.Shape.BaseHeight < height + _airAltitude + CombatAbi.BodyHeight)
                        aerial = FixMath.Min(aerial, distance);
                }
                _distance[index] = clearance; _airDistance[index] = aerial;
                // Quantised floor; this is the value GridHeight returns.
                _floor[index] = FixMath.Round(height * 4) * new Fix(16384);
            }
                }
        }
        finally { if (scratch != null) ArrayPool<long>.Shared.Return(scratch); }
    }
    /// <summary>
    /// Bilinear sample: coordinates clamp to the grid and the lower corner stops one short of the
    /// edge, so its +1 neighbours exist (the grid is at least 2 × 2). x 2.25 uses nodes 2 and 3
    /// with weight 0.25 on node 3.
    /// </summary>
    private Fix SampleField(Fix[] field, V2d p)
    {
        Fix x = FixMath.Clamp((p.X - _origin.X) / Cell, 0, _width - 1);
        Fix z = FixMath.Clamp((p.Z - _origin.Z) / Cell, 0, _height - 1);
        int x0 = FixMath.Min((int)x, _width - 2), z0 = FixMath.Min((int)z, _height - 2);
        Fix dx = x - x0, dz = z - z0;
        return (field[z0 * _width + x0] * (1 - dx) + field[z0 * _width + x0 + 1] * dx) * (1 - dz) +
               (field[(z0 + 1) * _width + x0] * (1 - dx) + field[(z0 + 1) * _width + x0 + 1] * dx) * dz;
    }
    // Nearest-cell floor for conservative field-based budget bounds.
    internal Fix GridHeight(V2d p)
    {
        // Nearest node by rounding, clamped to the grid.
        int x = FixMath.Clamp((int)FixMath.Round((p.X - _origin.X) / Cell), 0, _width - 1);
        int z = FixMath.Clamp((int)FixMath.Round((p.Z - _origin.Z) / Cell), 0, _height - 1);
        return _floor[z * _width + x];
    }
    /// <summary>
    /// Clearance of a body at p. Outside bounds the bound distance is returned. Unsupported points
    /// that are grounded, or airborne within a tolerance of the baked air altitude above the grid
    /// floor, sample the cached field. Anything else queries bodies exactly, skipping the support
    /// and bodies whose vertical span misses the body from Y to Y + Height.
    /// </summary>
    internal Fix Clearance(V3d p, MovementProfile profile, bool airborne = false, long support = 0)
    {
        if (!WithinBounds(p.XZ, 0)) return BoundClearance(p.XZ);
        if (support == 0 && (!airborne || Fix.Abs(p.Y - GridHeight(p.XZ) - _airAltitude) < new Fix(6554)))
            return FixMath.Min(BoundClearance(p.XZ),
                SampleField(airborne ? _airDistance : _distance, p.XZ));
        Fix clearance = FixMath.Min(FieldRange, BoundClearance(p.XZ));
        long[] scratch = null;
        Span<long> nearby = _index.Count <= 256 ? stackalloc long[_index.Count] : (scratch = ArrayPool<long>.Shared.Rent(_index.Count));
        try
        {
            int count = _index.Query(new Bounds2d(p.X, p.Z, p.X, p.Z).Grow(FieldRange), nearby);
            for (int i = 0; i < count; i++)
            {
                var body = _bodies[nearby[i]];
                if (body.Id == support || !body.Active || body.Hp <= 0 || !body.BlocksMovement && !body.SolidBoundary) continue;
                if (!body.SolidBoundary && (p.Y >= body.Shape.BaseHeight + body.Shape.Height + new Fix(655) || p.Y + profile.Height <= body.Shape.BaseHeight)) continue;
                clearance = FixMath.Min(clearance, FixedGeometry.SignedDistance(body.Shape, p.XZ));
            }
        }
        finally { if (scratch != null) ArrayPool<long>.Shared.Return(scratch); }
        return clearance;
    }

    /// <summary>
    /// Pushes a desired pose clear of blockers: up to four steps along the clearance gradient
    /// (central differences half a Cell apart) by the deficit, so radius 0.5 at clearance 0.3 moves
    /// about 0.2. Grounded unsupported poses must pass the height step, else slide along one axis,
    /// else stay at from, and take the floor height. Any final failure returns from.
    /// </summary>
    internal V3d ProjectTerrain(V3d from, V3d desired, MovementProfile profile, bool airborne, long support = 0)
    {
        V3d result = desired;
        for (int iteration = 0; iteration < 4; iteration++)
        {
            Fix clearance = Clearance(result, profile, airborne, support);
            Fix deficit = profile.Radius + new Fix(13) - clearance;
            if (deficit <= 0) break;
            Fix sample = Cell * Fix.Half;
            V2d gradient = new(
                Clearance(result with { X = result.X + sample }, profile, airborne, support) -
                Clearance(result with { X = result.X - sample }, profile, airborne, support),
                Clearance(result with { Z = result.Z + sample }, profile, airborne, support) -
                Clearance(result with { Z = result.Z - sample }, profile, airborne, support));
            // A flat gradient pushes back toward from, then along +X.
            if (gradient.Length < Epsilon) gradient = from.XZ - result.XZ;
            if (gradient.Length < Epsilon) gradient = new(1, 0);
            V2d correction = gradient * (deficit / gradient.Length);
            result += new V3d(correction.X, 0, correction.Z);
        }
        if (!airborne && support == 0)
        {
            if (!HeightStepOpen(from.XZ, result.XZ, profile))
            {
                V3d keepZ = result with { Z = from.Z }, keepX = result with { X = from.X };
                if (HeightStepOpen(from.XZ, keepZ.XZ, profile) && Clearance(keepZ, profile) >= profile.Radius) result = keepZ;
                else if (HeightStepOpen(from.XZ, keepX.XZ, profile) && Clearance(keepX, profile) >= profile.Radius) result = keepX;
                else result = from;
            }
            result = result with { Y = HeightAt(result.XZ) };
        }
        if (Clearance(result, profile, airborne, support) + Epsilon < profile.Radius ||
            !WithinBounds(result.XZ, profile.Radius)) return from;
        if (result.Y + CombatAbi.TorsoHeight + profile.Height * Fix.Half >
            CeilingAt(result.XZ, profile.Radius)) return from;
        return result;
    }
    /// <summary>
    /// Stepping into a different floor region whose grid floor rises more than a margin is refused
    /// unless each point also lies in the other's region; after that, b must be open when
    /// approached from a.
    /// </summary>
    private bool HeightStepOpen(V2d a, V2d b, MovementProfile profile)
    {
        var fromRegion = FloorRegionAt(a); var toRegion = FloorRegionAt(b);
        if (!ReferenceEquals(fromRegion, toRegion) &&
            !((fromRegion == null || Contains(fromRegion.Shape, b)) &&
              (toRegion == null || Contains(toRegion.Shape, a))) &&
            GridHeight(b) - GridHeight(a) > new Fix(16384) + Epsilon) return false;
        return GroundPointOpen(b, profile, a);
    }
    /// <summary>
    /// Samples the segment every half Cell, both ends included; grounded samples take the floor
    /// height. Each needs clearance, bounds, a height step from the previous sample when grounded
    /// and unsupported, and head room.
    /// </summary>
    internal bool StraightOpen(V3d a, V3d b, MovementProfile profile, bool airborne = false, long support = 0)
    {
        int steps = Math.Max(1, (int)FixMath.Ceiling((b - a).Length / (Cell * Fix.Half)));
        V3d previous = a;
        for (int index = 0; index <= steps; index++)
        {
            V3d raw = a + (b - a) * ((Fix)index / steps);
            V3d sample = airborne || support != 0 ? raw : raw with { Y = HeightAt(raw.XZ) };
            if (Clearance(sample, profile, airborne, support) + Epsilon < profile.Radius ||
                !WithinBounds(sample.XZ, profile.Radius) ||
                !(airborne || support != 0 || HeightStepOpen(previous.XZ, sample.XZ, profile)) ||
                sample.Y + CombatAbi.TorsoHeight + profile.Height * Fix.Half >
                    CeilingAt(sample.XZ, profile.Radius)) return false;
            previous = sample;
        }
        return true;
    }

    /// <summary>
    /// Reach data for one planning template and radius tier: per-node edge bits and climbs,
    /// component labels with a reachability closure, a sector graph for corridor search, dirty
    /// tracking for amortised refresh, and scratch reused across relabels.
    /// </summary>
    private sealed class Components
    {
        /// <summary>
        /// Label key compared by EnsureComponents and SelectComponents.
        /// </summary>
        internal readonly MovementProfile Profile;
        /// <summary>
        /// Bits 0 to 11 are usable slots and bit 12 marks the node open.
        /// </summary>
        internal readonly ushort[] Edges;
        /// <summary>
        /// Climb targets, four per node, spiders only.
        /// </summary>
        internal readonly int[] Climbs;
        /// <summary>
        /// Component id per node, −1 when closed or unlabelled.
        /// </summary>
        internal readonly int[] Label;
        /// <summary>
        /// Number of component ids in use, including freed ones awaiting reuse.
        /// </summary>
        internal int Count;
        /// <summary>
        /// Set by terrain edits; reach queries refuse a dirty map.
        /// </summary>
        internal bool Dirty;
        /// <summary>
        /// Bumped per edit so a refresh can tell whether it saw the latest one.
        /// </summary>
        internal int Generation;
        /// <summary>
        /// Union of the areas edited since the last clean refresh.
        /// </summary>
        internal Bounds2d DirtyArea;
        /// <summary>
        /// Sector id per node, −1 outside any sector.
        /// </summary>
        internal readonly int[] Sectors;
        internal int SectorCount;
        /// <summary>
        /// Freed component ids, reused by the next relabel.
        /// </summary>
        internal readonly Stack<int> Free = new();
        /// <summary>
        /// Per-component bitset of reachable components.
        /// </summary>
        internal ulong[][] Reachable = Array.Empty<ulong[]>();
        /// <summary>
        /// CSR offsets and targets of sector links, forward and reverse.
        /// </summary>
        internal int[] SectorOffsets = Array.Empty<int>();
        internal int[] SectorNeighbors = Array.Empty<int>();
        internal int[] SectorReverseOffsets = Array.Empty<int>();
        internal int[] SectorReverseNeighbors = Array.Empty<int>();
        /// <summary>
        /// Deduplicates packed sector links.
        /// </summary>
        internal readonly StableMap<long, byte> SectorLinks = new();
        /// <summary>
        /// Condensed graph: successor set and predecessor list per component.
        /// </summary>
        internal HashSet<int>[] Outgoing = Array.Empty<HashSet<int>>();
        internal List<int>[] Incoming = Array.Empty<List<int>>();
        /// <summary>
        /// Count of successors not yet merged, per component, during closure.
        /// </summary>
        internal int[] Remaining = Array.Empty<int>();
        /// <summary>
        /// Affected flag per component during an incremental refresh.
        /// </summary>
        internal bool[] Affected = Array.Empty<bool>();
        /// <summary>
        /// Components ready for closure.
        /// </summary>
        internal readonly Queue<int> Ready = new();

        /// <summary>
        /// Labels start at −1; climb storage exists only for spider maps, with every link −1.
        /// </summary>
        internal Components(MovementProfile p, int nodes)
        {
            Profile = p;
            Edges = new ushort[nodes];
            Label = new int[nodes];
            Array.Fill(Label, -1);
            Sectors = new int[nodes];
            Climbs = p.Kind == LocomotionKind.Spider ? new int[nodes * 4] : Array.Empty<int>();
            Array.Fill(Climbs, -1);
        }
    }
}
