/*
 * Wraps one battle unit's record as five editable fields (HP, MP, Brave, Faith, CT) plus derived
 * labels for level, state, faction and job progress. The name comes from the text catalog, from a
 * single matching roster entry, or from the unit's side and job. Refresh swaps in a new
 * BattleUnit, updates the HP and MP bounds, rereads each field at its offset within the unit's
 * record, and announces the derived labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FftTrainer.Core;

/// <summary>
/// Editable picture of one unit that currently exists in battle memory.
/// </summary>
public sealed class BattleUnitViewModel : ObservableObject
{
    private readonly IReadOnlyList<UnitSnapshot> roster;
    private readonly GameTextCatalog text;

    public BattleUnit Unit { get; private set; }

    /// <summary>
    /// Level and experience are bytes 41 and 40 of the battle record.
    /// </summary>
    public string Level => Localizer.F("core.unit.levelShort", Unit.Data[41]);
    /// <summary>
    /// A countdown of 255 shows a downed unit without a count.
    /// </summary>
    public string State => Unit.IsDown
        ? (Unit.DeathCountdown != 255
            ? Localizer.F("core.battle.downCountdown", Unit.DeathCountdown)
            : Localizer.T("core.battle.downNoCountdown"))
        : "";
    public bool CanChangeHp => !Unit.IsDown && Unit.Hp != 0;
    public string Experience => Localizer.F("core.unit.expShort", Unit.Data[40]);
    public string FactionLabel => BattleRules.IsTarget(Unit)
        ? "TARGET"
        : Unit.Side switch
        {
            BattleSide.Enemy => "ENEMY",
            BattleSide.Guest => "GUEST",
            _ => "",
        };
    public string JobLevel => Unit.JobLevel is >= 1 and <= 8 ? $"{Unit.JobLevel}" : "—";
    /// <summary>
    /// Level 8 shows MAX. Levels 1–7 with a known total JP show the JP left to the next level, and
    /// anything else shows a dash.
    /// </summary>
    public string JobNext => Unit.JobLevel is 8 ? "MAX"
        : Unit.JobLevel is >= 1 and < 8 && Unit.TotalJp is { } jp ? $"{JobProgress.ToNextLevel((int)jp)}" : "—";
    public bool HasKnownJob => Unit.JobIndex >= 0;
    public string JobProgressText => HasKnownJob
        ? Localizer.F("core.battle.jobProgress", JobLevel, JobNext, JobJp)
        : Localizer.T("core.battle.uniqueJob");
    public string JobJp => Unit.CurrentJp?.ToString() ?? "—";

    public string Name { get; private set; } = "";
    public string Job { get; private set; } = "";
    public PortraitIdentity Portrait { get; }
    public void RefreshPortrait() => Notify(nameof(Portrait));

    public EditableField Ct { get; }
    public string CtLabel => Unit.Ct >= 100 ? Localizer.T("core.battle.ready") : "";
    public string CtTip => Localizer.F("core.battle.ctTip", Unit.Ct);
    public uint MaxHp => Unit.MaxHp;
    public uint MaxMp => Unit.MaxMp;
    public EditableField Hp { get; }
    public EditableField Mp { get; }
    public EditableField Brave { get; }
    public EditableField Faith { get; }

    public IEnumerable<EditableField> Fields => [Hp, Mp, Brave, Faith, Ct];

    public BattleUnitViewModel(BattleUnit unit, IReadOnlyList<UnitSnapshot> roster, GameTextCatalog text)
    {
        Unit = unit;
        this.roster = roster;
        this.text = text;
        RefreshNames();
        Portrait = new(unit.Data[0], unit.Data[3],
            UnitViewModel.PortraitGender(unit.Gender));

        // Each field is addressed from the unit's record offset and tagged with its battle
        // identity. The label drops the " · " separator, so a name "A · B" reads "A B" followed by
        // the field name.
        EditableField M(string labelKey, int offset, int width, uint max, uint min = 0)
        {
            uint current = unit.Read(offset, width);
            return new("", "Battle", unit.Offset + (ulong)offset, width, min,
                max, current, false)
            {
                BattleIdentity = unit.Identity,
                LabelSource = () => Name.Replace(" · ", " ") + " " + Localizer.T(labelKey)
            };
        }

        // A living unit's HP may range from 1 to max HP. A downed unit, or one at 0 HP, has both
        // bounds pinned to its current HP (0 gives 0..0), so HP cannot be edited.
        bool active = !unit.IsDown && unit.Hp != 0;
        Hp = M("core.battle.field.hp", 48, 2, active ? unit.MaxHp : unit.Hp, active ? 1u : unit.Hp);
        Mp = M("core.battle.field.mp", 52, 2, unit.MaxMp);
        Brave = M("core.battle.field.brave", 42, 1, 100);
        Faith = M("core.battle.field.faith", 44, 1, 100);
        Ct = M("core.battle.field.ct", 65, 1, 100);
        // CT is shown up to the ready mark of 100.
        Ct.DisplayMaximum = 100;
    }

    private void RefreshNames()
    {
        var unit = Unit;
        Job = text.JobName(unit.Data[3]);
        // Only a single roster entry whose identity bytes match this unit lends it a name.
        var matches = roster.Where(item =>
            item.Data[FftLayout.Character] == unit.Data[0]
            && item.Data[FftLayout.Level] == unit.Data[41]
            && item.Data[FftLayout.Brave] == unit.Data[43]
            && item.Data[FftLayout.Faith] == unit.Data[45]).ToArray();
        // Only player units borrow a roster name, and only when exactly one entry matches roster
        // bytes 29–31 against battle bytes 41, 43 and 45. Otherwise the name falls back to the job
        // alone for guests, or to the side plus the job for everyone else.
        var owner = unit.Side == BattleSide.Player && matches.Length == 1 ? matches[0] : null;
        var fallback = Localizer.T(unit.Side == BattleSide.Player ? "core.side.player"
            : unit.Side == BattleSide.Guest ? "core.side.guest" : "core.side.enemy");
        Name = text.KnownUnitName(unit.NameId)
            ?? (owner != null ? text.UnitName((int)Values.Bits(owner.Data.AsSpan(FftLayout.NameId), ValueTypeCode.U16))
            : unit.Side == BattleSide.Guest ? Job
            : fallback + " · " + Job);
    }

    public void RefreshLanguage()
    {
        RefreshNames();
        // An empty property name tells listeners that every property changed, which covers all
        // derived labels after the names are rebuilt.
        Notify(string.Empty);
        foreach (var field in Fields)
            field.RefreshText();
    }

    public void Refresh(BattleUnit unit)
    {
        Unit = unit;
        Notify(nameof(FactionLabel));
        Notify(nameof(JobLevel));
        Notify(nameof(JobNext));
        Notify(nameof(JobJp));
        Notify(nameof(JobProgressText));
        Notify(nameof(Level));
        Notify(nameof(Experience));
        Notify(nameof(CtLabel));
        Notify(nameof(CtTip));
        bool active = !unit.IsDown && unit.Hp != 0;
        // Bounds are updated before the fields reread their values, using the same active-unit
        // rule as the constructor.
        Hp.SetMaximum(active ? unit.MaxHp : unit.Hp, active ? 1u : unit.Hp);
        Mp.SetMaximum(unit.MaxMp);
        foreach (var field in Fields)
            field.Refresh(unit.Read((int)(field.Offset - unit.Offset), field.Width));
        Notify(nameof(Ct));
        Notify(nameof(MaxHp));
        Notify(nameof(MaxMp));
        Notify(nameof(State));
        Notify(nameof(CanChangeHp));
    }
}
