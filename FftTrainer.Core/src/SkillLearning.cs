/*
 * Plans, authorizes and writes the unlocking of one roster unit's class skills. A plan holds the
 * unit's skill bits before the change and the mask to add; an authorization ties that plan to a
 * unit offset, identity and generation, and turns it into one-byte edits. Apply validates each
 * authorization's edits, rereads every roster copy to confirm the plan still matches, and writes
 * and reads back each byte in each copy. It revokes the authorization afterwards in every case.
 * TouchesLearned reports whether an edit overlaps the protected range of any record in any roster
 * copy.
 */
using System.ComponentModel;
using System.IO;

namespace FftTrainer.Core;

/// <summary>A resolved change to one job's skillsets.</summary>
public sealed record LearningAction(int Position, int Id, bool Learned);

/// <summary>
/// The complete result of Class skill unlocking for one roster unit. <see cref="Mask"/> is the
/// already-trimmed eligibility mask, so offline preparation cannot add a skill the save's race or
/// gender forbids.
/// </summary>
public sealed record SkillLearningPlan(
    int Group,
    int Index,
    ushort Before,
    byte Passive,
    ushort Mask,
    string TableFingerprint,
    IReadOnlyList<LearningAction> Actions)
{
    /// <summary>
    /// OR only sets bits, never clears them: Before 0x0102 with Mask 0x00F0 gives 0x01F2.
    /// </summary>
    public ushort After => (ushort)(Before | Mask);
    /// <summary>
    /// Three bytes per index; Index 4 gives 62. Edits touch only the first two of these bytes, low
    /// byte first.
    /// </summary>
    public int Offset => FftLayout.LearnedSkills + Index * 3;
    public int LearnedCount => Actions.Count(action => action.Learned);
    public int AddedCount => Actions.Count - LearnedCount;

    /// <summary>
    /// Compares only the inputs a plan is built from, not Actions, so a plan recomputed from a
    /// fresh read matches when the underlying state is unchanged.
    /// </summary>
    public bool SameState(SkillLearningPlan? other)
        => other is not null && Group == other.Group && Index == other.Index &&
            Before == other.Before && Passive == other.Passive && Mask == other.Mask &&
            TableFingerprint == other.TableFingerprint;
}

/// <summary>
/// Freshly read, not-yet-written authority for one planned Class unlock. The editor creates it on
/// the background read that prepares an edit; the ordinary write path revokes it when used.
/// </summary>
public sealed class SkillLearningAuthorization
{
    internal ulong UnitOffset { get; }
    internal SkillIdentity Identity { get; }
    internal long Generation { get; }
    internal SkillLearningPlan Plan { get; }
    internal bool Active { get; private set; } = true;

    internal SkillLearningAuthorization(ulong unitOffset, SkillIdentity identity,
        long generation, SkillLearningPlan plan)
    {
        UnitOffset = unitOffset;
        Identity = identity;
        Generation = generation;
        Plan = plan;
    }

    internal void Revoke()
    {
        // Locks the same object that Apply holds, so a revoke from another thread waits for an
        // Apply already in progress.
        lock (this) Active = false;
    }

    /// <summary>
    /// One edit per byte that changes. For Before 0x0102 and After 0x01F2, only byte 0 changes
    /// (0x02 to 0xF2), so there is one edit at UnitOffset + Offset. If the mask adds nothing, the
    /// array is empty, which Apply rejects.
    /// </summary>
    internal MemoryEdit[] Edits() => Enumerable.Range(0, 2)
        .Where(i => (((Plan.Before ^ Plan.After) >> (8 * i)) & 0xFF) != 0)
        .Select(i => new MemoryEdit(UnitOffset + (uint)(Plan.Offset + i), 1,
            (uint)((Plan.Before >> (8 * i)) & 0xFF),
            (uint)((Plan.After >> (8 * i)) & 0xFF), Identity, null, null, this))
        .ToArray();
}

internal static class SkillLearningWrites
{
    const ulong BaseRosterOffset = FftLayout.Roster;
    const int RecordSize = FftLayout.UnitSize;

    internal static bool TouchesLearned(MemoryEdit edit, FftLayout layout)
    {
        if (edit.Width <= 0) return false;
        // Checked arithmetic throws on overflow instead of wrapping round to a low address.
        ulong end = checked(edit.Offset + (uint)edit.Width);
        foreach (ulong roster in new[] { BaseRosterOffset }.Concat(FftLayout.RosterMirrors))
        {
            // Edits that fall wholly outside this copy's records skip the per-record scan.
            ulong activeEnd = (ulong)((long)roster + layout.RosterStride * layout.RosterCount);
            if (end <= roster || edit.Offset >= activeEnd) continue;
            for (int i = 0; i < layout.RosterCount; i++)
            {
                ulong learned = roster + (uint)(i * layout.RosterStride + FftLayout.LearnedSkills);
                // Half-open overlap test of the edit's range against the 66 bytes starting at byte
                // 50 of record i.
                if (edit.Offset < learned + 66 && end > learned)
                    return true;
            }
        }
        return false;
    }

    internal static IReadOnlyList<WriteResult> Apply(
        IMemorySource source, Action<ulong, byte[]> write, ulong moduleBase,
        IReadOnlyList<MemoryEdit> allEdits, FftLayout layout, long? generation)
    {
        var results = new List<WriteResult>();
        // Edits without an authorization are ignored and get no result from this method.
        foreach (var group in allEdits.Where(edit => edit.LearningHack is not null).GroupBy(edit => edit.LearningHack!))
        {
            var authorization = group.Key;
            var edits = group.ToArray();
            lock (authorization)
            {
                string? error = null;
                try
                {
                    var expected = authorization.Edits();
                    // Every rejection throws the same IOException. The catch below turns it into
                    // one error for the whole group, so nothing in the group is written.
                    if (!authorization.Active || generation != authorization.Generation || expected.Length == 0 ||
                        !edits.OrderBy(edit => edit.Offset).SequenceEqual(expected.OrderBy(edit => edit.Offset)) ||
                        authorization.UnitOffset < BaseRosterOffset ||
                        authorization.UnitOffset - BaseRosterOffset >=
                            (ulong)(layout.RosterCount * layout.RosterStride) ||
                        (authorization.UnitOffset - BaseRosterOffset) % (uint)layout.RosterStride != 0 ||
                        allEdits.Any(edit => new[] { BaseRosterOffset }.Concat(FftLayout.RosterMirrors)
                            .Any(roster =>
                            {
                                // Byte 7 of this unit in each roster copy. An edit anywhere in the
                                // batch, not only in this group, that covers it rejects the
                                // authorization.
                                ulong unitByte = roster + authorization.UnitOffset - BaseRosterOffset + FftLayout.SecondarySkill;
                                return edit.Width > 0 && edit.Offset <= unitByte && unitByte - edit.Offset < (uint)edit.Width;
                            })))
                        throw new IOException(Localizer.T("core.learn.invalid"));

                    // Tables are reloaded from live memory on every call; if they fail to load,
                    // the edits are rejected.
                    var tables = SkillTables.TryLoad(source, moduleBase) ??
                        throw new IOException(Localizer.T("core.learn.invalid"));
                    // Offsets are relative to the module; this record's distance from the base
                    // roster is reused to find the same unit in each mirror.
                    ulong unit = authorization.UnitOffset - BaseRosterOffset;
                    var rosters = new[] { BaseRosterOffset }.Concat(FftLayout.RosterMirrors).ToArray();
                    foreach (var roster in rosters)
                    {
                        byte[] record = source.ReadBytes(moduleBase + roster + unit, RecordSize);
                        if (SkillIdentity.Read(record) != authorization.Identity ||
                            !authorization.Plan.SameState(tables.ReadUnit(record)?.Learning))
                            throw new IOException(Localizer.T("core.learn.invalid"));
                    }

                    // Each edit is paired with each roster copy, so two edits and two mirrors give
                    // six single-byte writes.
                    var targets = edits.SelectMany(edit => rosters.Select(roster =>
                        (edit, address: moduleBase + roster + edit.Offset - BaseRosterOffset)))
                        .ToArray();
                    var writeErrors = new List<string>();
                    foreach (var target in targets)
                    {
                        // The first failed write stops further writes. The readback below still
                        // checks every target, so bytes left unwritten show up as mismatches.
                        try { write(target.address, new[] { (byte)target.edit.After }); }
                        catch (Exception ex) when (ex is IOException or Win32Exception) { writeErrors.Add(ex.Message); break; }
                    }
                    foreach (var target in targets)
                    {
                        try
                        {
                            if (source.ReadBytes(target.address, 1)[0] != target.edit.After)
                                writeErrors.Add(Localizer.F("core.error.readbackMismatch", target.address - moduleBase));
                        }
                        catch (Exception ex) when (ex is IOException or Win32Exception) { writeErrors.Add(ex.Message); }
                    }
                    // Bytes already written are not rolled back, so the error reports a partial
                    // result.
                    if (writeErrors.Count != 0)
                        error = Localizer.T("core.learn.partial") + " " + string.Join("; ", writeErrors);
                }
                catch (Exception ex) when (ex is IOException or Win32Exception) { error = ex.Message; }
                finally { authorization.Revoke(); }
                // Every edit in the group shares the same error; the warning is attached only when
                // there is no error.
                results.AddRange(edits.Select(edit => new WriteResult(edit, error,
                    error is null ? Localizer.T("core.learn.writeWarning") : null)));
            }
        }
        return results;
    }
}
