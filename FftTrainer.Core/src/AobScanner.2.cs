/*
 * Scans memory regions for a pattern block by block, and resolves x86-64 RIP-relative operands to
 * absolute addresses. Scan passes the pattern length and block size to MemoryChunks.Read, tests
 * each candidate offset of every block, and lazily yields block address plus offset.
 */
using System.Buffers.Binary;

namespace FftTrainer.Core;

public static class AobScanner
{
    public static IEnumerable<ulong> Scan(IMemorySource source, AobPattern pattern, IEnumerable<MemoryRegion> regions, int blockSize = 1 << 20)
    {
        foreach (var block in MemoryChunks.Read(source, regions, pattern.Length, blockSize))
            for (var i = 0; i < block.CandidateCount; i++)
                if (pattern.Matches(block.Bytes.AsSpan(i))) yield return block.Address + (ulong)i;
    }

    public static ulong ResolveRipRelative(IMemorySource source, ulong instrAddr, int dispOffset, int instrLen)
    {
        // The displacement is a signed little-endian 32-bit value at instrAddr + dispOffset.
        var displacement = BinaryPrimitives.ReadInt32LittleEndian(source.ReadBytes(checked(instrAddr + (ulong)dispOffset), 4));
        // The target is measured from the end of the instruction. For example, an instruction at
        // 0x1000 with length 7 and displacement -0x10 gives 0xFF7. The checked arithmetic throws
        // on wraparound.
        return checked((ulong)((long)instrAddr + instrLen + displacement));
    }
}
