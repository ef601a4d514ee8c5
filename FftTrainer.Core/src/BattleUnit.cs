/*
 * Holds one copied 0x200-byte battle slot and decodes fields at fixed offsets. Edit builds a
 * MemoryEdit whose Before comes from this snapshot and whose Identity lets Validate reject it if
 * the slot changes.
 */
namespace FftTrainer.Core;

public sealed record BattleUnit(int Slot, byte[] Data)
{
    public const ulong Start = 0x1853ce0u;
    public const int Stride = 0x200;
    public const int Count = 23;

    /// <summary>
    /// The offset is module-relative. For example, slot 3 is Start + 0x600.
    /// </summary>
    public ulong Offset => Start + (ulong)(Slot * Stride);
    /// <summary>
    /// Bits 4 and 5 of byte 5.
    /// </summary>
    public byte Faction => (byte)((Data[5] >> 4) & 3);
    public BattleSide Side => BattleRules.Classify(this);
    public UnitGender Gender => GameData.Gender(Data[FftLayout.BattleGenderFlags], Data[0]);
    public int NameId => (int)Read(0x1fc, 2);
    /// <summary>
    /// A value of 1 maps to job 0, and 74 to 93 map to 0 to 19. Anything else gives -1, which makes
    /// the job level and JP null.
    /// </summary>
    public int JobIndex => Data[3] switch { 1 => 0, >= 74 and <= 93 => Data[3] - 74, _ => -1 };
    /// <summary>
    /// For example, JobIndex 3 reads the low nibble of byte 0xe5.
    /// </summary>
    public int? JobLevel => JobIndex < 0 ? null : (Data[0xe4 + JobIndex / 2] >> (1 - JobIndex % 2) * 4) & 0xf;
    public uint? CurrentJp => JobIndex < 0 ? null : Read(0xf0 + JobIndex * 2, 2);
    public uint? TotalJp => JobIndex < 0 ? null : Read(0x11e + JobIndex * 2, 2);
    public byte Ct => Data[0x41];
    public byte DeathCountdown => Data[0x07];
    public bool IsDown => (Data[0x61] & 32) != 0;
    public uint Hp => Read(0x30, 2);
    public uint MaxHp => Read(0x32, 2);
    public uint Mp => Read(0x34, 2);
    public uint MaxMp => Read(0x36, 2);
    public bool Valid => Data[1] != 255 && MaxHp != 0;
    public BattleIdentity Identity => new(Data[1], Faction, Data[0], Data[3], Data[2], NameId);
    /// <summary>
    /// A width of 1 reads one byte. Any other width reads U16.
    /// </summary>
    public uint Read(int offset, int width) => (uint)Values.Bits(Data.AsSpan(offset), width == 1 ? ValueTypeCode.U8 : ValueTypeCode.U16);
    public MemoryEdit Edit(int offset, int width, uint after) => new(Offset + (ulong)offset, width, Read(offset, width), after, null, Identity);
}
