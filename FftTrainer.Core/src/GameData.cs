/*
 * Pure lookups over raw save values: a job level from total points against fixed thresholds,
 * gender from flag bits with a character-code fallback, job availability by index and gender, and
 * an item group by id range. Names fall back to Localizer text by id.
 */
namespace FftTrainer.Core;

public static class GameData
{
    /// <summary>
    /// Holds 48 ids, so each one serves two of the 96 poaching slots that
    /// GameTextCatalog.PoachingName indexes.
    /// </summary>
    public static IReadOnlyList<int> PoachingJobIds { get; } = Array.AsReadOnly(new[]
    {
        94, 95, 96, 97, 98, 99, 112, 113, 114, 103,
        104, 105, 100, 101, 102, 109, 110, 111, 118, 119,
        120, 124, 125, 126, 127, 128, 129, 106, 107, 108,
        115, 116, 117, 130, 131, 132, 121, 122, 123, 133,
        134, 135, 136, 137, 138, 139, 140, 141,
    });

    private static readonly int[] Thresholds = [0, 200, 400, 700, 1100, 1600, 2200, 3000];

    public static bool IsJobHidden(int index) => index is >= 20 and <= 21;

    /// <summary>
    /// Indices 20 and 21 are never available, index 17 is refused to Female units, and index 18 is
    /// allowed only to Female units.
    /// </summary>
    public static bool IsJobAvailable(int index, UnitGender gender) =>
        !IsJobHidden(index) &&
        !(index == 17 && gender == UnitGender.Female) &&
        !(index == 18 && gender != UnitGender.Female);

    /// <summary>
    /// Bits 5, 6 and 7 are tested in that order and the first set bit wins, so flags 0x60 give
    /// Monster. The character code decides only when all three bits are clear.
    /// </summary>
    public static UnitGender Gender(byte flags, byte character) =>
        (flags & (1 << 5)) != 0 ? UnitGender.Monster :
        (flags & (1 << 6)) != 0 ? UnitGender.Female :
        (flags & (1 << 7)) != 0 ? UnitGender.Male :
        character == 0x82 ? UnitGender.Monster :
        character == 0x81 ? UnitGender.Female : UnitGender.Male;

    public static string UnitName(int id) => Localizer.F("core.fallback.unit", id);
    /// <summary>
    /// Maps id 1 to index 0 and ids 74 to 93 onto 0 to 19. Any other id gives -1.
    /// </summary>
    public static int JobIndex(int id) => id == 1 ? 0 : id is >= 74 and <= 93 ? id - 74 : -1;
    public static string JobName(int id) => Localizer.F("core.fallback.job", id);
    public static string ItemName(int id) => Localizer.F("core.fallback.item", id);

    public static string ItemGroupKey(int id) => id switch
    {
        >= 240 and <= 253 => "consumable",
        >= 257 and <= 260 => "bonus",
        _ => "equipment",
    };

    public static string ItemCategory(int id) => Localizer.T("core.item.group." + ItemGroupKey(id));

    /// <summary>
    /// Counts the thresholds reached, so 700 gives 4 and a negative total gives 0. Unlike
    /// JobProgress.Level, the result is not clamped.
    /// </summary>
    public static int JobLevel(int totalJp) => Thresholds.Count(value => totalJp >= value);
}
