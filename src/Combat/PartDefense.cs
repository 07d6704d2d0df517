/*
 * Pairs a weight with a defense class in an immutable, value-compared struct.
 */
namespace Protocol1401.Combat
{
    public readonly record struct PartDefense(Fix Weight, DefenseClass Class);
}
