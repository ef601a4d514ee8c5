/*
 * Supplies the view-model building blocks for raw game values: property-change notification, a
 * command that can be disabled, an editable memory field, and the view of one job's progress. An
 * EditableField keeps three numbers: the baseline it was read as, the staged value the user
 * changes, and the latest value from the poll. Polls refresh the field only while it is clean and
 * unfocused. Accept or Revert resets the baseline, and ToEdit turns the pair into a MemoryEdit.
 * JobViewModel binds three such fields together, sends JP grants through JobProgress and keeps a
 * running total of what was granted for the change text.
 */
using System.Text.Json;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections;
using System.ComponentModel;
using System.Windows.Input;
namespace FftTrainer.Core;


/// <summary>Raises PropertyChanged notifications for bound properties.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a setter can call Notify() with no
    /// argument.
    /// </summary>
    protected void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>UI command with disabled-state support.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action action;
    private readonly Func<bool>? canExecute;

    public RelayCommand(Action action, Func<bool>? canExecute = null)
    {
        this.action = action;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// With no predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;
    /// <summary>
    /// The predicate is checked again here, so a button that is still enabled after the state
    /// changed does nothing.
    /// </summary>
    public void Execute(object? parameter) { if (CanExecute(parameter)) action(); }
    /// <summary>
    /// Nothing raises CanExecuteChanged by itself; owners must call Refresh whenever their
    /// predicate's inputs change.
    /// </summary>
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class EditableField : ObservableObject
{
    private uint original;
    private uint value;
    private uint latest;
    private string? error;
    private string? label;

    public Func<string>? LabelSource { get; set; }
    /// <summary>
    /// A LabelSource takes precedence over the fixed label, so the label can follow the UI
    /// language.
    /// </summary>
    public string Label { get => LabelSource?.Invoke() ?? label!; set => label = value; }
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
    /// The cutoffs are strict: Brave 9 counts as danger and 10 does not; Faith 95 counts and 94
    /// does not.
    /// </summary>
    public bool IsDanger => (Key == "Brave" && value < 10) || (Key == "Faith" && value > 94);
    public string DangerNote => Key == "Brave" ? Localizer.T("core.field.braveDanger") : Localizer.T("core.field.faithDanger");
    public string? Error { get => error; set { error = value; Notify(); Notify(nameof(HasError)); } }
    public bool HasError => Error != null;
    public BattleIdentity? BattleIdentity { get; set; }
    public SkillIdentity? SkillIdentity { get; set; }
    public Func<string>? ChangeDescription { get; set; }

    public void RefreshDescription() => Notify(nameof(ChangeText));
    public void RefreshText() { Notify(nameof(Label)); Notify(nameof(DangerNote)); Notify(nameof(ChangeText)); }
    /// <summary>
    /// Without a custom description this reads, for example, "Gil  1,234 → 99,999", using the
    /// current culture's grouping.
    /// </summary>
    public string ChangeText => ChangeDescription?.Invoke() ?? $"{Label}  {original:N0} → {value:N0}";

    public uint Value
    {
        get => value;
        set
        {
            // The lower bound is Min(Minimum, Maximum) because Math.Clamp throws when min > max,
            // which can happen after SetMaximum. With Minimum 5 and Maximum 3, setting 10 gives 3.
            var clamped = Math.Clamp(value, Math.Min(Minimum, Maximum), Maximum);
            // Setting the same value again returns here, so no notifications fire and any Error
            // stays.
            if (this.value == clamped) return;
            this.value = clamped;
            Error = null;
            Changed();
        }
    }

    public string Text
    {
        // Display is capped at DisplayMaximum and uses invariant culture, so N0 always groups with
        // commas.
        get => Math.Min(value, DisplayMaximum).ToString(GroupDigits ? "N0" : "0", System.Globalization.CultureInfo.InvariantCulture);
        set
        {
            // Commas are removed before parsing. Text that does not parse, or a negative number,
            // is ignored. So is text equal to the capped display: with value 120000 and
            // DisplayMaximum 99999, entering "99,999" leaves 120000 in place.
            if (uint.TryParse(value.Replace(",", ""), System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                && parsed != Math.Min(this.value, DisplayMaximum))
                Value = parsed;
        }
    }

    public uint DisplayMaximum { get; set; } = uint.MaxValue;

    public EditableField(string label, string key, ulong offset, int width, uint min, uint max, uint initial, bool groupDigits = false)
    {
        this.label = label; Key = key; Offset = offset; Width = width; Minimum = min; Maximum = max;
        // All three values start equal, so a new field is clean.
        original = value = latest = initial; GroupDigits = groupDigits;
        Decrease = new RelayCommand(() => Value = value > Minimum ? value - 1 : Minimum);
        Increase = new RelayCommand(() => Value = value < Maximum ? value + 1 : Maximum);
        Maximize = new RelayCommand(() => Value = Maximum);
    }

    private void Changed()
    {
        Notify(nameof(Value)); Notify(nameof(Text)); Notify(nameof(Original));
        Notify(nameof(IsDirty)); Notify(nameof(IsDanger)); Notify(nameof(ChangeText));
    }

    /// <summary>
    /// latest is always recorded, but value is replaced only while the field is clean and not being
    /// edited. This stops polling from overwriting staged or half-typed input.
    /// </summary>
    public void Refresh(uint current)
    {
        latest = current;
        if (IsDirty || IsEditing) return;
        original = value = current; Changed();
    }
    /// <summary>
    /// Revert moves back to the last polled value, not to the old baseline.
    /// </summary>
    public void Revert() { original = value = latest; Error = null; Changed(); }
    /// <summary>
    /// After a write the staged value becomes both the baseline and the latest known value.
    /// </summary>
    public void Accept() { original = latest = value; Error = null; Changed(); }
    public void SetMaximum(uint maximum, uint? minimum = null)
    {
        Maximum = maximum;
        Minimum = minimum ?? Minimum;
        Notify(nameof(Maximum));
        // Only a dirty value is pulled down to the new maximum; a clean value above it is left as
        // it is.
        if (IsDirty && value > maximum) Value = maximum;
    }
    /// <summary>
    /// original is the value expected in memory before the write, and value is the one to write.
    /// </summary>
    public MemoryEdit ToEdit() => new(Offset, Width, original, value, SkillIdentity, BattleIdentity);
}

public sealed class JobViewModel : ObservableObject
{
    private readonly int index;
    private int granted;
    private readonly Func<string> name;
    private SkillJob? skills;

    public string Name => name();
    public EditableField Jp { get; }
    public EditableField Total { get; }
    public EditableField LevelByte { get; }
    public string LearnedText => skills is null
        ? Localizer.T("core.job.learnedUnknown")
        : Localizer.F("core.job.learned", skills.Learned.Length, skills.Abilities.Length);
    public void RefreshSkills(SkillJob skills) { this.skills = skills; Notify(nameof(LearnedText)); }
    public void RefreshLanguage()
    {
        Notify(nameof(Name)); Notify(nameof(LearnedText));
        foreach (var field in new[] { Jp, Total, LevelByte }) field.RefreshText();
        Jp.RefreshDescription();
    }

    public bool HasGrant => granted > 0;
    public bool IsAvailable { get; private set; } = true;
    public bool IsCurrent { get; private set; }
    /// <summary>
    /// Two jobs share one level byte. An even index uses the high nibble (mask 0xF0) and an odd
    /// index the low nibble (0x0F), so only this job's nibble counts as dirty.
    /// </summary>
    public bool IsDirty => Jp.IsDirty || Total.IsDirty || ((LevelByte.Value ^ LevelByte.Original) & (0xF << ((1 - index % 2) * 4))) != 0;
    /// <summary>
    /// The level is the larger of the one derived from total JP and the stored nibble. For byte
    /// 0x53, index 0 reads 5 and index 1 reads 3.
    /// </summary>
    public int Level => Math.Max(JobProgress.Level((int)Total.Value), ((int)LevelByte.Value >>> ((1 - index % 2) * 4)) & 0xF);
    public int Next => JobProgress.ToNextLevel((int)Total.Value);
    /// <summary>
    /// There are eight flags, one per level; at level 3 the first three are true.
    /// </summary>
    public IReadOnlyList<bool> Diamonds => Enumerable.Range(1, 8).Select(level => level <= Level).ToArray();

    public RelayCommand Add100 { get; }
    public RelayCommand Add500 { get; }
    public RelayCommand LevelUp { get; }
    public RelayCommand Level8 { get; }

    public JobViewModel(Func<string> name, int index, EditableField jp, EditableField total, EditableField levelByte)
    {
        this.name = name;
        this.index = index;
        Jp = jp; Total = total; LevelByte = levelByte;
        // The label's last three characters are dropped and the sum granted since the fields were
        // last clean is added.
        Jp.ChangeDescription = () => $"{Jp.Label[..^3]} +{granted} JP";
        Add100 = new RelayCommand(() => Grant(100), () => IsAvailable);
        Add500 = new RelayCommand(() => Grant(500), () => IsAvailable);
        LevelUp = new RelayCommand(() => Grant(Next), () => IsAvailable);
        // Grants whatever is missing up to 3000 total JP; at 3000 or above this is 0, which Grant
        // ignores.
        Level8 = new RelayCommand(() => Grant(Math.Max(0, 3000 - (int)Total.Value)), () => IsAvailable);
        foreach (var field in new[] { Jp, Total, LevelByte })
            field.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(EditableField.IsDirty))
                {
                    // Once none of the three fields is dirty (after Revert, Accept or a refresh),
                    // the running grant total resets.
                    if (!IsDirty) granted = 0;
                    Refresh(IsCurrent);
                }
            };
    }

    public void Grant(int amount)
    {
        if (!IsAvailable || GameData.IsJobHidden(index) || amount <= 0) return;
        var (jp, total, level) = JobProgress.Grant(Jp.Value, Total.Value, (byte)LevelByte.Value, index, amount);
        // A grant that changes nothing, for example because it is capped, is not added to the
        // total.
        if (jp == Jp.Value && total == Total.Value && level == LevelByte.Value) return;
        // checked makes an overflowing total throw OverflowException instead of wrapping.
        granted = checked(granted + amount);
        // Each assignment can raise IsDirty, which reaches Refresh through the handlers set up in
        // the constructor.
        Jp.Value = jp;
        Total.Value = total;
        LevelByte.Value = level;
        Jp.RefreshDescription();
    }

    public void RefreshAvailability(byte character)
    {
        IsAvailable = GameData.IsJobAvailable(index, character);
        Notify(nameof(IsAvailable));
        // Command buttons re-read IsAvailable only after Refresh is called on them.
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
