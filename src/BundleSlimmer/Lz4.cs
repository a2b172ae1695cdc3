/*
 * Compress hashes each 4 byte window into a caller-supplied 65536-entry table of recent positions.
 * It extends each verified match forward and emits sequences of a literal run, a two byte offset
 * and a match length, ending with a literals-only sequence. Decompress parses the same token
 * layout and requires the output to be exactly the expected length. dst must be at least
 * MaxOutput(srcLen) long.
 */
using System;

namespace BundleSlimmer;

/// <summary>
/// LZ4 block compression, the format Unity reads for LZ4 bundle chunks.
///
/// <para>The compressor is a simple greedy matcher: one hash table of 4 byte sequences and a
/// 64 KiB window.</para>
/// </summary>
internal static class Lz4
{
    /// <summary>
    /// Match lengths are stored minus this value.
    /// </summary>
    const int MinMatch = 4;

    const int HashBits = 16;
    const int LastLiterals = 5; // a compressed block must end with at least this many literal bytes
    const int MatchSafety = 12; // no match starts within this many bytes of the end

    /// <summary>
    /// Worst case for incompressible input. For 131072 bytes it gives 131072 + 514 + 16 = 131602.
    /// </summary>
    internal static int MaxOutput(int length) => length + length / 255 + 16;

    internal static int Compress(byte[] src, int srcLen, byte[] dst, int[] table)
    {
        Array.Clear(table, 0, table.Length);
        var pos = 0;
        var anchor = 0;
        var op = 0;
        // When srcLen is below 12, limit is negative, no match is searched and the whole input is
        // written as literals.
        var limit = srcLen - MatchSafety;

        while (pos < limit)
        {
            var seq = BitConverter.ToUInt32(src, pos);
            // The product wraps in 32 bits, and its top 16 bits give an index from 0 to 65535.
            var h = (int)(seq * 2654435761u >> 32 - HashBits);
            // Positions are stored plus one, so a cleared slot reads as -1 and means no candidate.
            var candidate = table[h] - 1;
            table[h] = pos + 1;

            // Skips empty slots, distances over 65535 that the two byte offset cannot hold, and
            // hash collisions whose bytes differ.
            if (candidate < 0 || pos - candidate > 0xFFFF || BitConverter.ToUInt32(src, candidate) != seq)
            {
                pos++;
                continue;
            }

            var mEnd = pos + MinMatch;
            var mSrc = candidate + MinMatch;
            var mLimit = srcLen - LastLiterals;
            // Extension stops 5 bytes before the end so the final literals-only sequence has its
            // minimum length.
            while (mEnd < mLimit && src[mEnd] == src[mSrc]) { mEnd++; mSrc++; }

            op = WriteSequence(src, anchor, pos - anchor, dst, op, pos - candidate, mEnd - pos - MinMatch);
            pos = mEnd;
            anchor = pos;
        }
        return WriteLastLiterals(src, anchor, srcLen - anchor, dst, op);
    }

    static int WriteSequence(byte[] src, int litStart, int litLen, byte[] dst, int op, int offset, int matchLen)
    {
        var token = op++;
        // The high nibble is the literal count and the low nibble the match length, each capped at
        // 15. Larger values continue in extra length bytes.
        dst[token] = (byte)(Math.Min(litLen, 15) << 4 | Math.Min(matchLen, 15));
        op = WriteLength(dst, op, litLen);
        Buffer.BlockCopy(src, litStart, dst, op, litLen);
        op += litLen;
        // The offset is little-endian.
        dst[op++] = (byte)offset;
        dst[op++] = (byte)(offset >> 8);
        return WriteLength(dst, op, matchLen);
    }

    static int WriteLastLiterals(byte[] src, int litStart, int litLen, byte[] dst, int op)
    {
        dst[op++] = (byte)(Math.Min(litLen, 15) << 4);
        op = WriteLength(dst, op, litLen);
        Buffer.BlockCopy(src, litStart, dst, op, litLen);
        return op + litLen;
    }

    /// <summary>
    /// Writes bytes only for lengths of 15 or more. Example: 300 leaves 285 after the nibble,
    /// written as 255 then 30.
    /// </summary>
    static int WriteLength(byte[] dst, int op, int len)
    {
        if (len < 15) return op;
        len -= 15;
        while (len >= 255) { dst[op++] = 255; len -= 255; }
        dst[op++] = (byte)len;
        return op;
    }

    internal static void Decompress(byte[] src, int srcOff, int srcLen, byte[] dst, int dstLen)
    {
        var ip = srcOff;
        var end = srcOff + srcLen;
        var op = 0;
        while (ip < end)
        {
            var token = src[ip++];
            var litLen = token >> 4;
            if (litLen == 15)
            {
                byte b;
                // Adds bytes until one is not 255, the reverse of WriteLength.
                do { b = src[ip++]; litLen += b; } while (b == 255);
            }
            Buffer.BlockCopy(src, ip, dst, op, litLen);
            ip += litLen;
            op += litLen;
            // Input that ends right after literals marks the final sequence.
            if (ip >= end) break; // the last sequence is literals only

            var offset = src[ip] | src[ip + 1] << 8;
            ip += 2;
            var matchLen = token & 0xF;
            if (matchLen == 15)
            {
                byte b;
                do { b = src[ip++]; matchLen += b; } while (b == 255);
            }
            matchLen += MinMatch;
            var match = op - offset;
            if (offset <= 0 || match < 0) throw new InvalidOperationException("bad LZ4 offset");
            // Copies byte by byte so overlapping matches work. An offset of 1 repeats the last
            // byte matchLen times.
            for (var i = 0; i < matchLen; i++) dst[op++] = dst[match + i];
        }
        // A stream that decodes to any other length is rejected.
        if (op != dstLen) throw new InvalidOperationException($"LZ4 size mismatch: {op} != {dstLen}");
    }
}
