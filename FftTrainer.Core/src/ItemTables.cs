/*
 * Holds fixed offsets. FftLayout gives addresses and field offsets in game memory for the roster,
 * inventory, money and battle units. ItemTables gives the file offsets of the item tables that
 * EquipmentStatsReader.Parse reads, using the main tables below id 256 and the extended ones from
 * there up.
 */
using System.Buffers.Binary;

namespace FftTrainer.Core;

public sealed record BattleIdentity(byte Marker, byte Faction, byte Character, byte Job, byte RosterIndex, int NameId);

public sealed class FftLayout
{
    public int RosterStride { get; init; } = 600;
    public int RosterCount { get; init; } = 50;
    public const int BattleCastTime = 0x18D;

    public const int BattleMove = 66;
    public const int BattleJump = 67;
    public const byte MaxBattleMove = 9;
    public const byte MaxBattleJump = 7;

    public const ulong Gil = 0x00D40110;

    public const ulong Roster = 0x011A7D10;
    public const ulong Inventory = 0x011A7C00;
    public const ulong BonusItems = 0x011A7D01;
    public const ulong Poaching = 0x011A7A1B;
    public const int PoachingCount = 96;
    public const int InventoryCount = 261;
    public const ulong InventoryLast = 0x011A7D04;

    public const int Character = 0x00;
    public const int GenderFlags = 0x04;
    public const int BattleGenderFlags = 0x06;
    public const int SlotMarker = 0x01;
    public const int Job = 0x02;
    public const int NameId = 0x230;
    public const int Experience = 0x1C;
    public const int Level = 0x1D;

    public const int RawStats = 0x20;
    public const int Brave = 0x1E;
    public const int Faith = 0x1F;
    public const int SecondarySkill = 0x07;
    public const int ReactionSkill = 0x08;
    public const int SupportSkill = 0x0A;
    public const int MovementSkill = 0x0C;
    public const int AvailableJobs = 0x2F;
    public const int LearnedSkills = 0x32;
    public const int Equipment = 0x0E;
    public const int JobLevels = 0x74;
    public const int CurrentJp = 0x80;
    public const int TotalJp = 0xAE;
    public const int JobCount = 22;
    public const int UnitSize = 0x232;

    public static IReadOnlyList<ulong> RosterMirrors { get; } = Array.AsReadOnly<ulong>([0x02C82198, 0x02E80968]);
}

internal static class ItemTables
{
    public const uint Common = 0x80CE90;
    public const uint Weapon = 0x80DA90;
    public const uint Armor = 0x80DEB0;
    public const uint Bonus = 0x80E2A0;
    public const uint ExtendedCommon = 0x67E910;
    public const uint ExtendedWeapon = 0x67F500;
    public const uint ExtendedArmor = 0x6722FC;
    public const int FirstExtended = 256;
    public const int End = 261;
    public const int BonusCount = 85;

    /// <summary>
    /// The extended table is indexed by the full id, not id - 256: id 10 is at Common + 120, and id
    /// 257 is at ExtendedCommon + 3084.
    /// </summary>
    public static uint CommonOffset(int id) => (uint)((id < FirstExtended ? Common : ExtendedCommon) + id * 12);

    /// <summary>
    /// Main weapons use common byte 4 as an index into 8-byte records. Ids 256 and 257 use id -
    /// 256, and later ids give null.
    /// </summary>
    public static uint? WeaponOffset(int id, ReadOnlySpan<byte> common) =>
        id < FirstExtended ? Weapon + common[4] * 8u :
        id < 258 ? (uint)(ExtendedWeapon + (id - FirstExtended) * 8) :
        null;

    /// <summary>
    /// Armour records are 2 bytes, found through common byte 4 in the main table. Ids 258 and 259
    /// take extended slots 0 and 1, and any other extended id throws.
    /// </summary>
    public static uint ArmorOffset(int id, ReadOnlySpan<byte> common)
    {
        if (id < FirstExtended) return Armor + common[4] * 2u;
        if (id is 258 or 259) return (uint)(ExtendedArmor + (id - 258) * 2);
        throw new InvalidDataException($"Item 0x{id:X} has no armor record");
    }
}
