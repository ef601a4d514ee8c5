/*
 * Constants for the game data layout: field offsets inside a battle slot, module-relative
 * addresses of global data, and field offsets inside a roster entry. RosterStride and RosterCount
 * are init-only instance properties, so a layout instance can override their defaults. Everything
 * else is constant or static.
 */
namespace FftTrainer.Core;

public sealed class FftLayout
{
    /// <summary>
    /// These offsets index BattleUnit.Data. The Max values are the caps that Maintain writes and
    /// Validate accepts for move and jump.
    /// </summary>
    public const int BattleCastTime = 397;
    public const int BattleMove = 66;
    public const int BattleJump = 67;
    public const byte MaxBattleMove = 9;
    public const byte MaxBattleJump = 7;
    public const ulong Gil = 0xd40110;
    public const ulong Roster = 0x11a7d10;
    public const ulong Inventory = 0x11a7c00;
    public const ulong BonusItems = 0x11a7d01;
    public const ulong Poaching = 0x11a7a1b;
    public const int PoachingCount = 0x60;
    public const int InventoryCount = 261;
    /// <summary>
    /// This is Inventory + 260, the address of the last inventory byte.
    /// </summary>
    public const ulong InventoryLast = Inventory + InventoryCount - 1u;
    public const int Character = 0, SlotMarker = 1, Job = 2, NameId = 0x230;
    public const int Experience = 0x1c, Level = 0x1d, RawStats = 0x20, Brave = 0x1e, Faith = 0x1f;
    public const int SecondarySkill = 7, ReactionSkill = 8, SupportSkill = 10, MovementSkill = 0xc, AvailableJobs = 0x2f, LearnedSkills = 50;
    public const int Equipment = 14, JobLevels = 116, CurrentJp = 128, TotalJp = 174, JobCount = 22;
    public const int UnitSize = 0x232;

    public int RosterStride { get; init; } = 0x258;
    public int RosterCount { get; init; } = 0x32;

    public static IReadOnlyList<ulong> RosterMirrors { get; } = Array.AsReadOnly(new ulong[] { 0x2c82198, 0x2e80968 });
}
