/*
 * Parses text byte patterns with wildcards and finds them in spans or in process memory.
 * AobPattern stores null for each wildcard byte, and Scan applies Matches at each candidate offset
 * of the blocks that MemoryChunks.Read yields, adding each block's start address to the offset.
 * ResolveRipRelative then turns a matched instruction into the address its displacement points at.
 */
using System.Buffers.Binary;

namespace FftTrainer.Core;

public sealed class AobPattern
{
    private readonly byte?[] bytes;

    public int Length => bytes.Length;

    public AobPattern(string text)
    {
        // Splitting on a null separator array splits on any whitespace, so "48 8B ?? 05" becomes
        // {0x48, 0x8B, null, 0x05}.
        bytes = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(token =>
            {
                if (token == "?" || token == "??") return (byte?)null;
                if (token.Length != 2) throw new FormatException("Pattern bytes must be two hexadecimal digits or ??.");
                return byte.Parse(token, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            })
            .ToArray();
        if (bytes.Length == 0) throw new FormatException("Pattern cannot be empty.");
    }

    public bool Matches(ReadOnlySpan<byte> data)
    {
        if (data.Length < Length) return false;
        for (var i = 0; i < Length; i++)
            if (bytes[i] is { } expected && data[i] != expected) return false;
        return true;
    }

    public int FindFirst(ReadOnlySpan<byte> data)
    {
        // The last start tried is data.Length - Length, so data shorter than the pattern returns
        // -1.
        for (var offset = 0; offset <= data.Length - Length; offset++)
            if (Matches(data[offset..])) return offset;
        return -1;
    }

    public IReadOnlyList<int> FindAll(ReadOnlySpan<byte> data)
    {
        var result = new List<int>();
        for (var offset = 0; offset <= data.Length - Length; offset++)
            if (Matches(data[offset..]))
                result.Add(offset);
        return result;
    }
}

public static class AobScanner
{
    public static IEnumerable<ulong> Scan(IMemorySource source, AobPattern pattern, IEnumerable<MemoryRegion> regions, int blockSize = 1024 * 1024)
    {
        foreach (var block in MemoryChunks.Read(source, regions, pattern.Length, blockSize))
        {
            for (var i = 0; i < block.CandidateCount; i++)
                if (pattern.Matches(block.Bytes.AsSpan(i)))
                    yield return block.Address + (ulong)i;
        }
    }

    public static ulong ResolveRipRelative(IMemorySource source, ulong instrAddr, int dispOffset, int instrLen)
    {
        // The target is relative to the end of the instruction: address 0x1000, instrLen 7 and
        // displacement 0x20 give 0x1027. A negative result or an overflow throws
        // OverflowException.
        var displacement = BinaryPrimitives.ReadInt32LittleEndian(source.ReadBytes(checked(instrAddr + (ulong)dispOffset), 4));
        return checked((ulong)((long)instrAddr + instrLen + displacement));
    }
}
