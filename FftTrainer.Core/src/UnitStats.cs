/*
 * Converts between raw 24-bit stat values and the numbers shown for them. Display scales a raw
 * value by multiplier/Denominator, clamps it to 1..cap and adds a bonus, and Calculate applies
 * this to five stats and appends move and jump. TryInverse searches for a raw value that displays
 * as a chosen target, and Grow replays level-ups on raw values.
 */
using System.Collections.Generic;
using System.Linq;

namespace FftTrainer.Core;

public sealed record UnitStatRules(byte[] Growth, byte[] Multipliers, int[] Bonuses, int Move, int Jump);

public static class UnitStats
{
    public const uint RawMaximum = 16_777_215;
    public const long Denominator = 1_638_400;

    /// <summary>
    /// Indices 0 and 1 cap at 999, index 2 at 50, and all others at 99.
    /// </summary>
    public static int Cap(int index) => index < 2 ? 999 : index == 2 ? 50 : 99;

    /// <summary>
    /// For example, raw 3,276,800 × 50 / 1,638,400 = 100 is clamped to 99, and adding a bonus of 5
    /// is capped back to 99.
    /// </summary>
    public static int Display(uint raw, int multiplier, int bonus, int cap) =>
        (int)Math.Min(cap, Math.Clamp(raw * multiplier / Denominator, 1, cap) + bonus);

    public static int[] Calculate(IReadOnlyList<uint> raw, UnitStatRules rules) =>
        Enumerable.Range(0, 5).Select(i => Display(raw[i], rules.Multipliers[i], rules.Bonuses[i], Cap(i)))
            .Concat([rules.Move, rules.Jump]).ToArray();

    /// <summary>
    /// Finds the raw range [low, high] whose scaled floor equals target − bonus, then clamps oldRaw
    /// into it so the change is as small as possible. With target 20, bonus 0 and multiplier 100,
    /// the range is 327,680–344,063.
    /// </summary>
    public static bool TryInverse(int target, uint oldRaw, int multiplier, int bonus, int cap, out uint raw)
    {
        raw = oldRaw;
        if (target < 1 || target > cap || multiplier < 0 || bonus < 0 || oldRaw > RawMaximum) return false;
        // With a zero multiplier, the display does not depend on raw, so the call succeeds only if
        // it already matches the target.
        if (multiplier == 0)
            return Display(oldRaw, multiplier, bonus, cap) == target;
        int portion = target - bonus;
        if (target < cap && portion < 1) return false;
        long Ceiling(long value) => (value + multiplier - 1) / multiplier;
        long low = portion <= 1 ? 0 : Ceiling(portion * Denominator);
        long high = target == cap ? RawMaximum : Math.Min(RawMaximum, Ceiling((portion + 1) * Denominator) - 1);
        if (low > high) return false;
        uint value = (uint)Math.Clamp(oldRaw, low, high);
        if (Display(value, multiplier, bonus, cap) != target) return false;
        raw = value;
        return true;
    }

    /// <summary>
    /// Each level from level to target − 1 adds raw/(level + growth) to every stat, with a growth
    /// of 0 treated as 1. For example, raw 100,000 at level 1 with growth 10 gains 9,090.
    /// </summary>
    public static uint[] Grow(IReadOnlyList<uint> raw, int level, int target,
        IReadOnlyList<byte> growth)
    {
        if (level is < 1 or > 99 || target < level || target > 99 || raw.Count != 5 || growth.Count != 5)
            throw new ArgumentOutOfRangeException(nameof(target));
        uint[] next = [.. raw];
        for (; level < target; level++)
            for (int i = 0; i < next.Length; i++)
                next[i] = (uint)Math.Min(RawMaximum, next[i] + next[i] / (level + Math.Max(1, (int)growth[i])));
        return next;
    }
}
