/*
 * Formats one planned skill as a display line with its localized already-learned or new status,
 * name, id in decimal and three-digit hex (26 gives "#26 (0x01A)"), and position.
 */
namespace FftTrainer.Core;

/// <summary>Display row for one skill that a planned Class unlock adds or already has.</summary>
public sealed record LearningActionPreview(int Id, int Position, string Name, bool Learned)
{
    public string Text => $"{(Learned ? Localizer.T("core.learn.already") : Localizer.T("core.learn.new"))} · {Name} · #{Id} (0x{Id:X3}) · p{Position}";
}
