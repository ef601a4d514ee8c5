/*
 * Provides change notification, a delegate-backed command and view models that hold pending memory
 * edits. EditableField keeps three values: Original as the baseline, Value as the pending user
 * value, and latest as the most recent read. It is dirty while Value differs from Original, and
 * ToEdit packages that pair with its identity and authorization data. JobViewModel groups a job's
 * JP, its total and a level byte shared with one neighbour, in which the job owns one nibble, and
 * grants JP through JobProgress. StatViewModel converts between a raw stat field and its displayed
 * number through the unit's stat rules.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace FftTrainer.Core;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name when none is passed.
    /// </summary>
    protected void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}

public sealed class RelayCommand(Action action, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// With no predicate, the command is always executable.
    /// </summary>
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;
    /// <summary>
    /// Execute rechecks the predicate, so a control that missed a CanExecuteChanged still cannot
    /// run a disabled action.
    /// </summary>
    public void Execute(object? parameter) { if (CanExecute(parameter)) action(); }
    /// <summary>
    /// Controls re-query CanExecute only when this is called; nothing raises the event
    /// automatically.
    /// </summary>
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class EditableField : ObservableObject
{
    private uint original;
    private uint value;
    /// <summary>
    /// The most recent read from memory, which Revert and Accept use. Refresh updates it even while
    /// the field is dirty.
    /// </summary>
    private uint latest;
    private string? error;
    private string label;
    public Func<string>? LabelSource { get; set; }
    /// <summary>
    /// A label source overrides the stored label, so setting Label has no visible effect while a
    /// source is set.
    /// </summary>
    public string Label { get => LabelSource?.Invoke() ?? label; set => label = value; }
    public string Key { get; }
    public ulong Offset { get; }
    public int Width { get; }
    public uint Minimum { get; private set; }
    public uint Maximum { get; private set; }
    public bool IsEditing { get; set; }
    public bool GroupDigits { get; }
    public RelayCommand Decrease { get; }
    public RelayCommand Increase { get; }
    public RelayCommand Maximize { get; }
    public uint Original => original;
    public bool IsDirty => value != original;
    /// <summary>
    /// Learn fields and fields holding a secondary authorization are always flagged. Brave below 10
    /// and Faith above 94 are flagged by their value.
    /// </summary>
    public bool IsDanger => Key == "Learn" || SecondaryHack != null || (Key == "Brave" && this.value < 10) || (Key == "Faith" && this.value > 94);
    public string DangerNote => Localizer.T(Key == "Learn" ? "core.learn.warning" : SecondaryHack != null ? "core.skill.hackWarning" : Key == "Brave" ? "core.field.braveDanger" : "core.field.faithDanger");
    public string? Error { get => error; set { error = value; Notify(); Notify(nameof(HasError)); } }
    public bool HasError => Error != null;
    public BattleIdentity? BattleIdentity { get; set; }
    public SkillIdentity? SkillIdentity { get; set; }
    public SecondarySkillAuthorization? SecondaryHack { get; private set; }
    public SkillLearningAuthorization? LearningHack { get; private set; }
    /// <summary>
    /// Replacing an authorization revokes the previous one. Assigning the same one does nothing.
    /// </summary>
    internal void SetLearningHack(SkillLearningAuthorization? authorization) { if (LearningHack == authorization) return; LearningHack?.Revoke(); LearningHack = authorization; Notify(nameof(LearningHack)); Notify(nameof(IsDanger)); Notify(nameof(DangerNote)); RefreshDescription(); }
    internal void SetSecondaryHack(SecondarySkillAuthorization? authorization) { if (SecondaryHack == authorization) return; SecondaryHack?.Revoke(); SecondaryHack = authorization; Notify(nameof(SecondaryHack)); Notify(nameof(IsDanger)); Notify(nameof(DangerNote)); RefreshDescription(); }
    public Func<string>? ChangeDescription { get; set; }
    public void RefreshDescription() => Notify(nameof(ChangeText));
    public void RefreshText() { Notify(nameof(Label)); Notify(nameof(DangerNote)); Notify(nameof(ChangeText)); }
    public string ChangeText => ChangeDescription?.Invoke() ?? $"{Label}  {original:N0} → {value:N0}";

    public uint Value
    {
        get => value;
        set
        {
            // Using min(Minimum, Maximum) as the lower bound keeps Math.Clamp from throwing after
            // SetMaximum drops Maximum below Minimum; for example, Minimum 10, Maximum 5 and input
            // 3 give 5.
            var clamped = Math.Clamp(value, Math.Min(Minimum, Maximum), Maximum);
            if (this.value == clamped) return;
            this.value = clamped;
            // A successful change clears any previous validation error.
            Error = null;
            Changed();
        }
    }

    public string Text
    {
        // Display is capped at DisplayMaximum without changing Value. N0 adds group separators.
        get => Math.Min(value, DisplayMaximum).ToString(GroupDigits ? "N0" : "0", System.Globalization.CultureInfo.InvariantCulture);
        // Commas are stripped before parsing, and unparsable text is ignored. Text equal to what
        // is displayed does not set Value, so with Value 1200 and DisplayMaximum 999, re-entering
        // "999" leaves 1200 intact.
        set { if (uint.TryParse(value.Replace(",", ""), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed) && parsed != Math.Min(this.value, DisplayMaximum)) Value = parsed; }
    }

    public uint DisplayMaximum { get; set; } = uint.MaxValue;

    public EditableField(string label, string key, ulong offset, int width, uint min, uint max, uint initial, bool isMoney = false)
    {
        this.label = label; Key = key; Offset = offset; Width = width;
        Minimum = min; Maximum = max; original = value = latest = initial; GroupDigits = isMoney;
        // Both steps stop at the bounds; the explicit check also keeps the uint from wrapping
        // below zero.
        Decrease = new(() => Value = value > Minimum ? value - 1 : Minimum);
        Increase = new(() => Value = value < Maximum ? value + 1 : Maximum);
        Maximize = new(() => Value = Maximum);
    }

    private void Changed()
    {
        Notify(nameof(Value)); Notify(nameof(Text)); Notify(nameof(Original));
        Notify(nameof(IsDirty)); Notify(nameof(IsDanger)); Notify(nameof(ChangeText));
    }

    public void Refresh(uint current)
    {
        latest = current;
        // A new read replaces Original and Value only when the field is clean and not being
        // edited. Otherwise only latest moves, so pending user edits survive memory refreshes.
        if (IsDirty || IsEditing || value == current) return;
        original = value = current;
        Changed();
    }

    /// <summary>
    /// Revert restores the latest read rather than the old baseline, and Accept makes the pending
    /// value the new baseline. Both detach and revoke any attached authorizations.
    /// </summary>
    public void Revert() { SetSecondaryHack(null); SetLearningHack(null); original = value = latest; Error = null; Changed(); }
    public void Accept() { SetSecondaryHack(null); SetLearningHack(null); original = latest = value; Error = null; Changed(); }

    public void SetMaximum(uint maximum, uint? minimum = null)
    {
        Maximum = maximum;
        Minimum = minimum ?? Minimum;
        Notify(nameof(Maximum));
        // Only a dirty value is pulled down to the new maximum. A clean value above it stays as
        // read.
        if (IsDirty && value > maximum) Value = maximum;
    }

    public MemoryEdit ToEdit() => new(Offset, Width, original, value, SkillIdentity, BattleIdentity, SecondaryHack, LearningHack);
}

public sealed class JobViewModel : ObservableObject
{
    private readonly int index;
    /// <summary>
    /// Total JP granted since the job was last clean. Jp's description shows it, and it returns to
    /// zero when the job is no longer dirty.
    /// </summary>
    private int granted;
    private readonly Func<string> name;
    private SkillJob? skills;
    public string Name => name();
    public EditableField Jp { get; }
    public EditableField Total { get; }
    public EditableField LevelByte { get; }
    public string LearnedText => skills == null ? Localizer.T("core.job.learnedUnknown") : Localizer.F("core.job.learned", skills.Learned.Length, skills.Abilities.Length);

    public void RefreshSkills(SkillJob? skills)
    {
        this.skills = skills;
        Notify(nameof(LearnedText));
    }

    public void RefreshLanguage()
    {
        Notify(nameof(Name)); Notify(nameof(LearnedText));
        foreach (var field in new[] { Jp, Total, LevelByte }) field.RefreshText();
        Jp.RefreshDescription();
    }
    public bool HasGrant => granted > 0;
    public bool IsCurrent { get; private set; }
    /// <summary>
    /// Only this job's nibble of the shared level byte counts: even indices use the high nibble and
    /// odd ones the low nibble. This way, a neighbour's level change does not make this job dirty.
    /// </summary>
    public bool IsDirty => Jp.IsDirty || Total.IsDirty || ((LevelByte.Value ^ LevelByte.Original) & (0xF << ((1 - index % 2) * 4))) != 0;
    /// <summary>
    /// The higher of the level derived from total JP and the stored nibble; for example, index 3
    /// with level byte 0x25 reads nibble 5.
    /// </summary>
    public int Level => Math.Max(JobProgress.Level((int)Total.Value), (int)((LevelByte.Value >>> ((1 - index % 2) * 4)) & 0xF));
    public int Next => JobProgress.ToNextLevel((int)Total.Value);
    public IReadOnlyList<bool> Diamonds => Enumerable.Range(1, 8).Select(level => level <= Level).ToArray();
    public RelayCommand Add100 { get; }
    public RelayCommand Add500 { get; }
    public RelayCommand LevelUp { get; }
    public RelayCommand Level8 { get; }
    public bool IsAvailable { get; private set; } = true;

    public JobViewModel(Func<string> name, int index, EditableField jp, EditableField total, EditableField levelByte)
    {
        this.name = name; this.index = index;
        Jp = jp;
        Total = total;
        LevelByte = levelByte;
        // The last three characters of the label are dropped before the granted amount is
        // appended.
        Jp.ChangeDescription = () => Jp.Label[..^3] + $" +{granted} JP";
        Add100 = new(() => Grant(100), () => IsAvailable);
        Add500 = new(() => Grant(500), () => IsAvailable);
        LevelUp = new(() => Grant(Next), () => IsAvailable);
        // Grants what brings total JP up to 3000, or zero once it is there, which Grant ignores.
        Level8 = new(() => Grant(Math.Max(0, 3000 - (int)Total.Value)), () => IsAvailable);
        foreach (var field in new[] { Jp, Total, LevelByte })
            field.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IsDirty)) { if (!IsDirty) granted = 0; Refresh(IsCurrent); } };
    }

    public void Grant(int amount)
    {
        // Ignored for unavailable or hidden jobs and for amounts that are not positive.
        if (!IsAvailable || GameData.IsJobHidden(index) || amount <= 0) return;
        var (jp, total, level) = JobProgress.Grant(Jp.Value, Total.Value, (byte)LevelByte.Value, index, amount);
        // When JobProgress changes nothing, the tally stays as it was.
        if (jp == Jp.Value && total == Total.Value && level == LevelByte.Value) return;
        // checked makes an overflowing tally throw instead of wrapping.
        granted = checked(granted + amount);
        Jp.Value = jp;
        Total.Value = total;
        LevelByte.Value = level;
        // Refreshed after all three values are set, because the description reads the updated
        // tally.
        Jp.RefreshDescription();
    }

    public void RefreshAvailability(UnitGender gender)
    {
        IsAvailable = GameData.IsJobAvailable(index, gender);
        Notify(nameof(IsAvailable));
        Add100.Refresh(); Add500.Refresh(); LevelUp.Refresh(); Level8.Refresh();
    }

    public void Refresh(bool isCurrent)
    {
        IsCurrent = isCurrent;
        Notify(nameof(IsCurrent)); Notify(nameof(IsDirty)); Notify(nameof(Level));
        Notify(nameof(Next)); Notify(nameof(Diamonds)); Notify(nameof(HasGrant));
        Jp.RefreshDescription();
    }
}

public sealed class StatViewModel : ObservableObject
{
    private readonly UnitViewModel unit;
    private readonly string nameKey;
    public int Index { get; }
    public string Name => Localizer.T(nameKey);
    public EditableField Raw { get; }
    /// <summary>
    /// Without stat rules, the stat can be neither displayed nor edited.
    /// </summary>
    public bool Available => unit.StatRules != null;
    public bool IsPreview => Raw.IsDirty || unit.Level.IsDirty;
    public string? Error => Raw.Error;
    public bool HasError => Raw.HasError;

    private int? Display(uint raw)
    {
        var rules = unit.StatRules;
        return rules == null ? null : UnitStats.Display(raw, rules.Multipliers[Index], rules.Bonuses[Index], UnitStats.Cap(Index));
    }

    public string Text
    {
        get => Display(Raw.Value)?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—";
        set
        {
            if (!Available) return;
            // Accepts 1–999 for the first two stats and 1–99 for the rest. Invalid input sets
            // Error and leaves the raw value untouched.
            if (!int.TryParse(value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var next) ||
                next < 1 || next > (Index < 2 ? 999 : 99))
            { Raw.Error = Localizer.F("core.stat.rangeError", Name, Index < 2 ? 999 : 99); return; }
            var rules = unit.StatRules!;
            // TryInverse gets the current raw value along with the target. When no raw value
            // displays as the requested number, the error names that number.
            if (!UnitStats.TryInverse(next, Raw.Value, rules.Multipliers[Index], rules.Bonuses[Index], UnitStats.Cap(Index), out var raw)) { Raw.Error = Localizer.F("core.stat.unreachable", Name, next); return; }
            // Text is notified explicitly because setting Value raises nothing when the inverse
            // equals the current raw value.
            Raw.Error = null; Raw.Value = raw; Notify(nameof(Text));
        }
    }

    public StatViewModel(UnitViewModel unit, int index, string nameKey, EditableField raw)
    {
        this.unit = unit; Index = index; this.nameKey = nameKey; Raw = raw;
        // Compares the displayed form of Original with the current displayed Text.
        Raw.ChangeDescription = () => $"{unit.Name} {Name} {Display(Raw.Original)?.ToString() ?? "—"} → {Text}";
        Raw.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(EditableField.Value) or nameof(EditableField.Error)) Refresh(); };
    }

    public void Refresh()
    {
        // Text is not re-raised while the user is typing into an available stat, so the binding
        // does not overwrite the input.
        if (!Raw.IsEditing || !Available) Notify(nameof(Text));
        Notify(nameof(Available)); Notify(nameof(IsPreview)); Notify(nameof(Error)); Notify(nameof(HasError));
        Raw.RefreshDescription();
    }

    public void RefreshLanguage()
    {
        Notify(nameof(Name));
        Raw.RefreshText();
    }
}
