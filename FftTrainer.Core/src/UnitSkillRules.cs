/*
 * Describes what a unit may place in each skill slot and maps those slots to ID ranges and memory
 * offsets. Candidates builds the choices for a slot. For the secondary slot it uses the given
 * list. For other slots it uses the IDs learned across all jobs that fall in that slot's range and
 * are not innate. Every list also offers the empty entry 0, without duplicates and in ascending
 * order.
 */
using System.Linq;

namespace FftTrainer.Core;

/// <summary>Character skill knowledge.</summary>
public sealed record UnitSkillRules(
    int Primary,
    IReadOnlyList<SkillJob> Jobs,
    IReadOnlyList<int> Secondary,
    IReadOnlyList<int> Innate,
    bool Supported)
{
    /// <summary>Unlock plan for the job whose skill group sits in the secondary slot.</summary>
    public SkillLearningPlan? Learning { get; init; }

    /// <summary>What the secondary override offers: none, then every premium job's group.</summary>
    public IReadOnlyList<int>? HackSecondary { get; init; }

    public IEnumerable<int> Candidates(SkillSlot slot) => new[] { 0 }
        .Concat(slot == SkillSlot.Secondary
            ? Secondary
            : Jobs.SelectMany(job => job.Learned)
                .Where(id => Matches(slot, id) && !Innate.Contains(id)))
        .Distinct()
        .Order();

    /// <summary>
    /// Zero means empty and is valid for every slot, and any other slot rejects nonzero IDs. For
    /// example, 430 matches only Reaction, and 176 matches no slot.
    /// </summary>
    public static bool Matches(SkillSlot slot, int id) =>
        id == 0 || slot switch
        {
            SkillSlot.Secondary => id is >= 1 and < 176,
            SkillSlot.Reaction => id is >= 422 and <= 453,
            SkillSlot.Support => id is >= 454 and <= 485,
            SkillSlot.Movement => id is >= 486 and <= 509,
            _ => false,
        };

    /// <summary>
    /// Throws for any slot that has no known offset in the unit data.
    /// </summary>
    public static int Offset(SkillSlot slot) => slot switch
    {
        SkillSlot.Secondary => FftLayout.SecondarySkill,
        SkillSlot.Reaction => FftLayout.ReactionSkill,
        SkillSlot.Support => FftLayout.SupportSkill,
        SkillSlot.Movement => FftLayout.MovementSkill,
        _ => throw new ArgumentOutOfRangeException(nameof(slot)),
    };
}
