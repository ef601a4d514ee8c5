/*
 * Keeps a small JSON preference file and reads or patches another process's memory. GameProcess
 * opens the matching process with the lowest id and copies its main module's path, base and size.
 * It then reads typed values, writes bytes one memory region at a time with protection raised only
 * while writing, and lists regions that pass its writability test. MemoryChunks walks such regions
 * through any memory source, GameProcess included, and yields overlapping blocks so a pattern
 * crossing a block boundary is still found. GameProcess holds an OS handle until Dispose.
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

/// <summary>
/// Language defaults to null, which is also what Load yields when the file is missing, unreadable
/// or malformed.
/// </summary>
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
            // Deserialize returns null for a JSON null literal, so that case also falls back to
            // defaults; a missing file throws FileNotFoundException, an IOException caught below.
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
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The whole record is serialized, so a file written here round-trips through Load.
            File.WriteAllText(path, JsonSerializer.Serialize(this));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Preferences are optional and must never disrupt an active game session.
        }
    }
}

/// <summary>
/// Describes the span from Address up to, but not including, Address + Size in the target's address
/// space.
/// </summary>
public readonly record struct MemoryRegion(ulong Address, ulong Size);

/// <summary>Reads and patches a running game's private memory without injecting code.</summary>
public sealed class GameProcess : IMemorySource, IDisposable
{
    /// <summary>
    /// Owned by this instance: released by Dispose, and by the constructor itself on every failure
    /// after it is opened.
    /// </summary>
    private readonly SafeProcessHandle handle;

    public int ProcessId { get; }
    public string ModulePath { get; }
    public ulong ModuleBase { get; }
    public ulong ModuleSize { get; }

    public GameProcess(string name = "FFT_enhanced")
    {
        // Target addresses and sizes are carried as ulong and marshalled as nuint, so the probe
        // itself must be 64-bit.
        if (!Environment.Is64BitProcess)
            throw new PlatformNotSupportedException("A 64-bit probe is required.");

        // The extension is stripped, so "x.exe" and "x" match alike; the lowest id wins when
        // several processes share the name.
        using var process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name))
                                    .OrderBy(p => p.Id)
                                    .FirstOrDefault()
                            ?? throw new InvalidOperationException($"Process '{name}' is not running.");
        ProcessId = process.Id;
        handle = Native.OpenProcess(0x100438U, false, process.Id);
        // OpenProcess reports failure through an invalid handle rather than an exception, so the
        // last Win32 error is read here.
        if (handle.IsInvalid)
        {
            handle.Dispose();
            throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenProcess failed.");
        }

        try
        {
            // MainModule can throw for a process this one cannot inspect; the catch disposes the
            // handle so a failed construction leaks nothing.
            var module = process.MainModule ?? throw new InvalidOperationException("Main module unavailable.");
            ModulePath = module.FileName;
            ModuleBase = (ulong)module.BaseAddress;
            ModuleSize = (ulong)module.ModuleMemorySize;
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns exactly length bytes or throws IOException; a short read counts as failure, and zero
    /// length skips the OS call.
    /// </summary>
    public byte[] ReadBytes(ulong address, int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        var buffer = new byte[length];
        if (length == 0) return buffer;
        if (!Native.ReadProcessMemory(handle, (nuint)address, buffer, (nuint)length, out var read) || (int)read != length)
            throw new IOException($"Read failed at 0x{address:X} (Win32 {Marshal.GetLastWin32Error()}).");
        return buffer;
    }

    /// <summary>
    /// Reads Unsafe.SizeOf&lt;T&gt;() bytes and reinterprets them in this machine's byte order,
    /// e.g. Read&lt;int&gt; reads four bytes.
    /// </summary>
    public T Read<T>(ulong address) where T : unmanaged
        => MemoryMarshal.Read<T>(ReadBytes(address, Unsafe.SizeOf<T>()));

    /// <summary>Writes memory, temporarily adding write permission to read-only pages.</summary>
    public void Write<T>(ulong address, T value) where T : unmanaged
    {
        var bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(in value, 1)).ToArray();
        WriteBytes(address, bytes);
    }

    /// <summary>
    /// Each queried region can carry its own protection, so the write is split at region ends; 10
    /// bytes starting 6 bytes before an end go out as 6, then 4.
    /// </summary>
    public void WriteBytes(ulong address, byte[] bytes)
    {
        var offset = 0;
        while (offset < bytes.Length)
        {
            var current = checked(address + (ulong)offset);
            if (Native.VirtualQueryEx(handle, (nuint)current, out var info, (nuint)Marshal.SizeOf<Native.MemoryInfo>()) == 0)
                throw new IOException($"Query failed at 0x{current:X}.");
            // Pages whose state is not 0x1000, or whose protection has either 0x101 bit set, are
            // refused before anything is changed.
            if (info.State != 0x1000U || (info.Protect & 0x101U) != 0)
                throw new IOException($"Inaccessible page at 0x{current:X}.");

            var count = (int)Math.Min((ulong)(bytes.Length - offset), checked((ulong)info.BaseAddress + info.RegionSize) - current);
            // Only spans that Writable rejects are switched to 0x40, and replaced keeps the old
            // protection for the finally block, which restores it even when the write throws.
            var needsProtection = !Writable(info.Protect);
            var replaced = 0U;
            if (needsProtection && !Native.VirtualProtectEx(handle, (nuint)current, (nuint)count, 0x40U, out replaced))
                throw new IOException($"Protect failed at 0x{current:X}.");

            try
            {
                var part = bytes.AsSpan(offset, count).ToArray();
                if (!Native.WriteProcessMemory(handle, (nuint)current, part, (nuint)count, out var written) || (int)written != count)
                    throw new IOException($"Write failed at 0x{current:X}.");
                // Flushed after each chunk so that patched code bytes are seen by the target's
                // processor.
                if (!Native.FlushInstructionCache(handle, (nuint)current, (nuint)count))
                    throw new IOException("FlushInstructionCache failed.");
            }
            finally
            {
                if (needsProtection && !Native.VirtualProtectEx(handle, (nuint)current, (nuint)count, replaced, out _))
                    throw new IOException($"Protection restore failed at 0x{current:X}.");
            }
            offset += count;
        }
    }

    /// <summary>
    /// Accepts only the low-byte values 0x04, 0x08, 0x40 and 0x80 with neither 0x101 bit set;
    /// GetRegions filters with the same test.
    /// </summary>
    private static bool Writable(uint protection) => (protection & 0x101U) == 0
        && (protection & 0xffU) is 0x04U or 0x08U or 0x40U or 0x80U;

    public IEnumerable<MemoryRegion> GetRegions(bool privateOnly = false, MemoryRegion? range = null)
    {
        var address = range?.Address ?? 0;
        // Without a range the walk stops at 0x0000_8000_0000_0000; with one it stops at Address +
        // Size, and the last region is clipped there.
        var end = range is { } bounded ? checked(bounded.Address + bounded.Size) : 0x0000_8000_0000_0000L;
        while (address < end && Native.VirtualQueryEx(handle, (nuint)address, out var info, (nuint)Marshal.SizeOf<Native.MemoryInfo>()) != 0)
        {
            var next = checked((ulong)info.BaseAddress + info.RegionSize);
            if (next <= address) yield break; // Defensively stop rather than looping forever.
            if (info.State == 0x1000U && Writable(info.Protect) && (!privateOnly || info.Type == 0x20000U))
                yield return new MemoryRegion(address, Math.Min(next, end) - address);
            address = next;
        }
    }

    /// <summary>
    /// The 32-bit displacement is signed and counted from the next instruction: at 0x1000, offset
    /// 3, length 7, displacement -0x10 gives 0xFF7.
    /// </summary>
    public ulong ResolveRipRelative(ulong instructionAddress, int displacementOffset, int instructionLength)
        => checked((ulong)((long)instructionAddress + instructionLength + Read<int>(instructionAddress + (ulong)displacementOffset)));

    /// <summary>
    /// A zero timeout makes this a poll; the process handle is signalled once the process ends.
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
            /// <summary>
            /// Fields follow the OS structure in order; sequential layout inserts the padding after
            /// PartitionId so RegionSize lands where the OS writes it.
            /// </summary>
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

/// <summary>
/// CandidateCount is how many leading offsets in Bytes start a full-width match owned by this
/// block; trailing overlap bytes only complete matches.
/// </summary>
public readonly record struct MemoryBlock(ulong Address, byte[] Bytes, int CandidateCount);

/// <summary>Streams a process image in overlapping blocks without leaking a block across a gap.</summary>
public static class MemoryChunks
{
    /// <summary>
    /// Blocks of one region overlap by width - 1 bytes; reading never crosses into the next region,
    /// so no block spans a gap.
    /// </summary>
    public static IEnumerable<MemoryBlock> Read(IMemorySource source, IEnumerable<MemoryRegion> regions, int width, int blockSize = 1 << 20)
    {
        if (width < 1 || blockSize < 1) throw new ArgumentOutOfRangeException(nameof(width));
        foreach (var region in regions)
        {
            for (var offset = 0UL; offset < region.Size; offset += (ulong)blockSize)
            {
                var candidates = (int)Math.Min((ulong)blockSize, region.Size - offset);
                // Region 2.5 MiB, width 4: blocks at 0, 1 MiB and 2 MiB read 1 MiB + 3, 1 MiB + 3
                // and 0.5 MiB bytes, the last capped at the region end.
                var readLength = (int)Math.Min((ulong)checked(candidates + width - 1), region.Size - offset);
                byte[]? bytes = null;
                try { bytes = source.ReadBytes(region.Address + offset, readLength); } catch (IOException) { }

                if (bytes != null)
                {
                    yield return new MemoryBlock(region.Address + offset, bytes,
                        Math.Min(candidates, Math.Max(0, bytes.Length - width + 1)));
                    continue;
                }

                // One race or permission change must not discard all surrounding memory.
                for (var part = 0; part < candidates;)
                {
                    var address = region.Address + offset + (ulong)part;
                    // Parts stop at 4096-byte boundaries: an address with remainder 4000 yields a
                    // first part of 96 candidates, then whole pages.
                    var count = Math.Min(candidates - part, 4096 - (int)(address % 4096UL));
                    var length = (int)Math.Min((ulong)checked(count + width - 1), region.Size - offset - (ulong)part);
                    byte[]? partial = null;
                    try { partial = source.ReadBytes(address, length); } catch (IOException) { }
                    // The width - 1 bytes past the page may lie in an unreadable page, so the page
                    // alone is read once more before it is given up.
                    if (partial == null && length > count) try { partial = source.ReadBytes(address, count); } catch (IOException) { }
                    if (partial != null)
                        yield return new MemoryBlock(address, partial, Math.Min(count, Math.Max(0, partial.Length - width + 1)));
                    // The cursor advances whether or not the part was read, so unreadable pages
                    // are skipped and the walk always ends.
                    part += count;
                }
            }
        }
    }
}
