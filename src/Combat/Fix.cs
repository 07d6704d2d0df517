using System;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Protocol1401.Combat;

/// <summary>
/// Signed fixed-point number with 16 fractional bits, stored in a long. Raw is the exact scaled
/// value. Operations are deterministic integer ops. Add and Sub refuse to wrap. Mul and Div work
/// in 64 bits where the operands allow it and in checked 128-bit intermediates otherwise. The type
/// is immutable. JsonNumber() is a canonical lossless JSON-number rendering. Parse(string) is a
/// strict JSON-number reader, not a general string parser.
/// </summary>
[JsonConverter(typeof(FixJsonConverter))]
public readonly record struct Fix(long Raw) : IComparable<Fix>
{
    public const long Scale = 65536;

    public static readonly Fix Zero = new(0);
    public static readonly Fix One = new(Scale);
    public static readonly Fix Half = new(Scale / 2);
    public static readonly Fix Two = new(2 * Scale);

    public static readonly Fix Epsilon = new(1);

    public static readonly Fix MaxValue = new(long.MaxValue);
    public static readonly Fix MinValue = new(long.MinValue);

    public static implicit operator Fix(int v) => FromInt(v);
    public static implicit operator Fix(long v) => FromInt(v);

    // Lossy by design: truncates toward zero; the int conversion is range-checked.
    public static explicit operator int(Fix v) => checked((int)(v.Raw / Scale));
    /// <summary>
    /// Truncates toward zero: -1.5 gives -1, where FloorInt gives -2. There is no range check.
    /// </summary>
    public static explicit operator long(Fix v) => v.Raw / Scale;
    public static explicit operator double(Fix v) => (double)v.Raw / Scale;

    public static implicit operator JsonNode(Fix v) => JsonValue.Create<Fix>(v);

    // Variant carries the raw fixed-point value, never a float.
    public static implicit operator Godot.Variant(Fix value) => value.Raw;
    public static explicit operator float(Fix value) => value.Raw / (float)Scale;

    /// <summary>
    /// The fixed point as a strictly valid canonical JSON number: an exact numeric leaf with no
    /// trailing zeros or empty fraction.
    /// </summary>
    public string JsonNumber()
    {
        // Widened to Int128 because negating long.MinValue overflows a long.
        Int128 magnitude = Raw < 0 ? -(Int128)Raw : Raw;
        long whole = (long)(magnitude >> 16);
        // fraction is 0..65535, and times 152587890625 it stays below 10^16, so D16 pads it to
        // exactly 16 digits. Example: fraction 1 gives 0000152587890625, and 32768 gives
        // 5000000000000000, trimmed to 5.
        long fraction = (long)(magnitude & (Scale - 1));
        string sign = Raw < 0 ? "-" : "";
        // 10^16 / 2^16: the fraction's exact 16-digit decimal expansion.
        return sign + whole.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + (fraction == 0
                ? ""
                : "." + (fraction * 152587890625L).ToString("D16", System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0'));
    }

    public string ToString(IFormatProvider provider) => JsonNumber();

    public override string ToString() => JsonNumber();

    public static Fix FromInt(long v) => new(checked(v * Scale));
    public static Fix From(long v) => FromInt(v);
    public static Fix FromRaw(long raw) => new(raw);

    /// <summary>
    /// Truncates toward zero, so Ratio(1, 3) is raw 21845. A zero d throws, and the narrowing cast
    /// throws if out of range.
    /// </summary>
    public static Fix Ratio(long n, long d) => new((long)((BigInteger)n * Scale / d));

    public static Fix operator +(Fix a, Fix b) => new(checked(a.Raw + b.Raw));
    public static Fix operator -(Fix a, Fix b) => new(checked(a.Raw - b.Raw));
    public static Fix operator -(Fix a) => new(checked(-a.Raw));
    public static Fix operator ++(Fix v) => v + One;
    public static Fix operator --(Fix v) => v - One;
    public static Fix operator %(Fix a, Fix b) => new(a.Raw % b.Raw);

    // Multiply in 64 bits when both operands fit in an int; otherwise compute in Int128 and
    // narrow checked, so unrepresentable results throw instead of wrapping.
    public static Fix operator *(Fix a, Fix b) => Multiply(a, b);

    private static Fix Multiply(Fix a, Fix b)
    {
        // Two int-range raws multiply to at most 2^62, so the 64-bit product cannot overflow. Both
        // paths shift arithmetically and round toward negative infinity: raw -1 times raw 32768
        // gives -Epsilon, not zero.
        if (a.Raw >= int.MinValue && a.Raw <= int.MaxValue && b.Raw >= int.MinValue && b.Raw <= int.MaxValue)
            return new Fix(a.Raw * b.Raw >> 16);
        return new Fix(checked((long)((Int128)a.Raw * b.Raw >> 16)));
    }

    public static Fix operator /(Fix a, Fix b)
    {
        // Below 2^47 in magnitude, shifting by 16 stays within a long. Division truncates toward
        // zero, unlike the flooring multiply, and a zero divisor throws.
        if (a.Raw >= -(1L << 47) && a.Raw < (1L << 47))
            return new Fix((a.Raw << 16) / b.Raw);
        return new Fix(checked((long)((Int128)a.Raw * Scale / b.Raw)));
    }

    public static bool operator <(Fix a, Fix b) => a.Raw < b.Raw;
    public static bool operator >(Fix a, Fix b) => a.Raw > b.Raw;
    public static bool operator <=(Fix a, Fix b) => a.Raw <= b.Raw;
    public static bool operator >=(Fix a, Fix b) => a.Raw >= b.Raw;

    public int CompareTo(Fix other) => Raw.CompareTo(other.Raw);
    public static Fix Abs(Fix v) => v.Raw < 0 ? -v : v;
    public static Fix Min(Fix a, Fix b) => a < b ? a : b;
    public static Fix Max(Fix a, Fix b) => a > b ? a : b;
    public static Fix Clamp(Fix v, Fix lo, Fix hi) => Min(Max(v, lo), hi);

    /// <summary>
    /// Clearing the fraction bits of a two's-complement raw floors toward negative infinity: -1.5
    /// (raw -98304) becomes -2 (raw -131072).
    /// </summary>
    public static Fix Floor(Fix v) => new(v.Raw & ~(Scale - 1));
    public static Fix Ceiling(Fix v) => new(checked((v.Raw & ~(Scale - 1)) + ((v.Raw & (Scale - 1)) == 0 ? 0 : Scale)));

    public static Fix Round(Fix v)
    {
        // The arithmetic shift floors, so fraction is 0..65535 even for negatives. Example: -2.5
        // gives whole -3 and fraction 32768, and since -3 is odd the result is -2.
        long whole = v.Raw >> 16, fraction = v.Raw & (Scale - 1);
        // Ties go to the even whole.
        bool up = fraction > Scale / 2 || (fraction == Scale / 2 && (whole & 1) != 0);
        return FromInt(whole + (up ? 1 : 0));
    }

    public static int Sign(Fix v) => v.Raw.CompareTo(0L);

    /// <summary>Floor to the containing whole: the int whose half-open [n, n+1) cell holds this value.</summary>
    public int FloorInt() => checked((int)(Raw >> 16));

    /// <summary>Smallest whole at or above this value.</summary>
    public int CeilInt() => checked((int)((Raw >> 16) + ((Raw & (Scale - 1)) == 0 ? 0 : 1)));
    public static int FloorRatio(Fix n, Fix positiveDivisor)
    {
        if (positiveDivisor.Raw <= 0) throw new ArgumentOutOfRangeException(nameof(positiveDivisor));
        // C# division truncates and the remainder takes the dividend's sign, so stepping down on a
        // negative remainder gives the floor. Example: -3 over 2 gives quotient -1, then -2.
        long quotient = n.Raw / positiveDivisor.Raw, remainder = n.Raw % positiveDivisor.Raw;
        return checked((int)(quotient - (remainder < 0 ? 1 : 0)));
    }

    /// <summary>Fixed-point square root in integer math: the truncated integer square root of the raw value scaled by 2^16.</summary>
    public static Fix Sqrt(Fix v)
    {
        // Negative input throws. The shift runs in 128 bits because raw * 2^16 can need 79 bits.
        // Example: 4 is raw 262144, shifted to 2^34, root 2^17, raw for 2.
        if (v.Raw < 0) throw new ArgumentOutOfRangeException(nameof(v));
        // v = raw/S, so sqrt(v) = intSqrt(raw*S)/S.
        return new Fix(checked((long)IntegerSqrt((UInt128)v.Raw << 16)));
    }

    internal static UInt128 IntegerSqrt(UInt128 n)
    {
        if (n >> 64 == 0) return IntegerSqrt64((ulong)n);
        // Starts at the largest power of four not above n, found by rounding the top set bit index
        // down to even. Each step settles one result bit.
        int shift = ((n >> 64 != 0
            ? 128 - System.Numerics.BitOperations.LeadingZeroCount((ulong)(n >> 64))
            : 64 - System.Numerics.BitOperations.LeadingZeroCount((ulong)n)) - 1) & ~1;
        UInt128 result = 0, b = (UInt128)1 << shift;
        for (; b != 0; b >>= 2)
        {
            if (n >= result + b) { n -= result + b; result = (result >> 1) + b; }
            else result >>= 1;
        }
        return result;
    }

    private static ulong IntegerSqrt64(ulong n)
    {
        // LeadingZeroCount(0) is 64, which gives no valid starting bit, so zero returns early.
        if (n == 0) return 0;
        ulong result = 0, b = (ulong)1 << ((63 - System.Numerics.BitOperations.LeadingZeroCount(n)) & ~1);
        for (; b != 0; b >>= 2)
        {
            if (n >= result + b) { n -= result + b; result = (result >> 1) + b; }
            else result >>= 1;
        }
        return result;
    }

    /// <summary>
    /// Every raw value is a finite number, and the type has no NaN or infinity.
    /// </summary>
    public static bool IsFinite(Fix v) => true;

    public static Fix FromJson(JsonElement number)
    {
        if (number.ValueKind != JsonValueKind.Number)
            throw new FormatException("JSON number required");
        // Integer tokens read back allocation-free; the decimal path reads the bytes already
        // resident in the parsed document instead of materializing a string.
        if (number.TryGetInt64(out long integer)) return FromInt(integer);
        System.ReadOnlySpan<byte> raw = System.Runtime.InteropServices.JsonMarshal.GetRawUtf8Value(number);
        // JSON number bytes are ASCII, so each byte maps to one char. The 128 cap bounds stack
        // use.
        if (raw.Length <= 128)
        {
            System.Span<char> chars = stackalloc char[raw.Length];
            for (int i = 0; i < raw.Length; i++) chars[i] = (char)raw[i];
            return ParseValidated(chars);
        }
        return ParseValidated((number.GetRawText()).AsSpan());
    }

    public static Fix Parse(string text)
    {
        // JsonDocument.Parse throws unless the whole text is one JSON value, so ParseValidated
        // sees only well-formed digits, point and exponent.
        using var document = JsonDocument.Parse(text);
        if (document.RootElement.ValueKind != JsonValueKind.Number)
            throw new FormatException("JSON number required");
        return ParseValidated(text.Trim().AsSpan());
    }

    /// <summary>
    /// Expects an already validated JSON number, since nothing here rejects stray characters.
    /// </summary>
    private static Fix ParseValidated(ReadOnlySpan<char> s)
    {
        bool negative = s[0] == '-';
        int i = negative ? 1 : 0;
        int scale = 0;
        bool seenPoint = false;
        ulong digits = 0;
        for (; i < s.Length && s[i] is not ('e' or 'E'); i++)
        {
            if (s[i] == '.') { seenPoint = true; continue; }
            uint digit = (uint)(s[i] - '0');
            // Hands off to ParseWide before the next digit would overflow the ulong.
            if (digits > (ulong.MaxValue - digit) / 10) return ParseWide(s);
            digits = digits * 10 + digit;
            if (seenPoint) scale++;
        }
        if (digits == 0) return Zero;
        int exponent = i == s.Length ? 0 : int.Parse(s[(i + 1)..], System.Globalization.CultureInfo.InvariantCulture);
        long power = (long)exponent - scale;
        // digits is at least 1, so power above 14 means at least 10^15, beyond the largest value
        // of about 1.4e14 (2^47).
        if (power > 14) throw new OverflowException("Q47.16 input range");
        // Below -38 the value is at most 2^80 / 10^39 raw units, far under half an Epsilon, and
        // 10^38 is the largest power of ten a UInt128 divisor holds.
        if (power < -38) return Zero;

        UInt128 numerator = (UInt128)digits * (1UL << 16), divisor = 1;
        // The numerator stays below 2^80 * 10^14, about 1.2e38, inside UInt128's 3.4e38.
        for (long p = power; p > 0; p--) numerator *= 10;
        for (long p = power; p < 0; p++) divisor *= 10;
        UInt128 quotient = numerator / divisor, remainder = numerator % divisor;
        System.Numerics.BigInteger twice = ((System.Numerics.BigInteger)remainder) * 2;
        // Rounds half to even on the raw value, as Round does.
        if (twice > divisor || (twice == divisor && (quotient & 1) != 0)) quotient++;
        return new Fix(negative ? checked((long)-(Int128)quotient) : checked((long)quotient));
    }

    private static Fix ParseWide(ReadOnlySpan<char> s)
    {
        bool negative = s[0] == '-';
        int i = negative ? 1 : 0, scale = 0;
        BigInteger digits = BigInteger.Zero;
        bool seenPoint = false;
        for (; i < s.Length && s[i] is not ('e' or 'E'); i++)
        {
            if (s[i] == '.') { seenPoint = true; continue; }
            digits = digits * 10 + (s[i] - '0');
            if (seenPoint) scale++;
        }
        int exponent = i == s.Length ? 0 : int.Parse(s[(i + 1)..], System.Globalization.CultureInfo.InvariantCulture);
        if (digits.IsZero) return Zero;
        long power = (long)exponent - scale;
        if (power > 32) throw new OverflowException("Q47.16 input range");
        // digits has at most s.Length digits, so the value is below 10^-16, far under half an
        // Epsilon (about 7.6e-6), and rounds to zero.
        if (power < -(long)s.Length - 16) return Zero;
        BigInteger numerator = digits * Scale, divisor = 1;
        if (power >= 0) numerator *= BigInteger.Pow(10, checked((int)power));
        else divisor = BigInteger.Pow(10, checked((int)-power));
        BigInteger quotient = BigInteger.DivRem(numerator, divisor, out BigInteger remainder);
        int compare = (remainder * 2).CompareTo(divisor);
        if (compare > 0 || (compare == 0 && !quotient.IsEven)) quotient++;
        // The explicit BigInteger-to-long conversion throws OverflowException when the rounded
        // result is out of range.
        return new Fix((long)(negative ? -quotient : quotient));
    }
}

public sealed class FixJsonConverter : JsonConverter<Fix>
{
    public override Fix Read(ref Utf8JsonReader reader,
        Type type, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        return Fix.FromJson(document.RootElement);
    }

    // Writes the canonical JSON-number rendering.
    public override void Write(Utf8JsonWriter writer, Fix value,
        JsonSerializerOptions options) =>
        writer.WriteRawValue(value.JsonNumber());
}
