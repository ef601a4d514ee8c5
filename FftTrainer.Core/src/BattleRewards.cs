/*
 * Multiplies the experience and JP that player units gain in battle by writing extra amounts into
 * game memory. Each player slot keeps a baseline snapshot of its unit bytes, and each Apply call
 * measures the gain since that snapshot, scales it by the multiplier minus one, and writes the
 * difference through GameSession.ApplyEdits. The snapshot is then replaced by the edited bytes, so
 * added amounts are not counted again as gains. Leaving battle drops the baselines and, unless
 * KeepMultipliers is set, returns both multipliers to 1 with a notice.
 */
namespace FftTrainer.Core;

public sealed class BattleRewards
{
    public string? Notice { get; private set; }
    public int ExperienceMultiplier { get; private set; } = 1;
    public int JpMultiplier { get; private set; } = 1;
    /// <summary>
    /// Register(true) is called for each failed slot write and Register(false) after each
    /// successful one; a true result resets the rewards with the error as the notice.
    /// </summary>
    private readonly FailureStreak writeFailures = new(5);
    /// <summary>
    /// Keyed by unit slot; each value holds the unit bytes as they stood after this class's last
    /// edits.
    /// </summary>
    private readonly Dictionary<int, BattleUnit> baselines = [];
    public List<string> Trace { get; } = [];
    public bool KeepMultipliers { get; set; }

    public void Configure(int experience, int jp)
    {
        if (experience is not (1 or 2 or 5 or 10) || jp is not (1 or 2 or 5 or 10))
            throw new ArgumentOutOfRangeException(nameof(experience));
        // A changed multiplier discards the snapshots, so gains measured under the old setting are
        // not scaled by the new one.
        if (experience != ExperienceMultiplier || jp != JpMultiplier) baselines.Clear();
        ExperienceMultiplier = experience; JpMultiplier = jp; Notice = null;
    }

    public void Reset(string? notice = null)
    {
        // With KeepMultipliers and no notice, only the snapshots are dropped and the multipliers
        // stay as they are.
        if (KeepMultipliers && notice is null) { baselines.Clear(); return; }
        // Configure clears Notice, so the notice is assigned after it.
        Configure(1, 1); baselines.Clear(); Notice = notice;
    }

    public void Apply(IMemorySource source, Action<ulong, byte[]> write, ulong moduleBase, IReadOnlyList<BattleUnit> units)
    {
        if (!BattleRules.IsInBattle(units))
        {
            if (KeepMultipliers) { baselines.Clear(); return; }
            var hasMultiplier = ExperienceMultiplier != 1 || JpMultiplier != 1;
            // With no multiplier active, the current Notice is passed back in, so it survives the
            // reset.
            Reset(hasMultiplier ? Localizer.T("core.rewards.battleEnded") : Notice);
            return;
        }
        if (ExperienceMultiplier == 1 && JpMultiplier == 1) return;
        var players = units.Where(unit => unit.Side == BattleSide.Player).ToArray();
        // Drops the baselines of slots that no longer hold a player unit.
        foreach (var slot in baselines.Keys.Where(slot => players.All(unit => unit.Slot != slot)).ToArray()) baselines.Remove(slot);
        foreach (var unit in players)
        {
            var next = new BattleUnit(unit.Slot, unit.Data.ToArray());
            // A new slot or a changed identity only records a snapshot; no gain is computed on
            // first sight.
            if (!baselines.TryGetValue(unit.Slot, out var previous) || previous.Identity != unit.Identity)
            {
                if (previous is not null && (previous.Data[0x28] != unit.Data[0x28] || !previous.Data.AsSpan(0xF0, 40).SequenceEqual(unit.Data.AsSpan(0xF0, 40)) || !previous.Data.AsSpan(0x11E, 40).SequenceEqual(unit.Data.AsSpan(0x11E, 40))))
                    Trace.Add($"slot {unit.Slot}: 重建基线 identityChanged={previous.Identity != unit.Identity} level {previous.Data[0x29]}->{unit.Data[0x29]}");
                baselines[unit.Slot] = next; continue;
            }
            var changed = previous.Data[0x28] != unit.Data[0x28] || !previous.Data.AsSpan(0xF0, 40).SequenceEqual(unit.Data.AsSpan(0xF0, 40)) || !previous.Data.AsSpan(0x11E, 40).SequenceEqual(unit.Data.AsSpan(0x11E, 40));
            var edits = new List<MemoryEdit>();
            // Skips values that already match, and copies each written value into next so the new
            // baseline matches memory.
            void Set(int field, int width, uint value)
            {
                if (unit.Read(field, width) == value) return;
                edits.Add(unit.Edit(field, width, value));
                Values.ToBytes(value, width == 1 ? ValueTypeCode.U8 : ValueTypeCode.U16).CopyTo(next.Data, field);
            }
            for (var job = 0; job < 20 && JpMultiplier > 1; job++)
            {
                if (!GameData.IsJobAvailable(job, unit.Gender)) continue;
                var jp = unit.Read(0xF0 + job * 2, 2); var total = unit.Read(0x11E + job * 2, 2);
                var oldJp = previous.Read(0xF0 + job * 2, 2); var oldTotal = previous.Read(0x11E + job * 2, 2);
                if (jp != oldJp || total != oldTotal) Trace.Add($"slot {unit.Slot}: job {job} JP {oldJp}->{jp} total {oldTotal}->{total} multiplier={JpMultiplier}");
                // A drop in either value is skipped; an unchanged total counts only when it is
                // capped at 9999, so current JP can still gain.
                if (jp < oldJp || total < oldTotal || total == oldTotal && total != 9999) continue;
                // Example: JP 100 to 150 and total 400 to 450 gives a gain of 50; a multiplier of
                // 5 grants 200 more, giving 350 and 650.
                var baseGain = Math.Max(jp - oldJp, total - oldTotal);
                if (baseGain == 0) continue;
                // Two jobs share each level byte, so job 5 uses byte 0xE6 and Grant picks the
                // nibble.
                var level = 0x0E4 + job / 2;
                var (currentJp, totalJp, levels) = JobProgress.Grant(jp, total, next.Data[level], job, checked((int)baseGain * (JpMultiplier - 1)));
                Set(0xF0 + job * 2, 2, currentJp); Set(0x11E + job * 2, 2, totalJp); next.Data[level] = levels;
            }
            // Set skips bytes that are unchanged, so only level bytes raised by Grant are written.
            for (var bank = 0; bank < 10; bank++) Set(0x0E4 + bank, 1, next.Data[0x0E4 + bank]);
            var experience = unit.Data[0x28]; const int ExperienceField = 0x28;
            // Scaled only when byte 0x29 is unchanged and the value rose but is still under 99;
            // for example, 40 to 50 with multiplier 2 writes 60, capped at 99.
            if (ExperienceMultiplier > 1 && unit.Data[0x29] == previous.Data[0x29] && experience > previous.Data[0x28] && experience < 99)
                Set(ExperienceField, 1, (uint)Math.Min(99, experience + (ExperienceMultiplier - 1) * (experience - previous.Data[0x28])));
            if (changed) Trace.Add($"slot {unit.Slot}: EXP {previous.Data[0x28]}->{unit.Data[0x28]} edits={edits.Count} [{string.Join(", ", edits.Select(e => $"+0x{e.Offset - unit.Offset:X} {e.Before}->{e.After}"))}]");
            // On a failure the method returns at once, leaving this slot's baseline and the later
            // units untouched until the next call.
            var failed = GameSession.ApplyEdits(source, write, moduleBase, edits).FirstOrDefault(result => result.Error is not null);
            if (failed is not null)
            {
                Trace.Add($"slot {unit.Slot}: 写入失败 {failed.Error}");
                if (writeFailures.Register(true)) Reset(Localizer.F("core.rewards.repeatedFailure", failed.Error!));
                return;
            }
            writeFailures.Register(false);
            baselines[unit.Slot] = next;
        }
    }
}
