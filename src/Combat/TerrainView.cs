/*
 * Holds one terrain piece's flags, shape kind, hit points, geometry and heights as an immutable
 * value.
 */
using System;

namespace Protocol1401.Combat
{
    /// <summary>
    /// Record equality compares Vertices by memory region, not by vertex contents.
    /// </summary>
    public readonly record struct TerrainView(
        long Id,
        bool Active,
        bool Static,
        bool BlocksMovement,
        bool BlocksSight,
        bool BlocksShots,
        bool SolidBoundary,
        bool Climbable,
        bool HoverCrossable,
        ShapeKind Kind,
        Fix Hp,
        V2d Center,
        V2d Size,
        Fix Rotation,
        V2d End,
        Fix Radius,
        Fix BaseHeight,
        Fix Height,
        ReadOnlyMemory<V2d> Vertices);
}
