/*
 * The small contracts and value helpers the rest of the core is written against: a readable
 * memory source, the session seen by the view-models, the battle-options surface, and the enums
 * and little-endian conversions used for raw fields.
 */
using System.Buffers.Binary;

namespace FftTrainer.Core;

public interface IMemorySource
{
    byte[] ReadBytes(ulong address, int length);
}

public interface IGameSession
{
    event Action<GameSnapshot>? SnapshotChanged;
    IReadOnlyList<WriteResult> Write(long expectedGeneration, IReadOnlyList<MemoryEdit> edits);
}

public interface IBattleSession
{
    void SetBattleOptions(bool hp, bool mp, bool guestHp, bool freeze, bool ct,
        int experienceMultiplier = 1, int jpMultiplier = 1, bool alwaysMove = false, bool alwaysAct = false,
        bool maxMoveJump = false, bool instantCast = false, long optionsVersion = 0, bool keepOptions = false);
}

/// <summary>Player is 0; the trainer's list calls the same side Ally.</summary>
public enum BattleSide { Player, Ally = Player, Guest, Enemy, Other }

public enum UnitGender { Male, Female, Monster }

/// <summary>The four selectable slots, in the order of their record offsets.</summary>
public enum SkillSlot { Secondary, Reaction, Support, Movement }

public enum ValueTypeCode { U8, U16, U24 }

public static class Values
{
    private static int Width(ValueTypeCode type) => type switch
    {
        ValueTypeCode.U8 => 1,
        ValueTypeCode.U16 => 2,
        ValueTypeCode.U24 => 3,
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };

    /// <summary>Reads an unsigned little-endian value: bytes 34 12 as U16 give 0x1234.</summary>
    public static ulong Bits(ReadOnlySpan<byte> bytes, ValueTypeCode type)
    {
        ulong value = 0;
        for (int i = Width(type) - 1; i >= 0; i--) value = value << 8 | bytes[i];
        return value;
    }

    /// <summary>Little-endian bytes of the value cut to the type's width.</summary>
    public static byte[] ToBytes(uint value, ValueTypeCode type)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        return bytes[..Width(type)];
    }
}
