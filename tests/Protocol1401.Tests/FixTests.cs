using Protocol1401.Combat;
using Xunit;

namespace Protocol1401.Tests;

/// <summary>The Q47.16 number and the seeded stream that every combat and preparation rule rests on.</summary>
public class FixTests
{
    [Theory]
    [InlineData("1.5", 98304)]
    [InlineData("-0.25", -16384)]
    [InlineData("2e1", 1310720)]
    [InlineData("0.00001", 1)]                  // 0.65536 raw rounds up
    [InlineData("0.00000762939453125", 0)]      // exactly half a raw unit: ties to the even 0
    [InlineData("0.00002288818359375", 2)]      // 1.5 raw units: ties to the even 2
    [InlineData("123456789012345678901e-20", 80909)] // the wide path
    public void ParseRoundsHalfToEvenOnTheRawValue(string text, long raw) => Assert.Equal(raw, Fix.Parse(text).Raw);

    [Fact]
    public void ParseRejectsStringsAndOutOfRangeNumbers()
    {
        Assert.Equal("JSON number required", Assert.Throws<FormatException>(() => Fix.Parse("\"1.5\"")).Message);
        Assert.Throws<OverflowException>(() => Fix.Parse("1e15"));
    }

    [Fact]
    public void CanonicalTextAndRounding()
    {
        Assert.Equal("0.0000152587890625", new Fix(1).JsonNumber());
        Assert.Equal("-1.5", new Fix(-98304).ToString());
        Assert.Equal(-2, (long)Fix.Round(Fix.Parse("-2.5")));
        Assert.Equal(4, (long)Fix.Round(Fix.Parse("3.5")));
        Assert.Equal(-131072, Fix.Floor(new Fix(-98304)).Raw);
        Assert.Equal(-1, (new Fix(-1) * new Fix(32768)).Raw);   // multiply floors
        Assert.Equal(0, (new Fix(-1) / Fix.FromInt(2)).Raw);    // divide truncates
        Assert.Equal(2, Fix.FloorRatio(Fix.FromInt(5), Fix.FromInt(2)));
        Assert.Equal(-2, Fix.FloorRatio(Fix.FromInt(-3), Fix.FromInt(2)));
        Assert.Equal(Fix.FromInt(3), Fix.Sqrt(Fix.FromInt(9)));
    }

    [Fact]
    public void Pcg32GivesTheReferenceStreamPerRound()
    {
        var rng = new Pcg32(42, 54);
        Assert.Equal(new uint[] { 2707161783, 2068313097, 3122475824 }, new[] { rng.NextUInt(), rng.NextUInt(), rng.NextUInt() });
        var other = new Pcg32(42, 55);
        Assert.NotEqual(2707161783u, other.NextUInt());
        Assert.InRange(new Pcg32(7, 1).NextFraction().Raw, 0, Fix.Scale - 1);
    }
}
