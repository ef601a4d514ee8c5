/*
 * Derives job levels from total points and applies point grants. A grant caps both counters at
 * 9999 and raises a packed per-job level nibble but never lowers it.
 */
namespace FftTrainer.Core;

public static class JobProgress
{
    private static readonly int[] Thresholds = [0, 200, 400, 700, 1100, 1600, 2200, 3000];

    public static int Level(int total) => Math.Clamp(Thresholds.Count(value => total >= value), 1, 8);

    /// <summary>
    /// At 3000 or more no threshold is higher, so the default of total is used and the result is 0.
    /// For example, 450 gives 250.
    /// </summary>
    public static int ToNextLevel(int total) => Thresholds.FirstOrDefault(value => value > total, total) - total;

    public static (uint Current, uint Total, byte LevelByte) Grant(uint cur, uint total, byte levelByte, int job, int n)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(n);
        if (job is < 0 or >= FftLayout.JobCount) throw new ArgumentOutOfRangeException(nameof(job));
        // uint plus int is computed as long, so large grants cannot wrap before the 9999 cap.
        var newCurrent = (uint)Math.Min(9999L, cur + n);
        var newTotal = (uint)Math.Min(9999L, total + n);
        // Even jobs use the high nibble and odd jobs the low one. For example, job 3 with byte
        // 0x52 and a new total of 700 reaches level 4, so the result is 0x54.
        var shift = (1 - job % 2) * 4;
        var nibble = Math.Max((levelByte >> shift) & 0xF, Level((int)newTotal));
        var newLevelByte = (byte)((levelByte & ~(0xF << shift)) | (nibble << shift));
        return (newCurrent, newTotal, newLevelByte);
    }
}
