/*
 * Immutable, init-only terrain geometry for setting up a combat world; collections default to
 * empty arrays, so an unconfigured instance has no terrain content.
 */
namespace Protocol1401.Combat;

public sealed record GeometryInit
{
    public long WorldEpoch { get; init; }
    public string Digest { get; init; } = "";
    /// <summary>
    /// Default bounds are symmetric about the origin on both axes.
    /// </summary>
    public Bounds2d Bounds { get; init; } = new((Fix)(-9), -new Fix(294912L), (Fix)9, new Fix(294912L));
    public TerrainBody[] Bodies { get; init; } = [];
    public HeightRegion[] Regions { get; init; } = [];
    public CoverRegion[] Covers { get; init; } = [];
    public TerrainMask[] Masks { get; init; } = [];
    public MovementProfile[] Profiles { get; init; } = [];
    public Fix Ceiling { get; init; } = (Fix)8;
    public int MaxCells { get; init; } = 4_194_304;
}
