using System;
using Protocol1401.Combat;
using Xunit;

namespace Protocol1401.Tests;

/// <summary>
/// The fixed-point and geometry core the battle jobs rest on: trig tables, shape distances and
/// bounds, segment clipping, terrain traces and the walking edges of the navigation graph (Fix
/// parsing, rounding and Pcg32 are covered by FixTests).
/// </summary>
public class CombatCoreTests
{
    static Fix R(long numerator, long denominator) => Fix.Ratio(numerator, denominator);

    static void Near(Fix expected, Fix actual, long rawTolerance = 2) =>
        Assert.True(Math.Abs(expected.Raw - actual.Raw) <= rawTolerance, $"expected {expected}, got {actual}");

    [Theory]
    [InlineData(0u, 0L, 65536L)]
    [InlineData(FixTrig.Quarter, 65536L, 0L)]
    [InlineData(FixTrig.Half, 0L, -65536L)]
    [InlineData(FixTrig.Half + FixTrig.Quarter, -65536L, 0L)]
    [InlineData(1u << 28, 25080L, 60547L)] // table entries 1024 and 3072
    [InlineData(1u << 29, 46341L, 46341L)] // table entry 2048, an eighth turn
    public void SineAndCosineReadTheQuarterTable(uint phase, long sin, long cos)
    {
        Assert.Equal(sin, FixTrig.Sin(phase).Raw);
        Assert.Equal(cos, FixTrig.Cos(phase).Raw);
    }

    [Theory]
    [InlineData(65536L, 0L, FixTrig.Quarter)]
    [InlineData(0L, -65536L, FixTrig.Half)]
    [InlineData(-65536L, 0L, FixTrig.Half + FixTrig.Quarter)]
    [InlineData(65536L, 65536L, 1u << 29)]
    [InlineData(16384L, 65536L, 167458907u)] // table entry 1024
    [InlineData(-65536L, 16384L, 3388684379u)] // swapped, then below the x axis: -(quarter - entry 1024)
    public void Atan2ReflectsTheOctantTable(long z, long x, uint phase) =>
        Assert.Equal(phase, FixTrig.Atan2(new Fix(z), new Fix(x)));

    static ShapeDefinition Shape(string kind) => kind switch
    {
        "circle" => new ShapeDefinition { Kind = ShapeKind.Circle, Center = new(1, 2), Radius = R(1, 2) },
        "wall" => new ShapeDefinition { Kind = ShapeKind.Wall, Center = new(0, 0), End = new(4, 0), Radius = R(1, 2) },
        "box" => new ShapeDefinition { Kind = ShapeKind.Box, Center = new(0, 0), Size = new(4, 2) },
        "turned box" => new ShapeDefinition { Kind = ShapeKind.Box, Center = new(0, 0), Size = new(4, 2), RotationPhase = FixTrig.Quarter },
        _ => new ShapeDefinition { Kind = ShapeKind.Convex, Vertices = [new(0, 0), new(4, 0), new(0, 4)] },
    };

    [Theory]
    [InlineData("circle", 3, 2, 98304L)]       // 2 from the centre, radius 0.5
    [InlineData("circle", 1, 2, -32768L)]      // at the centre
    [InlineData("wall", 2, 3, 163840L)]        // 3 from the axis
    [InlineData("wall", 6, 0, 98304L)]         // 2 past the end
    [InlineData("wall", 2, 0, -32768L)]
    [InlineData("box", 3, 0, 65536L)]
    [InlineData("box", 0, 0, -65536L)]         // half of the short side
    [InlineData("box", 3, 2, 92681L)]          // corner: sqrt(2)
    [InlineData("turned box", 0, 3, 65536L)]   // the long side now runs along Z
    [InlineData("turned box", 2, 0, 65536L)]
    [InlineData("convex", 1, 1, -65536L)]
    [InlineData("convex", -1, 1, 65536L)]
    [InlineData("convex", 4, 4, 185363L)]      // sqrt(8) beyond the long edge
    public void SignedDistanceIsNegativeInside(string kind, int x, int z, long raw) =>
        Assert.Equal(raw, FixedGeometry.SignedDistance(Shape(kind), new V2d(x, z)).Raw);

    [Theory]
    [InlineData("circle", 32768L, 98304L, 98304L, 163840L)]
    [InlineData("wall", -32768L, -32768L, 294912L, 32768L)]
    [InlineData("box", -131072L, -65536L, 131072L, 65536L)]
    [InlineData("turned box", -65536L, -131072L, 65536L, 131072L)]
    [InlineData("convex", 0L, 0L, 262144L, 262144L)]
    public void ShapeBoundsCoverEachKind(string kind, long minX, long minZ, long maxX, long maxZ) =>
        Assert.Equal(new Bounds2d(new Fix(minX), new Fix(minZ), new Fix(maxX), new Fix(maxZ)),
            CombatGeometry.ShapeBounds(Shape(kind)));

    [Theory]
    [InlineData(0, 0L, 16384L, 49152L)]        // crosses x = -1..1 of the 4-long segment
    [InlineData(0, 32768L, 8192L, 57344L)]     // grown by 0.5 on both faces
    [InlineData(85197, 32768L, 9830L, 55706L)] // z = 1.3: only the rounded corners reach, x = -1.4..1.4
    [InlineData(85197, 0L, 131072L, -65536L)]  // misses the bare box: empty (2, -1)
    public void ShapeIntervalClipsASegmentCrossingABox(long zRaw, long radiusRaw, long low, long high)
    {
        var box = new ShapeDefinition { Kind = ShapeKind.Box, Size = new(2, 2) };
        var crossing = CombatGeometry.ShapeInterval(box, new V2d(-2, new Fix(zRaw)), new V2d(2, new Fix(zRaw)), new Fix(radiusRaw));
        Near(new Fix(low), crossing.Low, 8);
        Near(new Fix(high), crossing.High, 8);
    }

    [Theory]
    [InlineData(0, 4, true, 16384L, 49152L)]      // 0 + 4t within [1, 3]
    [InlineData(2, 0, true, 0L, 65536L)]          // standing still inside: interval kept
    [InlineData(5, 0, false, 0L, 65536L)]         // standing still outside
    [InlineData(5, -1, false, 131072L, 65536L)]   // 5 - t reaches [1, 3] only for t in [2, 4]
    public void ClipBracketedNarrowsTheSlab(int start, int velocity, bool open, long low, long high)
    {
        Fix lowValue = 0, highValue = 1;
        Assert.Equal(open, FixedGeometry.ClipBracketed(start, velocity, 1, 3, ref lowValue, ref highValue, default));
        Assert.Equal(low, lowValue.Raw);
        Assert.Equal(high, highValue.Raw);
    }

    static CombatGeometry World(TerrainBody[] bodies = null, HeightRegion[] regions = null, MovementProfile profile = null) =>
        new(new GeometryInit
        {
            WorldEpoch = 1,
            Bounds = new Bounds2d(-4, -2, 4, 2),
            Bodies = bodies ?? [],
            Regions = regions ?? [],
            Profiles = [profile ?? new MovementProfile()],
        });

    static TerrainBody Block(long id, bool blocksSight = true) => new()
    {
        Id = id,
        BlocksSight = blocksSight,
        SolidBoundary = false,
        Shape = new ShapeDefinition { Kind = ShapeKind.Box, Size = new(2, 2), Height = 2 },
    };

    [Fact]
    public void TerrainTraceHitsTheNearFaceAndMissesOverTheTop()
    {
        using var geometry = World([Block(7)]);
        V3d from = new(-3, 1, R(1, 2)), to = new(3, 1, R(1, 2));
        var hit = geometry.TraceShot(from, to);
        Assert.True(hit.Hit);
        Assert.Equal(7, hit.TerrainId);
        Near(R(1, 3), hit.Fraction, 4);   // enters at x = -1 of a 6-long ray, backed off by the guard
        Near(-1, hit.Position.X, 20);
        Assert.Equal(new V3d(-1, 0, 0), hit.Normal);
        Assert.False(geometry.LineOfSight(from, to));

        var swept = geometry.TraceShot(from, to, R(1, 4));
        Assert.True(swept.Hit);
        Near(R(7, 24), swept.Fraction, 200); // a 0.25 sphere touches at x = -1.25

        V3d over = new(-3, 3, 0), beyond = new(3, 3, 0);
        var miss = geometry.TraceShot(over, beyond);
        Assert.Equal(new ShotTrace(false, 1, beyond, V3d.Up, 0, 0), miss);
        Assert.True(geometry.LineOfSight(over, beyond));
    }

    [Fact]
    public void SolidBoundariesStopTracesAtAnyHeight()
    {
        using var geometry = World([Block(2) with { SolidBoundary = true }]);
        var hit = geometry.TraceShot(new V3d(-3, 1, R(1, 2)), new V3d(3, 1, R(1, 2)));
        // A hit lands a few raw units short of the face; its normal still points back out of it.
        Assert.Equal(new V3d(-1, 0, 0), hit.Normal);
        Assert.False(geometry.LineOfSight(new V3d(-3, 3, 0), new V3d(3, 3, 0)));
    }

    [Fact]
    public void VectorsPrintTheirCoordinates() =>
        Assert.Equal("V3d { X = 1, Y = 2.5, Z = -3 }", new V3d(1, R(5, 2), -3).ToString());

    [Fact]
    public void SightTracesSkipBodiesThatOnlyBlockShots()
    {
        using var geometry = World([Block(3, blocksSight: false)]);
        V3d from = new(-3, 1, 0), to = new(3, 1, 0);
        Assert.True(geometry.LineOfSight(from, to));
        Assert.Equal(3, geometry.TraceShot(from, to).TerrainId);
    }

    [Theory]
    [InlineData(-2, 1, 0, -65536L, 0L, 0L)]      // beside the box: its face normal
    [InlineData(0, 3, 0, 0L, 65536L, 0L)]        // above the top
    [InlineData(0, -1, 0, 0L, -65536L, 0L)]      // below the base
    [InlineData(2, 3, 0, 46340L, 46340L, 0L)]    // past the edge and above: diagonal
    [InlineData(1, 1, 0, 65536L, 0L, 0L)]        // on the face: central difference
    public void ShapeNormalPointsOutOfTheNearestFace(int x, int y, int z, long nx, long ny, long nz)
    {
        var normal = CombatGeometry.ShapeNormal(Block(1).Shape, new V3d(x, y, z));
        Near(new Fix(nx), normal.X, 2);
        Near(new Fix(ny), normal.Y, 2);
        Near(new Fix(nz), normal.Z, 2);
    }

    [Theory]
    [InlineData(3, false, 393216L)]  // within detection range: capped at 6
    [InlineData(3, true, 655360L)]   // revealed: the 12 reveal range does not cap 10
    [InlineData(1, false, 655360L)]  // inside the close range: uncapped
    public void CoverCapsTheSightRangeOfAPointInside(int distance, bool revealed, long range)
    {
        var geometry = new CombatGeometry(new GeometryInit
        {
            WorldEpoch = 1,
            Covers = [new CoverRegion { Shape = new ShapeDefinition { Kind = ShapeKind.Circle, Radius = 1 } }],
        });
        Assert.Equal(range, geometry.CoverRange(new V2d(0, 0), distance, 10, revealed).Raw);
        Assert.Equal(10, geometry.CoverRange(new V2d(3, 0), distance, 10, revealed));
    }

    [Theory]
    [InlineData("open", -3, 0, 3, 0, ResultCode.Ok)]
    [InlineData("wall", -3, 0, 3, 0, ResultCode.Blocked)]     // a wall body across the map
    [InlineData("wall", -3, -1, -2, 1, ResultCode.Ok)]        // on one side of it
    [InlineData("posts", -3, 0, 0, 0, ResultCode.Ok)]
    [InlineData("posts", -3, 0, 3, 0, ResultCode.Blocked)]    // posts clear of every node still close the edges between
    [InlineData("cliff", -3, 0, 0, 0, ResultCode.Ok)]
    [InlineData("cliff", -3, 0, 2, 0, ResultCode.Blocked)]    // up a 0.5 ledge
    [InlineData("cliff", 2, 0, -3, 0, ResultCode.Ok)]         // stepping down off it
    [InlineData("ramp", -3, 0, 2, 0, ResultCode.Ok)]          // up the same rise as a ramp
    [InlineData("steep", -3, 0, 3, 0, ResultCode.Ok)]
    [InlineData("steep", -3, 0, 3, 0, ResultCode.Blocked, 50)] // a 0.67 slope between two flat nodes
    public void WalkingEdgesStopAtWallsAndLedges(string map, int fromX, int fromZ, int toX, int toZ, ResultCode expected, int maxSlopePercent = 80)
    {
        var bodies = map == "wall"
            ? new[] { new TerrainBody { Id = 1, Shape = new ShapeDefinition { Kind = ShapeKind.Wall, Center = new(0, -3), End = new(0, 3), Radius = R(1, 10), Height = 2 } } }
            // Thin posts in the middle of the grid squares along x = 0.25, 0.30 from the nodes.
            : map == "posts"
            ? Enumerable.Range(0, 8).Select(i => new TerrainBody { Id = i + 1, Shape = new ShapeDefinition { Kind = ShapeKind.Circle, Center = new(R(1, 4), R(2 * i - 7, 4)), Radius = R(1, 20), Height = 2 } }).ToArray()
            : [];
        // A strip across the whole map, x from 1 to 3, half a unit high; the default ceiling of 2
        // stays above the short profile's head.
        var regions = map is "cliff" or "ramp"
            ? new[] { new HeightRegion { Shape = new ShapeDefinition { Kind = ShapeKind.Box, Center = new(2, 0), Size = new(2, 6) }, Height = R(1, 2), RampAxis = map == "ramp" ? RampAxis.X : RampAxis.None } }
            // A strip from x = 0.1 to 0.4 rising 0.2: too narrow to hold a node, too low for a ledge.
            : map == "steep"
            ? [new HeightRegion { Shape = new ShapeDefinition { Kind = ShapeKind.Box, Center = new(R(1, 4), 0), Size = new(R(3, 10), 6) }, Height = R(1, 5), RampAxis = RampAxis.X }]
            : [];
        using var geometry = World(bodies, regions, new MovementProfile { Radius = R(1, 4), Height = R(1, 5), MaxSlope = R(maxSlopePercent, 100) });
        V2d from = new(fromX, fromZ), to = new(toX, toZ);
        Assert.Equal(expected, geometry.Reach(new V3d(from.X, geometry.HeightAt(from), from.Z),
            new V3d(to.X, geometry.HeightAt(to), to.Z), 0));
    }

    [Fact]
    public void ReachRefreshDroppedByAGroundPlanChangeIsRedone()
    {
        var wall = new TerrainBody { Id = 1, Shape = new ShapeDefinition { Kind = ShapeKind.Wall, Center = new(0, -5), End = new(0, 5), Radius = R(1, 10), Height = 20 } };
        using var geometry = new CombatGeometry(new GeometryInit
        {
            WorldEpoch = 1,
            Bounds = new Bounds2d(-8, -4, 8, 4),
            Bodies = [wall],
            Profiles = [new MovementProfile(), new MovementProfile { Kind = LocomotionKind.Flight }],
        });
        V3d west = new(-3, 0, 0), east = new(3, 0, 0);
        Assert.Equal(ResultCode.Blocked, geometry.Reach(west, east, 1));
        geometry.PatchTerrain(wall, TerrainOperation.Remove);
        // Ten advances finish the ground map and leave the flight map between its edges and labels.
        for (int i = 0; i < 10; i++) geometry.AdvanceReachUpdates();
        geometry.RegisterProfiles([new MovementProfile { Height = 3 }]);
        for (int i = 0; i < 10; i++) geometry.AdvanceReachUpdates();
        Assert.Equal(ResultCode.Ok, geometry.Reach(west, east, 1));
    }
}
