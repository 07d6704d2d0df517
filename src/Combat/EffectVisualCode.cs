namespace Protocol1401.Combat;

/// <summary>
/// Packed effect visual discriminators carried as one long. The op takes the low 8 bits. Shape
/// and damage type take 4 bits each above it. The top 16 bits of heading and half-angle sit at
/// bits 16 and 32. Width sits at bit 48, stored as raw >> 8 and clamped to 16 bits.
/// </summary>
public readonly record struct EffectVisualCode(
    EffectOp Op, EffectShape Shape, DamageType DamageType, uint Heading, uint HalfAngle, Fix Width)
{
    /// <summary>
    /// Heading and half-angle lose their low 16 bits. Width keeps 8 fractional bits, with negatives
    /// packing as 0 and values capped near 256. Example: 1.5 (raw 98304) packs as 384.
    /// </summary>
    public long Pack() =>
        (byte)Op
        | ((long)Shape & 0xF) << 8
        | ((long)DamageType & 0xF) << 12
        | (long)(Heading >> 16) << 16
        | (long)(HalfAngle >> 16) << 32
        | System.Math.Clamp(Width.Raw >> 8, 0, ushort.MaxValue) << 48;

    /// <summary>
    /// Dropped bits come back as zero, so a round trip is exact only at packed precision.
    /// </summary>
    public static EffectVisualCode Unpack(long value) => new(
        (EffectOp)(value & 0xFF),
        (EffectShape)((value >> 8) & 0xF),
        (DamageType)((value >> 12) & 0xF),
        (uint)((value >> 16) & 0xFFFF) << 16,
        (uint)((value >> 32) & 0xFFFF) << 16,
        new Fix(((value >> 48) & 0xFFFF) << 8));
}
