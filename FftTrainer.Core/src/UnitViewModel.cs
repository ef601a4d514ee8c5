/*
 * Turns one roster snapshot into editable fields tied to the unit's memory addresses, plus derived
 * text for identity, jobs, skills, stats and equipment. The constructor builds every field once
 * through a local helper that places it at the slot's roster address and seeds it from the
 * snapshot, then calls Refresh. Later snapshots go through Refresh, which updates values in place
 * but keeps pending job and level edits. Level changes drive the stat and command refreshes, and
 * each field's dirty change is forwarded as IsDirty. The last snapshot and layout are kept so
 * RefreshLanguage can rebuild localized text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FftTrainer.Core;

/// <summary>
/// Editable picture of one roster unit. Its statistics are recomputed from the raw fields.
/// </summary>
public sealed class UnitViewModel : ObservableObject
{
    private const ulong RosterBase = FftLayout.Roster;

    private readonly GameTextCatalog text;
    private UnitSnapshot? last;
    private FftLayout? lastLayout;

    /// <summary>
    /// Returns a deferred lookup so a label is translated each time it is read, which lets
    /// RefreshText pick up a language switch.
    /// </summary>
    internal static Func<string> Key(string key) => () => Localizer.T(key);

    /// Secondary, Reaction, Support, Movement — the four selectable slots.
    public IReadOnlyList<SkillSlotViewModel> SkillSlots { get; }

    public SkillLearningViewModel Learning { get; }

    /// <summary>Resets every skill hack on this unit.</summary>
    public void ResetSkillHacks()
    {
        foreach (var slot in SkillSlots)
            slot.ResetSecondaryHack();

        Learning.Reset();
    }

    public UnitStatRules? StatRules { get; private set; }

    /// Max HP, max MP, Speed, PA and MA as raw rows.
    public IReadOnlyList<StatViewModel> Stats { get; }

    /// <summary>
    /// Reorders the five stat rows for display as HP, MP, PA, MA, then Speed, while Stats itself
    /// stays in byte order.
    /// </summary>
    public IEnumerable<StatViewModel> DisplayStats =>
        [Stats[0], Stats[1], Stats[3], Stats[4], Stats[2]];

    public string Move => StatRules?.Move.ToString() ?? "—";
    public string Jump => StatRules?.Jump.ToString() ?? "—";

    public RelayCommand Gain1 { get; }
    public RelayCommand Gain5 { get; }
    public RelayCommand Gain99 { get; }

    public int Slot { get; }
    public bool IsProtagonist { get; private set; }

    public string Initial => Name[..1];
    public string Number => $"No.{Slot + 1:00}" + (IsProtagonist ? Localizer.T("core.unit.protagonistSuffix") : "");

    /// Primary skill group name and id.
    public string PrimarySkill { get; private set; } = "—";

    public string Name { get; private set; } = "";
    public string Gender { get; private set; } = "";
    public string Job { get; private set; } = "";
    public PortraitIdentity Portrait { get; private set; } = new(0, 0, "unknown");
    public IReadOnlyList<EquipmentViewModel> Equipment { get; private set; } = [];

    public EditableField Level { get; }
    public EditableField Experience { get; }
    public EditableField Brave { get; }
    public EditableField Faith { get; }

    public IReadOnlyList<JobViewModel> Jobs { get; }
    /// <summary>
    /// Gathers the editable fields for dirty tracking, refreshing and subscription. Distinct is
    /// needed because two jobs share one job-level byte, so jobs 4 and 5 both use levels[2] at
    /// offset 118. Without it, that field would be refreshed and subscribed twice when both jobs
    /// are shown.
    /// </summary>
    public IEnumerable<EditableField> Fields => [
        Level, Experience, Brave, Faith,
        .. SkillSlots.Select(slot => slot.Field),
        .. Learning.Fields,
        .. Stats.Select(stat => stat.Raw),
        .. Jobs.SelectMany(job => new[] { job.Jp, job.Total, job.LevelByte }).Distinct()
    ];
    public bool IsDirty => Fields.Any(item => item.IsDirty);

    internal void RefreshDirty() => Notify(nameof(IsDirty));

    public RelayCommand AddAll500 { get; }
    public RelayCommand AllLevel8 { get; }

    public UnitViewModel(UnitSnapshot snapshot, FftLayout layout, GameTextCatalog? text = null)
    {
        this.text = text ?? new();
        StatRules = snapshot.Stats;
        Slot = snapshot.Slot;
        RefreshIdentity(snapshot.Data);

        // Start of this unit's record. With a stride of S, slot 2 starts at RosterBase + 2·S, and
        // each field's address is this start plus its record offset.
        ulong start = RosterBase + (ulong)(Slot * layout.RosterStride);
        // Each label is prefixed with the current Name when it is read, so a rename only needs
        // RefreshText and not new fields.
        EditableField M(Func<string> label, string key, int offset, int width, uint min, uint max)
            => new("", key, start + (ulong)offset, width, min, max,
                Read(snapshot.Data, offset, width), isMoney: false)
                { LabelSource = () => $"{Name} {label()}" };

        Level = M(Key("core.unit.level"), "Level", FftLayout.Level, 1, 1, 99);
        Experience = M(Key("core.unit.experience"), "Experience", FftLayout.Experience, 1, 0, 99);
        Brave = M(Key("core.unit.brave"), "Brave", FftLayout.Brave, 1, 0, 100);
        Faith = M(Key("core.unit.faith"), "Faith", FftLayout.Faith, 1, 0, 100);
        var slots = new[] { "core.skill.secondary", "core.skill.reaction", "core.skill.support", "core.skill.movement" };
        // Builds one field per SkillSlot value and indexes the key array by the enum's integer, so
        // those values must stay within 0–3. The secondary slot is one byte (0–255), and the other
        // three are two bytes (0–65535).
        SkillSlots = Enum.GetValues<SkillSlot>()
            .Select(slot => new SkillSlotViewModel(
                slot,
                slots[(int)slot],
                M(Key(slots[(int)slot]), "Skill", UnitSkillRules.Offset(slot),
                    slot == SkillSlot.Secondary ? 1 : 2,
                    0, (uint)(slot == SkillSlot.Secondary ? 255 : 65535)),
                this.text))
            .ToArray();

        Learning = new(this, this.text);

        var statNames = new[] { "core.stat.maxHp", "core.stat.maxMp", "core.stat.speed", "core.stat.pa", "core.stat.ma" };
        // Row i reads three bytes at 32 + 3·i: Max HP at 32, Max MP at 35, Speed at 38, PA at 41
        // and MA at 44. Each is capped at the 24-bit maximum of 16,777,215.
        Stats = statNames.Select((name, i) => new StatViewModel(
            this, i, name, M(Key(name), "RawStat", FftLayout.RawStats + i * 3, 3, 0, UnitStats.RawMaximum)))
            .ToArray();

        // The growth buttons are enabled only while growth rules exist and the level is below 99.
        // RefreshStats re-evaluates this after every level change.
        Gain1 = new(() => Grow(1), () => StatRules != null && Level.Value < 99);
        Gain5 = new(() => Grow(5), () => StatRules != null && Level.Value < 99);
        Gain99 = new(() => Grow(99), () => StatRules != null && Level.Value < 99);
        Level.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(EditableField.Value)) RefreshStats(); };

        // Each of the eleven job-level bytes from offset 116 serves two jobs, so job i uses
        // levels[i / 2].
        var levels = Enumerable.Range(0, 11).Select(i => M(Key("core.unit.jobLevels"), "JobLevels", FftLayout.JobLevels + i, 1, 0, 255)).ToArray();
        // Hidden indices among the 22 are skipped. Job i takes its name from text entry 74 + i,
        // its JP from two bytes at 128 + 2·i and its J-EXP from 174 + 2·i, both capped at 9999.
        // For job 3 those offsets are 134 and 180.
        Jobs = Enumerable.Range(0, FftLayout.JobCount)
            .Where(i => !GameData.IsJobHidden(i))
            .Select(i => new JobViewModel(
                () => this.text.JobName(74 + i),
                i,
                M(() => this.text.JobName(74 + i) + " JP", "Jp", FftLayout.CurrentJp + i * 2, 2, 0, 9999),
                M(() => this.text.JobName(74 + i) + " J-EXP", "TotalJp", FftLayout.TotalJp + i * 2, 2, 0, 9999),
                levels[i / 2]))
            .ToArray();
        // Subscribed once, after every field exists, so any field's dirty change raises IsDirty on
        // the unit.
        foreach (var field in Fields)
            field.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(EditableField.IsDirty)) Notify(nameof(IsDirty)); };

        AddAll500 = new(() => { foreach (var job in Jobs) job.Add500.Execute(null); });
        AllLevel8 = new(() => { foreach (var job in Jobs) job.Level8.Execute(null); });

        Refresh(snapshot, layout);
    }

    /// <summary>Apply level-ups to this unit, growing every raw stat with the unit's growth rule.</summary>
    public void Grow(int levels)
    {
        if (StatRules == null || Level.Value >= 99)
            return; // a level-99 unit's stats no longer move

        // Clamps the target to 99. From level 97, Grow(5) passes a span of 97 to 99 to
        // UnitStats.Grow along with the current raw stats.
        int target = Math.Min(99, (int)Level.Value + levels);
        uint[] grown = UnitStats.Grow(Stats.Select(s => s.Raw.Value).ToArray(),
            (int)Level.Value, target, StatRules.Growth);

        // Raw stats are written before Level, so the RefreshStats run that the Level change
        // triggers sees the grown values.
        for (int i = 0; i < Stats.Count; i++)
            Stats[i].Raw.Value = grown[i];
        Level.Value = (uint)target; // last, so derived values are computed exactly once
    }

    private void RefreshStats()
    {
        foreach (var stat in Stats) stat.Refresh();
        Notify(nameof(Move));
        Notify(nameof(Jump));
        Gain1.Refresh();
        Gain5.Refresh();
        Gain99.Refresh();
    }

    public void RefreshPortrait() => Notify(nameof(Portrait));

    internal static string PortraitGender(UnitGender gender) => gender switch
    {
        UnitGender.Female => "female",
        UnitGender.Monster => "monster",
        _ => "male",
    };

    /// <summary>
    /// Width picks the integer type: one byte is U8, three bytes are U24, and any other width is
    /// U16.
    /// </summary>
    private static uint Read(byte[] data, int offset, int width)
        => (uint)Values.Bits(data.AsSpan(offset), width == 3 ? ValueTypeCode.U24 : width == 1 ? ValueTypeCode.U8 : ValueTypeCode.U16);

    private void RefreshIdentity(byte[] data)
    {
        // The name id is the two bytes at offset 560, and byte 0 equal to 1 marks the protagonist.
        // Byte 2 feeds both the portrait identity and the job name.
        Name = text.UnitName((int)Read(data, FftLayout.NameId, 2));
        IsProtagonist = data[FftLayout.Character] == 1;
        var gender = GameData.Gender(data[FftLayout.GenderFlags], data[FftLayout.Character]);
        Gender = Localizer.T(gender switch
        {
            UnitGender.Female => "core.gender.female",
            UnitGender.Monster => "core.gender.monster",
            _ => "core.gender.male",
        });
        var identity = new PortraitIdentity(
            data[FftLayout.Character],
            data[FftLayout.Job],
            PortraitGender(gender));
        // Portrait is replaced and announced only when the identity differs, so an unchanged unit
        // raises no Portrait change.
        if (Portrait != identity)
        {
            Portrait = identity;
            Notify(nameof(Portrait));
        }
        Job = text.JobName(data[FftLayout.Job]);
        Notify(nameof(Name));
        Notify(nameof(Initial));
        Notify(nameof(Number));
        Notify(nameof(IsProtagonist));
        Notify(nameof(Gender));
        Notify(nameof(Job));
    }

    public void RefreshLanguage()
    {
        // Re-running Refresh with the stored snapshot rebuilds the localized name, gender, job,
        // skill and equipment text without new data.
        if (last != null && lastLayout != null)
            Refresh(last, lastLayout);

        foreach (var job in Jobs)
            job.RefreshLanguage();

        foreach (var stat in Stats)
            stat.RefreshLanguage();

        foreach (var slot in SkillSlots)
            slot.RefreshLanguage();

        foreach (var field in new[] { Level, Experience, Brave, Faith })
            field.RefreshText();

        Notify(nameof(Number));
    }

    public void Refresh(UnitSnapshot snapshot, FftLayout layout)
    {
        last = snapshot;
        lastLayout = layout;
        var oldName = Name;
        StatRules = snapshot.Stats;
        RefreshIdentity(snapshot.Data);
        // Field labels embed the unit name, so they are rebuilt only when the name actually
        // changed.
        if (oldName != Name)
            foreach (var field in Fields)
                field.RefreshText();
        ulong start = RosterBase + (ulong)(Slot * layout.RosterStride);

        // Fields of a job with pending edits are kept as typed instead of being
        // overwritten from the snapshot.
        var editing = Jobs.Where(job => job.IsDirty)
            .SelectMany(job => new[] { job.Jp, job.Total, job.LevelByte })
            .ToHashSet();
        if (Level.IsDirty && StatRules != null)
            // A pending level edit also keeps the raw stats it grew.
            editing.UnionWith(Stats.Select(stat => stat.Raw));

        // IsEditing is forced on while each held field refreshes and is then restored, so the
        // field's own editing flag is unchanged afterwards. The read offset is the field's address
        // minus the record start, so Level at start + 29 reads byte 29 of the snapshot.
        foreach (var field in Fields)
        {
            bool wasEditing = field.IsEditing;
            field.IsEditing |= editing.Contains(field);
            field.Refresh(Read(snapshot.Data, (int)(field.Offset - start), field.Width));
            field.IsEditing = wasEditing;
        }

        for (int i = 0; i < Jobs.Count; i++)
        {
            var job = Jobs[i];
            job.RefreshSkills(snapshot.Skills?.Jobs.FirstOrDefault(item => item.Index == i));
            Jobs[i].RefreshAvailability(GameData.Gender(snapshot.Data[FftLayout.GenderFlags], snapshot.Data[FftLayout.Character]));
            Jobs[i].Refresh(i == GameData.JobIndex(snapshot.Data[FftLayout.Job]));
        }

        var skillTable = snapshot.Skills;
        PrimarySkill = skillTable is null ? Localizer.T("core.unit.skillTableFailed") : $"{text.SkillGroupName(skillTable.Primary)}  · #{skillTable.Primary}";
        Notify(nameof(PrimarySkill));

        foreach (var slot in SkillSlots)
            slot.Refresh(snapshot.Skills, snapshot.Data);

        Learning.Refresh(snapshot.Data, snapshot.Skills?.Learning);

        var names = new[] { "head", "body", "accessory", "rightWeapon", "rightShield", "leftWeapon", "leftShield" };
        // Seven two-byte slots start at offset 14, so leftWeapon (i = 5) reads offset 24. Item 255
        // shows as empty with no category, and the hex id always has at least two digits.
        Equipment = names
            .Select((name, i) =>
            {
                uint item = Read(snapshot.Data, FftLayout.Equipment + i * 2, 2);
                return new EquipmentViewModel(
                    Localizer.T("core.equip." + name),
                    item == 255
                        ? Localizer.T("core.equip.empty")
                        : this.text.ItemName((int)item),
                    $"0x{item:X2}",
                    item == 255
                        ? ""
                        : this.text.ItemCategory((int)item));
            })
            .ToArray();
        Notify(nameof(Equipment));

        // Runs last so the derived rows and command states use the values just read.
        RefreshStats();
    }
}
