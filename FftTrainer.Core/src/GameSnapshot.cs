/*
 * Carries one captured view of game state as a positional record: money, party units, inventory
 * bytes, optional battle units and poaching bytes, and option flags and multipliers that default
 * to off and 1.
 */
namespace FftTrainer.Core;

public sealed record GameSnapshot(
    long Generation,
    uint Gil,
    IReadOnlyList<UnitSnapshot> Units,
    byte[] Inventory,
    IReadOnlyList<BattleUnit>? Battle = null,
    bool LockHp = false,
    bool InfiniteMp = false,
    string? BattleNotice = null,
    bool GuestLockHp = false,
    bool FreezeCountdown = false,
    bool LockCt = false,
    int ExperienceMultiplier = 1,
    int JpMultiplier = 1,
    byte[]? Poaching = null,
    bool AlwaysMove = false,
    bool AlwaysAct = false,
    bool MaxMoveJump = false,
    bool InstantCast = false,
    long OptionsVersion = 0,
    string? ModulePath = null);
