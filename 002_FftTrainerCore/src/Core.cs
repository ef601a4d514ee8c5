using System.Text.Json;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections;
using System.ComponentModel;
using System.Windows.Input;
namespace FftTrainer.Core;

public sealed record UiSettings(string? Language = null)
{
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FftTrainer",
        "ui-settings.json");

    public static UiSettings Load(string path)
    {
        try
        {
            // A missing or unreadable file yields default settings. So does a file that contains
            // only JSON null.
            return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(path)) ?? new UiSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return new UiSettings();
        }
    }

    public void Save(string path)
    {
        try
        {
            // The folder may not exist yet on first run.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Preferences are optional and must never disrupt an active game session.
        }
    }
}

public readonly record struct MemoryRegion(ulong Address, ulong Size);

/// <summary>Reads and patches a running game's private memory without injecting code.</summary>
public sealed class GameProcess : IMemorySource, IDisposable
{
    private readonly SafeProcessHandle handle;

    public int ProcessId { get; }
    public string ModulePath { get; }
    public ulong ModuleBase { get; }
    public ulong ModuleSize { get; }

    public GameProcess(string name = "FFT_enhanced")
    {
        // Addresses are passed as nuint, and MemoryInfo is laid out for a 64-bit process.
        if (!Environment.Is64BitProcess)
            throw new PlatformNotSupportedException("A 64-bit probe is required.");

        // When several processes share the name, the one with the lowest id is chosen. The
        // extension is stripped, so "name.exe" also works.
        using var process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name))
                                    .OrderBy(p => p.Id)
                                    .FirstOrDefault()
                            ?? throw new InvalidOperationException($"Process '{name}' is not running.");
        ProcessId = process.Id;
        // The access mask must include the synchronize right, or HasExited cannot wait on the
        // handle.
        handle = Native.OpenProcess(0x100438U, false, process.Id);
        if (handle.IsInvalid)
        {
            handle.Dispose();
            throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenProcess failed.");
        }

        try
        {
            var module = process.MainModule ?? throw new InvalidOperationException("Main module unavailable.");
            ModulePath = module.FileName;
            ModuleBase = (ulong)module.BaseAddress;
            ModuleSize = (ulong)module.ModuleMemorySize;
        }
        catch
        {
            // The constructor is throwing, so Dispose will never run and the handle must be
            // released here.
            handle.Dispose();
            throw;
        }
    }

    public byte[] ReadBytes(ulong address, int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        var buffer = new byte[length];
        if (length == 0) return buffer;
        // A short read counts as a failure, so callers never receive a partly filled buffer.
        if (!Native.ReadProcessMemory(handle, (nuint)address, buffer, (nuint)length, out var read) || (int)read != length)
            throw new IOException($"Read failed at 0x{address:X} (Win32 {Marshal.GetLastWin32Error()}).");
        return buffer;
    }

    public T Read<T>(ulong address) where T : unmanaged
        => MemoryMarshal.Read<T>(ReadBytes(address, Unsafe.SizeOf<T>()));

    /// <summary>Writes memory, temporarily adding write permission to read-only pages.</summary>
    public void Write<T>(ulong address, T value) where T : unmanaged
    {
        var bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(in value, 1)).ToArray();
        WriteBytes(address, bytes);
    }

    public void WriteBytes(ulong address, byte[] bytes)
    {
        var offset = 0;
        while (offset < bytes.Length)
        {
            var current = checked(address + (ulong)offset);
            if (Native.VirtualQueryEx(handle, (nuint)current, out var info, (nuint)Marshal.SizeOf<Native.MemoryInfo>()) == 0)
                throw new IOException($"Query failed at 0x{current:X}.");
            // Only committed pages are written, and guard or no-access pages are rejected rather
            // than having their protection changed.
            if (info.State != 0x1000U || (info.Protect & 0x101U) != 0)
                throw new IOException($"Inaccessible page at 0x{current:X}.");

            // A write may span regions with different protection, so each pass covers at most the
            // rest of the current region.
            var count = (int)Math.Min((ulong)(bytes.Length - offset), checked((ulong)info.BaseAddress + info.RegionSize) - current);
            var needsProtection = !Writable(info.Protect);
            var replaced = 0U;
            if (needsProtection && !Native.VirtualProtectEx(handle, (nuint)current, (nuint)count, 0x40U, out replaced))
                throw new IOException($"Protect failed at 0x{current:X}.");

            try
            {
                var part = bytes.AsSpan(offset, count).ToArray();
                if (!Native.WriteProcessMemory(handle, (nuint)current, part, (nuint)count, out var written) || (int)written != count)
                    throw new IOException($"Write failed at 0x{current:X}.");
                // The patched bytes may be executable code, so stale instructions must not stay
                // cached.
                if (!Native.FlushInstructionCache(handle, (nuint)current, (nuint)count))
                    throw new IOException("FlushInstructionCache failed.");
            }
            finally
            {
                // The original protection is restored even when the write throws. Only pages whose
                // protection was changed are restored.
                if (needsProtection && !Native.VirtualProtectEx(handle, (nuint)current, (nuint)count, replaced, out _))
                    throw new IOException($"Protection restore failed at 0x{current:X}.");
            }
            offset += count;
        }
    }

    /// <summary>
    /// The low byte holds the base protection, and modifier bits are masked off. Guard and
    /// no-access pages never count as writable.
    /// </summary>
    private static bool Writable(uint protection) => (protection & 0x101U) == 0
        && (protection & 0xffU) is 0x04U or 0x08U or 0x40U or 0x80U;

    public IEnumerable<MemoryRegion> GetRegions(bool privateOnly = false, MemoryRegion? range = null)
    {
        var address = range?.Address ?? 0;
        // With no range given, the walk covers the 64-bit user-mode address space. It also stops
        // when VirtualQueryEx finds nothing more.
        var end = range is { } bounded ? checked(bounded.Address + bounded.Size) : 0x0000_8000_0000_0000L;
        while (address < (ulong)end && Native.VirtualQueryEx(handle, (nuint)address, out var info, (nuint)Marshal.SizeOf<Native.MemoryInfo>()) != 0)
        {
            var next = checked((ulong)info.BaseAddress + info.RegionSize);
            if (next <= address) yield break; // Defensively stop rather than looping forever.
            if (info.State == 0x1000U && Writable(info.Protect) && (!privateOnly || info.Type == 0x20000U))
                yield return new MemoryRegion(address, Math.Min(next, (ulong)end) - address);
            address = next;
        }
    }

    /// <summary>
    /// The target is the address of the next instruction plus a signed 32-bit displacement.
    /// Example: an instruction at 0x1000 with length 7 and displacement -0x10 resolves to 0xFF7.
    /// </summary>
    public ulong ResolveRipRelative(ulong instructionAddress, int displacementOffset, int instructionLength)
        => checked((ulong)((long)instructionAddress + instructionLength + Read<int>(instructionAddress + (ulong)displacementOffset)));

    /// <summary>
    /// A zero timeout only polls the handle. A signalled process handle means the process has
    /// ended.
    /// </summary>
    public bool HasExited => Native.WaitForSingleObject(handle, 0) == 0;

    public void Dispose() => handle.Dispose();

    private static class Native
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int id);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ReadProcessMemory(SafeProcessHandle process, nuint address, byte[] buffer, nuint size, out nuint read);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool WriteProcessMemory(SafeProcessHandle process, nuint address, byte[] buffer, nuint size, out nuint written);
        [StructLayout(LayoutKind.Sequential)]
        internal struct MemoryInfo
        {
            internal nuint BaseAddress, AllocationBase;
            internal uint AllocationProtect;
            internal ushort PartitionId;
            internal nuint RegionSize;
            internal uint State, Protect, Type;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern nuint VirtualQueryEx(SafeProcessHandle process, nuint address, out MemoryInfo info, nuint size);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool VirtualProtectEx(SafeProcessHandle process, nuint address, nuint size, uint protect, out uint old);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool FlushInstructionCache(SafeProcessHandle process, nuint address, nuint size);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);
    }
}

public readonly record struct MemoryBlock(ulong Address, byte[] Bytes, int CandidateCount);

/// <summary>Streams a process image in overlapping blocks without leaking a block across a gap.</summary>
public static class MemoryChunks
{
    public static IEnumerable<MemoryBlock> Read(IMemorySource source, IEnumerable<MemoryRegion> regions, int width, int blockSize = 1 << 20)
    {
        if (width < 1 || blockSize < 1) throw new ArgumentOutOfRangeException(nameof(width));
        foreach (var region in regions)
        {
            for (var offset = 0UL; offset < region.Size; offset += (ulong)blockSize)
            {
                var candidates = (int)Math.Min((ulong)blockSize, region.Size - offset);
                // Each block reads width - 1 extra bytes so a value that straddles the block
                // boundary is still found. The read is clipped at the region end, so it never runs
                // into the next region.
                var readLength = (int)Math.Min((ulong)checked(candidates + width - 1), region.Size - offset);
                byte[]? bytes = null;
                // A failed read falls back to page-sized reads below instead of skipping the whole
                // block.
                try { bytes = source.ReadBytes(region.Address + offset, readLength); } catch (IOException) { }

                if (bytes != null)
                {
                    // CandidateCount is the number of start offsets where a full width-sized value
                    // fits. Example: with width 4 and a final block of 1 MiB, that is 1 MiB - 3.
                    yield return new MemoryBlock(region.Address + offset, bytes,
                        Math.Min(candidates, Math.Max(0, bytes.Length - width + 1)));
                    continue;
                }

                // One race or permission change must not discard all surrounding memory.
                for (var part = 0; part < candidates;)
                {
                    var address = region.Address + offset + (ulong)part;
                    // The fallback retries one page at a time, so count runs only to the next 4096
                    // boundary. An address ending in 0xF00 gets 0x100 candidates.
                    var count = Math.Min(candidates - part, 4096 - (int)(address % 4096UL));
                    var length = (int)Math.Min((ulong)checked(count + width - 1), region.Size - offset - (ulong)part);
                    byte[]? partial = null;
                    try { partial = source.ReadBytes(address, length); } catch (IOException) { }
                    if (partial != null)
                        yield return new MemoryBlock(address, partial, Math.Min(count, Math.Max(0, partial.Length - width + 1)));
                    part += count;
                }
            }
        }
    }
}

/// <summary>Raises PropertyChanged notifications for bound properties.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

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
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;
    /// <summary>
    /// CanExecute is checked again, so an invoke that bypasses the UI still respects the disabled
    /// state.
    /// </summary>
    public void Execute(object? parameter) { if (CanExecute(parameter)) action(); }
    /// <summary>
    /// Must be called whenever the canExecute condition may have changed, or bound controls keep
    /// their old enabled state.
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
    public bool IsDanger => (Key == "Brave" && value < 10) || (Key == "Faith" && value > 94);
    public string DangerNote => Key == "Brave" ? Localizer.T("core.field.braveDanger") : Localizer.T("core.field.faithDanger");
    public string? Error { get => error; set { error = value; Notify(); Notify(nameof(HasError)); } }
    public bool HasError => Error != null;
    public BattleIdentity? BattleIdentity { get; set; }
    public SkillIdentity? SkillIdentity { get; set; }
    public Func<string>? ChangeDescription { get; set; }

    public void RefreshDescription() => Notify(nameof(ChangeText));
    public void RefreshText() { Notify(nameof(Label)); Notify(nameof(DangerNote)); Notify(nameof(ChangeText)); }
    public string ChangeText => ChangeDescription?.Invoke() ?? $"{Label}  {original:N0} → {value:N0}";

    public uint Value
    {
        get => value;
        set
        {
            // Math.Min keeps the lower bound from exceeding Maximum, because Math.Clamp throws
            // when min > max.
            var clamped = Math.Clamp(value, Math.Min(Minimum, Maximum), Maximum);
            if (this.value == clamped) return;
            this.value = clamped;
            Error = null;
            Changed();
        }
    }

    public string Text
    {
        get => Math.Min(value, DisplayMaximum).ToString(GroupDigits ? "N0" : "0", System.Globalization.CultureInfo.InvariantCulture);
        set
        {
            // Text that does not parse is ignored. Echoing the capped display back is also
            // skipped: a value of 1,200 with DisplayMaximum 999 shows 999, and writing "999"
            // leaves 1,200.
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
        original = value = latest = initial; GroupDigits = groupDigits;
        // Decrease stops at Minimum instead of wrapping below zero.
        Decrease = new RelayCommand(() => Value = value > Minimum ? value - 1 : Minimum);
        Increase = new RelayCommand(() => Value = value < Maximum ? value + 1 : Maximum);
        Maximize = new RelayCommand(() => Value = Maximum);
    }

    private void Changed()
    {
        Notify(nameof(Value)); Notify(nameof(Text)); Notify(nameof(Original));
        Notify(nameof(IsDirty)); Notify(nameof(IsDanger)); Notify(nameof(ChangeText));
    }

    public void Refresh(uint current)
    {
        latest = current;
        // A pending or in-progress user edit is kept. The new game value is still remembered so
        // Revert can return to it.
        if (IsDirty || IsEditing) return;
        original = value = current; Changed();
    }
    /// <summary>
    /// Drops the pending edit and makes the last value read from the game the new baseline.
    /// </summary>
    public void Revert() { original = value = latest; Error = null; Changed(); }
    /// <summary>
    /// After a successful write, the edited value becomes both the baseline and the last known game
    /// value.
    /// </summary>
    public void Accept() { original = latest = value; Error = null; Changed(); }
    public void SetMaximum(uint maximum, uint? minimum = null)
    {
        Maximum = maximum;
        Minimum = minimum ?? Minimum;
        Notify(nameof(Maximum));
        // Only a pending edit is pulled down to the new maximum. An untouched value is left as
        // read.
        if (IsDirty && value > maximum) Value = maximum;
    }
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
    /// Two jobs share each level byte. An even index uses the high nibble and an odd index the low
    /// one, so only this job's nibble counts as dirty. For index 2 the shift is 4 and the mask is
    /// 0xF0.
    /// </summary>
    public bool IsDirty => Jp.IsDirty || Total.IsDirty || ((LevelByte.Value ^ LevelByte.Original) & (0xF << ((1 - index % 2) * 4))) != 0;
    /// <summary>
    /// The shown level is the higher of the level derived from total JP and the level stored in
    /// this job's nibble.
    /// </summary>
    public int Level => Math.Max(JobProgress.Level((int)Total.Value), ((int)LevelByte.Value >>> ((1 - index % 2) * 4)) & 0xF);
    public int Next => JobProgress.ToNextLevel((int)Total.Value);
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
        // This drops the label's last three characters, so a shorter label throws here.
        Jp.ChangeDescription = () => $"{Jp.Label[..^3]} +{granted} JP";
        Add100 = new RelayCommand(() => Grant(100), () => IsAvailable);
        Add500 = new RelayCommand(() => Grant(500), () => IsAvailable);
        LevelUp = new RelayCommand(() => Grant(Next), () => IsAvailable);
        // Grants whatever brings Total up to 3000. At or above 3000 the amount is 0, which Grant
        // ignores.
        Level8 = new RelayCommand(() => Grant(Math.Max(0, 3000 - (int)Total.Value)), () => IsAvailable);
        foreach (var field in new[] { Jp, Total, LevelByte })
            field.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(EditableField.IsDirty))
                {
                    // Once every field is back to its baseline, the running grant total starts
                    // over.
                    if (!IsDirty) granted = 0;
                    Refresh(IsCurrent);
                }
            };
    }

    public void Grant(int amount)
    {
        if (!IsAvailable || GameData.IsJobHidden(index) || amount <= 0) return;
        var (jp, total, level) = JobProgress.Grant(Jp.Value, Total.Value, (byte)LevelByte.Value, index, amount);
        // A grant that changes nothing is not added to granted, so the change description stays
        // accurate.
        if (jp == Jp.Value && total == Total.Value && level == LevelByte.Value) return;
        // checked makes an overflowing running total throw instead of wrapping.
        granted = checked(granted + amount);
        Jp.Value = jp;
        Total.Value = total;
        LevelByte.Value = level;
        Jp.RefreshDescription();
    }

    public void RefreshAvailability(byte character)
    {
        IsAvailable = GameData.IsJobAvailable(index, character);
        Notify(nameof(IsAvailable));
        Add100.Refresh(); Add500.Refresh(); LevelUp.Refresh(); Level8.Refresh();
    }

    public void Refresh(bool isCurrent)
    {
        IsCurrent = isCurrent;
        Notify(nameof(IsCurrent)); Notify(nameof(IsDirty)); Notify(nameof(Level));
        Notify(nameof(Next)); Notify(nameof(Diamonds));
        Jp.RefreshDescription();
    }
}
