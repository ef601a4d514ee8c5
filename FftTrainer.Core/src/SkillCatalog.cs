/*
 * Describes a job's skill lists and reads a unit identity from bytes 0–2 plus a little-endian
 * 16-bit value at offset 560.
 */
using System.Buffers.Binary;

namespace FftTrainer.Core;

public sealed record SkillJob(int Index, int JobId, int GroupId, int[] Abilities, int[] Learned);

public sealed record SkillIdentity(byte Character, byte Marker, byte Job, ushort Name)
{
    public static SkillIdentity Read(byte[] unit) => new(unit[0], unit[1], unit[2],
        BinaryPrimitives.ReadUInt16LittleEndian(unit.AsSpan(560)));
}
