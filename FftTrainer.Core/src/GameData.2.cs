/*
 * Static game lookups: which jobs a unit can have, fallback localized names, item groups, job
 * levels from total JP, and a list of poaching job ids. JobProgress adds JP to a job and updates
 * the job's level nibble in a shared packed byte.
 */
namespace FftTrainer.Core;

public static class GameData
{
    private static readonly int[] Thresholds = [0, 200, 400, 700, 1100, 1600, 2200, 3000];
    public static bool IsJobHidden(int index) => index is 20 or 21;
    public static bool IsJobAvailable(int index, byte character)
        => !IsJobHidden(index) && (index != 17 || character != 0x81) && (index != 18 || character == 0x81);
    public static string UnitName(int id) => Localizer.F("core.fallback.unit", id);
    /// <summary>
    /// Id 1 maps to 0, ids 74 to 93 map to 0 to 19, and any other id gives -1.
    /// </summary>
    public static int JobIndex(int id) => id switch { 1 => 0, >= 74 and <= 93 => id - 74, _ => -1 };
    public static string JobName(int id) => Localizer.F("core.fallback.job", id);
    public static string ItemName(int id) => Localizer.F("core.fallback.item", id);
    public static string ItemGroupKey(int id) => id switch { >= 257 and <= 260 => "bonus", >= 240 and <= 253 => "consumable", _ => "equipment" };
    public static string ItemCategory(int id) => Localizer.T("core.item.group." + ItemGroupKey(id));
    /// <summary>
    /// Counts the thresholds reached; a total of 750 gives 4, and a negative total gives 0.
    /// </summary>
    public static int JobLevel(int totalJp) => Thresholds.Count(value => totalJp >= value);

    /// <summary>
    /// Holds 48 ids that cover 94 to 141 once each, in the listed range order rather than sorted.
    /// </summary>
    public static IReadOnlyList<int> PoachingJobIds { get; } = global::System.Array.AsReadOnly<int>([.. Enumerable.Range(94, 6), .. Enumerable.Range(112, 3), .. Enumerable.Range(103, 3), .. Enumerable.Range(100, 3), .. Enumerable.Range(109, 3), .. Enumerable.Range(118, 3), .. Enumerable.Range(124, 6), .. Enumerable.Range(106, 3), .. Enumerable.Range(115, 3), .. Enumerable.Range(130, 3), .. Enumerable.Range(121, 3), .. Enumerable.Range(133, 9)]);
}

public static class JobProgress
{
    private static readonly int[] Thresholds = [0, 200, 400, 700, 1100, 1600, 2200, 3000];
    /// <summary>
    /// Clamped, so a negative total is still level 1 and 3000 or more is level 8.
    /// </summary>
    public static int Level(int total) => Math.Clamp(Thresholds.Count(value => total >= value), 1, 8);
    /// <summary>
    /// Example: 750 gives 1100 - 750 = 350; at 3000 or above the fallback is the total itself,
    /// giving 0.
    /// </summary>
    public static int ToNextLevel(int total) => Thresholds.FirstOrDefault(value => value > total, total) - total;
    public static (uint currentJp, uint totalJp, byte packedLevels) Grant(uint cur, uint total, byte levelByte, int job, int n)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(n);
        if (job is < 0 or >= 22) throw new ArgumentOutOfRangeException(nameof(job));
        var newCur = (uint)Math.Min(9999L, cur + n);
        var newTotal = (uint)Math.Min(9999L, total + n);
        var shift = (1 - job % 2) * 4; // 偶数职业占字节高半
        // A level is never lowered: a stored nibble of 3 with a new total of 1200 becomes 5.
        var level = Math.Max(levelByte >> shift & 0xF, Level((int)newTotal));
        // Clears only the target nibble, so the other job's level in the same byte is kept.
        var packed = (byte)(levelByte & ~(0xF << shift) | level << shift);
        return (newCur, newTotal, packed);
    }
}
