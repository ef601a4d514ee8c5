/*
 * The one write path for staged edits. Learning edits go through SkillLearningWrites as a group;
 * every other edit is checked against live memory (battle rules, unit identity, secondary
 * authorization, the protected learned-skill range) and then written at module base + offset,
 * little-endian in its width.
 */
using System.Buffers.Binary;
using System.ComponentModel;

namespace FftTrainer.Core;

public sealed partial class GameSession
{
    public static IReadOnlyList<WriteResult> ApplyEdits(IMemorySource source, Action<ulong, byte[]> write,
        ulong moduleBase, IReadOnlyList<MemoryEdit> edits, FftLayout? layout = null, long? generation = null)
    {
        layout ??= new FftLayout();
        var results = SkillLearningWrites.Apply(source, write, moduleBase, edits, layout, generation).ToList();
        foreach (var edit in edits.Where(edit => edit.LearningHack is null))
        {
            string? error = null;
            try
            {
                if (edit.Width is < 1 or > 4 || SkillLearningWrites.TouchesLearned(edit, layout))
                    throw new IOException(Localizer.T("core.learn.invalid"));
                if (edit.SecondaryHack is { } hack && !hack.Allows(edit))
                    throw new IOException(Localizer.T("core.status.skillChanged"));
                if (edit.BattleIdentity is not null) BattleRules.Validate(source, moduleBase, edit);
                if (edit.SkillIdentity is not null)
                {
                    // The unit is reread, so an edit staged for a unit that has since moved or
                    // changed job is refused.
                    ulong start = FftLayout.Roster + (edit.Offset - FftLayout.Roster) / (uint)layout.RosterStride * (uint)layout.RosterStride;
                    if (edit.Offset < FftLayout.Roster ||
                        SkillIdentity.Read(source.ReadBytes(moduleBase + start, FftLayout.UnitSize)) != edit.SkillIdentity)
                        throw new IOException(Localizer.T("core.status.skillChanged"));
                }
                var bytes = new byte[4];
                BinaryPrimitives.WriteUInt32LittleEndian(bytes, edit.After);
                write(checked(moduleBase + edit.Offset), bytes[..edit.Width]);
            }
            catch (Exception ex) when (ex is IOException or Win32Exception or OverflowException) { error = ex.Message; }
            results.Add(new WriteResult(edit, error));
        }
        return results;
    }
}
