/*
 * Produces 32-bit pseudo-random numbers by advancing a 64-bit state with multiply and add, mixing
 * the old state by xorshift and a data-dependent rotate.
 */
namespace Protocol1401.Combat;

/// <summary>PCG32 congruential-state output, one independent stream per resolution round.</summary>
public struct Pcg32
{
    ulong State;
    readonly ulong Increment;
    public Pcg32(ulong seed, uint round)
    {
        State = 0;
        // The increment is forced odd and derived from the round.
        Increment = ((ulong)round << 1) | 1UL;
        NextUInt();
        State += seed;
        NextUInt();
    }
    public uint NextUInt()
    {
        var old = State;
        State = old * 6364136223846793005UL + Increment;
        var xorshifted = (uint)(((old >> 18) ^ old) >> 27);
        var rot = (uint)(old >> 59);
        return (xorshifted >> (int)rot) | (xorshifted << ((0 - (int)rot) & 31));
    }
    public Fix NextFraction() => new(NextUInt() >> 16);
}
