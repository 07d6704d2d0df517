using System;

namespace Protocol1401.Combat;

/// <summary>
/// A fixed solid patch of the map (wall, pillar, cover block).
/// </summary>
public sealed record TerrainBody
{
	public long Id { get; init; }
	/// <summary>
	/// Each body gets its own default shape instance, and record equality compares it through
	/// ShapeDefinition's own Equals.
	/// </summary>
	public ShapeDefinition Shape { get; init; } = new ShapeDefinition();

	/// <summary>Structure. Shot damage reduces it; <see cref="Invulnerable"/> bodies take none.</summary>
	public Fix Hp { get; init; } = Fix.One;
	public bool Active { get; init; } = true;

	/// <summary>Immovable bodies never pause for mover arbitration.</summary>
	public bool Static { get; init; } = true;

	/// <summary>Stops mover centers (the mover's radius is inflated for the test).</summary>
	public bool BlocksMovement { get; init; } = true;

	/// <summary>Blocks line of sight.</summary>
	public bool BlocksSight { get; init; } = true;

	/// <summary>Stops bullet and grenade hit sweeps.</summary>
	public bool BlocksShots { get; init; } = true;

	/// <summary>Cannot be destroyed.</summary>
	public bool Invulnerable { get; init; }

	/// <summary>Stops the area LOS ray outright.</summary>
	public bool SolidBoundary { get; init; } = true;

	/// <summary>Movers may climb this body.</summary>
	public bool Climbable { get; init; } = true;

	/// <summary>A hovering mover may cross this body.</summary>
	public bool HoverCrossable { get; init; } = true;
}

/// <summary>
/// Relief declared over a shape: a plateau at <see cref="Height"/>, or a ramp along
/// <see cref="RampAxis"/> that gains <see cref="Ceiling"/> across the column.
/// </summary>
public sealed record HeightRegion
{
	public ShapeDefinition Shape { get; init; } = new ShapeDefinition();
	public Fix Height { get; init; }

	/// <summary>The declared ramp profile.</summary>
	public RampAxis RampAxis { get; init; } = RampAxis.None;

	public Fix RampFrom { get; init; }

	/// <summary>Height gained across the column, 0 for a pure plateau.</summary>
	public Fix Ceiling { get; init; } = Fix.Two;

	/// <summary>The data's own layer number, carried through for readers.</summary>
	public int Layer { get; init; }
}

/// <summary>
/// Dense terrain aligned to the navigation-grid metres.
/// </summary>
public sealed record TerrainMask
{
	public Bounds2d Bounds { get; init; }
	public int Width { get; init; }
	public int Height { get; init; }
	/// <summary>
	/// Record equality compares these arrays by reference, so two masks with identical cell values
	/// are unequal, and a with-copy shares the same arrays. Unset grids default to empty arrays
	/// rather than null.
	/// </summary>
	public Fix[] Speed { get; init; } = Array.Empty<Fix>();
	public Fix[] Concealment { get; init; } = Array.Empty<Fix>();
	public Fix[] Smoke { get; init; } = Array.Empty<Fix>();
	public int LocomotionMask { get; init; } = 63;
}

/// <summary>A visibility contributor.</summary>
/// <param name="DetectionRange">The far intersection distance must be BELOW this for the cover to apply.</param>
/// <param name="RevealRange">Closer than this, the link is revealed.</param>
/// <param name="CloseRange">The near intersection distance must be ABOVE this; cover the unit stands inside is never used.</param>
public sealed record CoverRegion
{
	public ShapeDefinition Shape { get; init; } = new ShapeDefinition();
	/// <summary>
	/// With these defaults, a cover shape applies only when the ray enters it beyond 2 and leaves
	/// it before 6; a crossing from 1.5 to 4 is rejected because it starts inside the close range.
	/// </summary>
	public Fix DetectionRange { get; init; } = Fix.From(6);
	public Fix RevealRange { get; init; } = Fix.From(12);
	public Fix CloseRange { get; init; } = Fix.From(2);
}
