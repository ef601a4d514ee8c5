/*
 * Pairs a unit's slot index and raw bytes with optional stat and skill rules.
 */
namespace FftTrainer.Core;

public sealed record UnitSnapshot(
    int Slot,
    byte[] Data,
    UnitStatRules? Stats = null,
    UnitSkillRules? Skills = null);
