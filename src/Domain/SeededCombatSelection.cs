using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;
using Protocol1401.Combat;
namespace Protocol1401.Domain;
/// <summary>Server-authoritative pseudo-random helpers for combat effects.</summary>
public static class SeededCombatSelection
{
    /// <summary>
    /// The label is HMAC-SHA256'd with the seed as key. The first 8 bytes are read big-endian and
    /// shifted right by 11, leaving a 53-bit draw in [0, 2^53).
    /// </summary>
    private static ulong Draw(byte[] seed,string label)=>BinaryPrimitives.ReadUInt64BigEndian(HMACSHA256.HashData(seed,System.Text.Encoding.UTF8.GetBytes(label)))>>11;
    public static int Index(byte[] seed,string label,int length){
        if(length<=0)throw new ArgumentOutOfRangeException(nameof(length));
        // This scales the draw to floor(draw*length/2^53), which always lies in [0, length). For
        // example, length 4 with draw 2^52 gives 2.
        return checked((int)((UInt128)Draw(seed,label)*(UInt128)checked((uint)length)>>53));
    }
    /// <summary>
    /// Values at or below zero and at or above one return without drawing. Otherwise the test is
    /// draw/2^53 &lt; chance.Raw/Fix.Scale.
    /// </summary>
    public static bool Chance(byte[] seed,string label,Fix chance){
        if(chance<=Fix.Zero)return false;
        if(chance>=Fix.One)return true;
        // Compare a 53-bit deterministic draw with the authored fixed-point value.
        return (UInt128)Draw(seed,label)*(UInt128)(ulong)Fix.Scale<(UInt128)chance.Raw*(UInt128)(1UL<<53);
    }
    public static T Weighted<T>(IReadOnlyList<T> rows,Func<T,Fix> weight,byte[] seed,string label){
        var values=new long[rows.Count];UInt128 total=0;
        for(int index=0;index<rows.Count;index++){var raw=weight(rows[index]).Raw;if(raw<0)throw new FormatException("Negative selection weight");values[index]=raw;total+=checked((ulong)raw);}
        // The cursor lies in [0, total), so the walk always ends inside some row's interval. Rows
        // with zero weight are never picked.
        if(total==0)throw new FormatException("No available weighted selection");var cursor=(UInt128)Draw(seed,label)*total>>53;
        for(int index=0;index<rows.Count;index++){if(cursor<(ulong)values[index])return rows[index];cursor-=(ulong)values[index];}throw new InvalidOperationException("Weighted selection interval");
    }
}
