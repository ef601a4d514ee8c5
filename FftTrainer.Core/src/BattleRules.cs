/*
 * Reads the battle slot table from process memory, sorts units into sides, and builds MemoryEdit
 * lists that hold player and guest fields at set values or drop enemy HP to 1. Maintain and Weaken
 * only return edits. Validate re-reads memory and rejects an edit whose unit, field or value no
 * longer fits the current state. TurnTick instead writes through a callback and re-checks live
 * memory before each byte.
 */
namespace FftTrainer.Core;

public static class BattleRules
{
    /// <summary>
    /// This is a module-relative address of one byte. Read treats the value 1 as a loaded battle.
    /// </summary>
    public const ulong InBattleFlag = 0x1853c08u;

    public static bool IsTarget(BattleUnit unit) => unit.Side != BattleSide.Other && unit.Data[504] != 0;

    public static BattleSide Classify(BattleUnit unit)
    {
        if (!unit.Valid) return BattleSide.Other;
        // A faction of 1 means enemy. A faction of 0 is a guest when the byte Identity stores as
        // RosterIndex is 50 or more, and a player otherwise. Factions 2 and 3 fall to Other.
        return unit.Faction switch { 1 => BattleSide.Enemy, 0 when unit.Data[2] >= 50 => BattleSide.Guest, 0 => BattleSide.Player, _ => BattleSide.Other };
    }

    public static IReadOnlyList<BattleUnit> Read(IMemorySource source, ulong moduleBase)
    {
        var loaded = source.ReadBytes(moduleBase + InBattleFlag, 1)[0] == 1;
        // All 23 slots come from a single read. Each slot is then copied into its own array, so
        // units do not share one buffer.
        var data = source.ReadBytes(moduleBase + BattleUnit.Start, BattleUnit.Count * BattleUnit.Stride);
        var units = Enumerable.Range(0, BattleUnit.Count).Select(slot => new BattleUnit(slot, data.AsSpan(slot * BattleUnit.Stride, BattleUnit.Stride).ToArray())).Where(unit => unit.Valid).ToArray();
        if (loaded) return units;
        // When the flag is not 1, units are returned only if both a living, non-down player and a
        // living, non-down enemy exist. Otherwise the list is empty, and IsInBattle is false
        // downstream.
        return units.Any(unit => unit.Side == BattleSide.Player && !unit.IsDown && unit.Hp > 0) && units.Any(unit => unit.Side == BattleSide.Enemy && !unit.IsDown && unit.Hp > 0) ? units : [];
    }

    public static bool IsInBattle(IReadOnlyList<BattleUnit> units) => units.Any(unit => unit.Side == BattleSide.Player);

    /// <summary>
    /// Every edit takes its Before value and identity from the snapshot in units, for Validate to
    /// check later. Guests get only the HP lock, through guestLockHp.
    /// </summary>
    public static IReadOnlyList<MemoryEdit> Maintain(IReadOnlyList<BattleUnit> units, bool lockHp, bool infiniteMp, bool guestLockHp = false, bool freezeCountdown = false, bool lockCt = false, bool alwaysMove = false, bool alwaysAct = false, bool maxMoveJump = false, bool instantCast = false)
    {
        var edits = new List<MemoryEdit>();
        if (!IsInBattle(units)) return edits;
        foreach (var unit in units.Where(unit => unit.Side is BattleSide.Player or BattleSide.Guest))
        {
            // Units at 0 HP are skipped, so a KO'd unit is never refilled.
            if ((unit.Side == BattleSide.Player ? lockHp : guestLockHp) && unit.Hp > 0 && unit.Hp < unit.MaxHp) edits.Add(unit.Edit(0x30, 2, unit.MaxHp));
            // A countdown of 255 is excluded. Values below 3 are raised back to 3.
            if (freezeCountdown && unit.Side == BattleSide.Player && unit.IsDown && unit.DeathCountdown != 255 && unit.DeathCountdown < 3) edits.Add(unit.Edit(0x07, 1, 3));
            if (lockCt && unit.Side == BattleSide.Player && !unit.IsDown && unit.Hp > 0 && unit.Ct < 100) edits.Add(unit.Edit(0x41, 1, 100));
            // Cast time is set to 1 only while bit 8 of byte 0x61 is set and the current value is
            // from 2 to 254.
            if (instantCast && unit.Side == BattleSide.Player && !unit.IsDown && unit.Hp > 0 && (unit.Data[0x61] & 8) != 0)
            {
                var cast = unit.Data[FftLayout.BattleCastTime];
                if (cast is >= 2 and <= 254) edits.Add(unit.Edit(FftLayout.BattleCastTime, 1, 1));
            }
            if (maxMoveJump && unit.Side == BattleSide.Player && !unit.IsDown && unit.Hp > 0)
            {
                if (unit.Data[FftLayout.BattleMove] < FftLayout.MaxBattleMove) edits.Add(unit.Edit(FftLayout.BattleMove, 1, FftLayout.MaxBattleMove));
                if (unit.Data[FftLayout.BattleJump] < FftLayout.MaxBattleJump) edits.Add(unit.Edit(FftLayout.BattleJump, 1, FftLayout.MaxBattleJump));
            }
            if (infiniteMp && unit.Side == BattleSide.Player && unit.Mp < unit.MaxMp) edits.Add(unit.Edit(0x34, 2, unit.MaxMp));
            if (unit.Side == BattleSide.Player && !unit.IsDown && unit.Hp > 0 && unit.Data[440] == 1)
            {
                // Only the low two bits of byte 441 can change. For example, with flags 0b0111 and
                // only alwaysMove set, the mask is 1 and the result is 0b0110.
                var flags = unit.Data[441]; var cleared = ClearTurnFlags(1, flags, unit.Data[442], alwaysMove, alwaysAct).flags; if (cleared != flags) edits.Add(unit.Edit(441, 1, cleared));
                if (alwaysAct && unit.Data[442] != 0) edits.Add(unit.Edit(442, 1, 0));
            }
        }
        return edits;
    }

    public static (byte flags, byte done) ClearTurnFlags(byte active, byte flags, byte done, bool alwaysMove, bool alwaysAct)
    {
        if (active != 1) return (flags, done);
        // Bit 0 is cleared for alwaysMove and bit 1 for alwaysAct. The done byte is zeroed only
        // when alwaysAct is set.
        var mask = (alwaysMove ? 1 : 0) | (alwaysAct ? 2 : 0);
        return ((byte)(flags & ~mask), alwaysAct ? (byte)0 : done);
    }

    /// <summary>
    /// Unlike Maintain, this writes at once. Each unit is skipped if its slot is out of range, it
    /// is not a player, it is down, or its HP is 0.
    /// </summary>
    public static void TurnTick(IMemorySource source, Action<ulong, byte[]> write, ulong moduleBase, IReadOnlyList<BattleUnit> players, bool alwaysMove, bool alwaysAct)
    {
        if (!alwaysMove && !alwaysAct) return;
        foreach (var unit in players)
        {
            if ((uint)unit.Slot >= BattleUnit.Count || unit.Side != BattleSide.Player || unit.IsDown || unit.Hp == 0) continue;
            var start = checked(moduleBase + unit.Offset);
            var before = source.ReadBytes(start + 440, 3);
            // Rebuilds an identity from live bytes and compares it with the snapshot's. It also
            // requires live HP at offset 48 to be above 0 and bit 32 of byte 97 to be clear.
            bool Matches() { var identity = source.ReadBytes(start, 5); return new BattleIdentity(identity[1], identity[4], identity[0], identity[3], identity[2], (int)Values.Bits(source.ReadBytes(start + 508, 2), ValueTypeCode.U16)) == unit.Identity && Values.Bits(source.ReadBytes(start + 48, 2), ValueTypeCode.U16) > 0 && (source.ReadBytes(start + 97, 1)[0] & 32) == 0; }
            void Clear(int index, byte value)
            {
                if (before[index] == value || !Matches()) return;
                var now = source.ReadBytes(start + 440, 3);
                // The write is dropped if byte 440 is no longer 1, or if the target byte changed
                // since the first read, so a newer value in memory is not overwritten.
                if (now[0] != 1 || now[index] != before[index]) return;
                write(start + 440u + (ulong)index, [value]);
            }
            // Flags are written before done. Each Clear repeats the identity check and the
            // re-read.
            var (flags, done) = ClearTurnFlags(before[0], before[1], before[2], alwaysMove, alwaysAct); Clear(1, flags); Clear(2, done);
        }
    }

    /// <summary>
    /// Enemies already at 1 HP or less produce no edit. Outside battle the result is empty.
    /// </summary>
    public static IReadOnlyList<MemoryEdit> Weaken(IReadOnlyList<BattleUnit> units) => IsInBattle(units) ? units.Where(unit => unit.Side == BattleSide.Enemy && unit.Hp > 1).Select(unit => unit.Edit(0x30, 2, 1)).ToArray() : Array.Empty<MemoryEdit>();
    /// <summary>
    /// Each byte packs two 4-bit levels, with the high nibble holding the even job. For example,
    /// field 0xe5 with after 0x53 gives job 2 at level 5 and job 3 at level 3. A level above 8, a
    /// lowered level, or a change to an unavailable job fails.
    /// </summary>
    private static bool ValidJobLevels(BattleUnit unit, int field, uint after)
    {
        for (var low = 0; low < 2; low++)
        {
            var shift = (1 - low) * 4;
            var before = unit.Data[field] >> shift & 0xf;
            var level = after >> shift & 0xf;
            var job = (field - 0xe4) * 2 + low;
            if (level > 8u || level < before || (!GameData.IsJobAvailable(job, unit.Gender) && level != before)) return false;
        }
        return true;
    }
    public static void Validate(IMemorySource source, ulong moduleBase, MemoryEdit edit)
    {
        // The edit offset is module-relative, like BattleUnit.Offset. For example, Start + 2*0x200
        // + 0x30 gives slot 2 and field 0x30.
        var relative = edit.Offset - BattleUnit.Start;
        var slot = (int)(relative / BattleUnit.Stride);
        var field = (int)(relative % BattleUnit.Stride);
        var units = Read(source, moduleBase);
        var unit = units.FirstOrDefault(unit => unit.Slot == slot);
        // Memory is read fresh, so an edit built before the battle ended, or before the slot
        // changed hands, throws here.
        if (!IsInBattle(units) || unit is null || unit.Identity != edit.BattleIdentity || unit.Side == BattleSide.Other) throw new System.IO.IOException(Localizer.T("core.error.battleChanged"));
        // Maps each allowed field and width to the highest value it may receive, and null means
        // the field may not be edited. For byte 441 the limit is only 255 once the guard holds:
        // Before must equal the live byte, bits other than the low two must be unchanged, and no
        // new bits may be set.
        uint? valid = (field, edit.Width) switch { (FftLayout.BattleMove, 1) when unit.Side == BattleSide.Player && !unit.IsDown && unit.Hp > 0 => FftLayout.MaxBattleMove, (FftLayout.BattleJump, 1) when unit.Side == BattleSide.Player && !unit.IsDown && unit.Hp > 0 => FftLayout.MaxBattleJump, (0x28, 1) when unit.Side == BattleSide.Player => 99u, (0x30, 2) => unit.IsDown || unit.Hp == 0 ? 0u : unit.MaxHp, (0x34, 2) => unit.MaxMp, (0x2A or 0x2C or 0x41, 1) => 100u, (0x07, 1) when unit.Side == BattleSide.Player && unit.IsDown && unit.DeathCountdown != 255 && unit.DeathCountdown < 3 && edit.After == 3 => 3u, (441, 1) when unit.Side == BattleSide.Player && !unit.IsDown && unit.Hp > 0 && unit.Data[440] == 1 && edit.Before == unit.Data[441] && (edit.After & ~3u) == (edit.Before & ~3u) && (edit.After & ~edit.Before) == 0 => 255u, (442, 1) when edit.After == 0 && unit.Side == BattleSide.Player && !unit.IsDown && unit.Hp > 0 && unit.Data[440] == 1 => 0u, (FftLayout.BattleCastTime, 1) when edit.After == 1 && unit.Side == BattleSide.Player && !unit.IsDown && unit.Hp > 0 && (unit.Data[0x61] & 8) != 0 && unit.Data[FftLayout.BattleCastTime] is >= 2 and <= 254 && edit.Before == unit.Data[FftLayout.BattleCastTime] => 1u, (>= 0xe4 and <= 0xed, 1) when unit.Side == BattleSide.Player && ValidJobLevels(unit, field, edit.After) => 136u, (>= 0xf0 and < 0x118, 2) when unit.Side == BattleSide.Player && (field - 0xf0) % 2 == 0 && GameData.IsJobAvailable((field - 0xf0) / 2, unit.Gender) => 9999u, (>= 0x11e and < 0x146, 2) when unit.Side == BattleSide.Player && (field - 0x11e) % 2 == 0 && GameData.IsJobAvailable((field - 0x11e) / 2, unit.Gender) => 9999u, _ => null
        };
        if (valid is null) throw new System.IO.IOException(Localizer.T("core.error.battleField"));
        if (edit.After > valid) throw new System.IO.IOException(Localizer.T("core.error.battleLimit"));
        // A living unit's limit is MaxHp, so writing 0 passes the limit check and is stopped here
        // instead.
        if (field == 0x30 && edit.After == 0 && !unit.IsDown && unit.Hp != 0) throw new System.IO.IOException(Localizer.T("core.error.battleHpZero"));
    }
}
