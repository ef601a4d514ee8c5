/*
 * Attaches to a running game process and polls it in the background, publishing snapshots of gil,
 * roster, inventory, poaching data and battle units while keeping the selected battle options
 * written into memory. PollAsync owns the connection. Each pass it reconnects if needed, rereads
 * the full snapshot every fifth pass or after a write, reads battle units, reapplies maintain
 * edits and reward multipliers, then raises SnapshotChanged outside the lock. TurnLoopAsync writes
 * turn state every 10 ms, but only while a move or act option is on and living player units exist;
 * a semaphore wakes it. SetBattleOptions, Write, Dispose and both loops share every mutable field
 * under one lock, gate, and nothing is polled until Start runs.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;

namespace FftTrainer.Core;
public sealed partial class GameSession : IGameSession, IBattleSession, IDisposable
{
    private readonly FftLayout layout;
    /// <summary>
    /// Guards the process handle, options, turnPlayers, notices and rewards for both loops and for
    /// every public call.
    /// </summary>
    private readonly object gate = new();
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Has a maximum count of 1, so repeated wakes collapse into one pending release; WakeTurnLoop
    /// checks CurrentCount first because releasing past the maximum throws.
    /// </summary>
    private readonly SemaphoreSlim turnWake = new(0, 1);
    private GameProcess? process;
    /// <summary>
    /// Goes up by one for each new process connection; Write refuses edits whose expected
    /// generation belongs to an earlier connection.
    /// </summary>
    private long generation;
    /// <summary>
    /// Copied into each snapshot so a caller can tell which SetBattleOptions call the published
    /// state reflects.
    /// </summary>
    private long optionsVersion;
    private Task? loop;
    private Task? turnLoop;
    /// <summary>
    /// Set by Write so the next poll rereads the full snapshot instead of reusing the cached one.
    /// </summary>
    private bool refreshRequested;
    private bool lockHp, infiniteMp, guestLockHp, freezeCountdown, lockCt, alwaysMove, alwaysAct, maxMoveJump, instantCast;
    /// <summary>
    /// When true, the options survive both leaving battle and losing the connection.
    /// </summary>
    private bool keepOptions;
    private IReadOnlyList<BattleUnit> turnPlayers = [];
    /// <summary>
    /// While set, reward notices cannot overwrite the turn-failure notice; SetBattleOptions and
    /// every reconnect clear it.
    /// </summary>
    private bool turnWriteFailed;
    private string? battleNotice;
    private readonly BattleRewards rewards = new();
    /// <summary>
    /// Five consecutive failed maintain passes switch every battle option off.
    /// </summary>
    private readonly FailureStreak maintainFailures = new(5);

    /// <summary>
    /// Replaces all options in one locked step and clears any pending notice and turn failure. It
    /// then wakes the turn loop so a newly enabled move or act option takes effect without waiting
    /// for the next poll, provided a poll has already found player units.
    /// </summary>
    public void SetBattleOptions(bool hp, bool mp, bool guestHp, bool freeze, bool ct,
        int experienceMultiplier = 1, int jpMultiplier = 1, bool alwaysMove = false, bool alwaysAct = false,
        bool maxMoveJump = false, bool instantCast = false, long optionsVersion = 0, bool keepOptions = false)
    {
        lock (gate)
        {
            this.optionsVersion = optionsVersion;
            this.keepOptions = keepOptions;
            rewards.KeepMultipliers = keepOptions;
            (lockHp, infiniteMp, guestLockHp) = (hp, mp, guestHp);
            (freezeCountdown, lockCt) = (freeze, ct);
            (this.alwaysMove, this.alwaysAct) = (alwaysMove, alwaysAct);
            this.maxMoveJump = maxMoveJump;
            this.instantCast = instantCast;
            rewards.Configure(experienceMultiplier, jpMultiplier);
            battleNotice = null;
            turnWriteFailed = false;
            WakeTurnLoop();
        }
    }

    public event Action<GameSnapshot>? SnapshotChanged;

    /// <summary>
    /// Appends timestamped reward trace lines. Once the file passes 1 MiB it is renamed to a .1
    /// file, overwriting any older one. Every exception is swallowed so logging can never break a
    /// poll.
    /// </summary>
    private static void LogTrace(IEnumerable<string> lines)
    {
        try
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string path = Path.Combine(root, "FftTrainer", "rewards.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllLines(path, lines.Select(line => $"[{DateTime.Now:HH:mm:ss.fff}] {line}"));
            if (new FileInfo(path).Length > 1_048_576)
                File.Move(path, path + ".1", true);
        }
        catch { }
    }

    /// <summary>
    /// Appends one line with date and milliseconds to session.log; unlike LogTrace, this file is
    /// never rotated.
    /// </summary>
    internal static void LogLine(string line)
    {
        try
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string path = Path.Combine(root, "FftTrainer", "session.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {line}\n");
        }
        catch { }
    }

    /// <summary>
    /// Writes the whole exception text, followed by a blank line, into the same session.log as
    /// LogLine.
    /// </summary>
    private static void LogUnexpected(Exception ex)
    {
        try
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string path = Path.Combine(root, "FftTrainer", "session.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\n\n");
        }
        catch { }
    }
    public GameSession(FftLayout? layout = null)
    {
        this.layout = layout ?? new FftLayout();
        // A stride smaller than one unit would make roster rows overlap, and a zero count would
        // leave nothing to read.
        if (this.layout.RosterStride < FftLayout.UnitSize || this.layout.RosterCount < 1) throw new ArgumentOutOfRangeException(nameof(layout));
    }
    public void Start()
    {
        lock (gate)
        {
            // Each loop is created once, so calling Start again does not launch a second copy.
            if (turnLoop is null) turnLoop = Task.Run(TurnLoopAsync);
            if (loop is null) loop = Task.Run(PollAsync);
        }
    }
    /// <summary>
    /// Read only under gate; turning off move and act or emptying turnPlayers stops the ticking.
    /// </summary>
    private bool TurnLoopActive =>
        !cancellation.IsCancellationRequested && process is not null && (alwaysMove || alwaysAct) && turnPlayers.Count > 0;
    private void WakeTurnLoop() { if (TurnLoopActive && turnWake.CurrentCount == 0) turnWake.Release(); }
    private async Task TurnLoopAsync()
    {
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                // Sleeps until woken, ticks every 10 ms until TurnLoopActive turns false, then
                // disposes the timer and waits for the next wake.
                await turnWake.WaitAsync(cancellation.Token);
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
                while (await timer.WaitForNextTickAsync(cancellation.Token))
                {
                    lock (gate)
                    {
                        // This break leaves the tick loop, not the outer wait loop.
                        if (!TurnLoopActive) break;
                        try
                        {
                            var current = process!;
                            BattleRules.TurnTick(current, current.WriteBytes, current.ModuleBase, turnPlayers, alwaysMove, alwaysAct);
                        }
                        catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception)
                        {
                            (alwaysMove, alwaysAct) = (false, false);
                            turnWriteFailed = true;
                            battleNotice = Localizer.F("core.battle.turnFailed", ex.Message);
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }
    /// <summary>
    /// Runs until cancelled. After a successful pass it waits 200 ms; after a connection failure,
    /// when it publishes null, it waits 2 s before reconnecting.
    /// </summary>
    private async Task PollAsync()
    {
        GameSnapshot? cached = null;
        int tick = 0;
        while (!cancellation.IsCancellationRequested)
        {
            GameSnapshot? snapshot;
            lock (gate)
            {
                try
                {
                    var oldProcess = process;
                    // An exited process is turned into an InvalidOperationException so the
                    // reconnect path below handles it.
                    if (oldProcess?.HasExited == true) throw new InvalidOperationException(Localizer.T("core.error.processExited"));
                    if (process is null)
                    {
                        process = new GameProcess("FFT_enhanced");
                        generation++;
                    }
                    // Short-circuiting means tick only advances on passes without a forced reread;
                    // with a 200 ms delay the full reread comes on ticks 0, 5, 10 and so on, about
                    // once a second.
                    if (cached is null || refreshRequested || tick++ % 5 == 0) { cached = ReadSnapshot(process, process.ModuleBase, generation, layout); refreshRequested = false; }
                    var battle = BattleRules.Read(process, process.ModuleBase);
                    // Keeps only living player units; an empty list keeps the turn loop idle.
                    turnPlayers = battle.Where(unit => unit.Side == BattleSide.Player && !unit.IsDown && unit.Hp != 0).ToArray();
                    // Outside battle, and unless keepOptions is set, every option is switched off;
                    // the notice appears only if at least one option was on.
                    if (!keepOptions && !BattleRules.IsInBattle(battle)
                        && (lockHp || infiniteMp || guestLockHp || freezeCountdown || lockCt
                            || alwaysMove || alwaysAct || maxMoveJump || instantCast))
                    {
                        (lockHp, infiniteMp, guestLockHp, freezeCountdown, lockCt,
                            alwaysMove, alwaysAct, maxMoveJump, instantCast) =
                            (false, false, false, false, false, false, false, false, false);
                        battleNotice = Localizer.T("core.battle.endedAutoOff");
                    }
                    var edits = BattleRules.Maintain(battle, lockHp, infiniteMp, guestLockHp,
                        freezeCountdown, lockCt, alwaysMove, alwaysAct, maxMoveJump, instantCast);
                    // Only the first failed edit of this pass is kept; a null result counts as a
                    // success for the streak.
                    var maintainResult = edits.Count == 0 ? null
                        : ApplyEdits(process, process.WriteBytes, process.ModuleBase, edits, layout)
                            .FirstOrDefault(result => result.Error is not null);
                    // The logged streak number is Count + 1 because Register has not yet counted
                    // this failure.
                    if (maintainResult is not null) LogLine($"维持写入失败（连续第 {maintainFailures.Count + 1} 次）：{maintainResult.Edit.Offset:X} {maintainResult.Error}");
                    // Register returns true only on a failed pass, so maintainResult is non-null
                    // inside this block.
                    if (maintainFailures.Register(maintainResult is not null))
                    {
                        (lockHp, infiniteMp, guestLockHp, freezeCountdown, lockCt,
                            alwaysMove, alwaysAct, maxMoveJump, instantCast) =
                            (false, false, false, false, false, false, false, false, false);
                        rewards.Reset($"{Localizer.F("core.battle.maintainFailed", maintainResult!.Error!)}");
                    }
                    // Runs after this pass may have changed options or turnPlayers, so the turn
                    // loop matches the current state.
                    WakeTurnLoop();
                    rewards.Apply(process, process.WriteBytes, process.ModuleBase, battle);
                    if (rewards.Trace.Count > 0) { LogTrace(rewards.Trace); rewards.Trace.Clear(); }
                    // A reward notice wins over an older notice unless a turn write has failed.
                    if (!turnWriteFailed) battleNotice = rewards.Notice ?? battleNotice;
                    // Keeps the cached roster and inventory but overlays the freshly read battle
                    // units and current options.
                    snapshot = cached with { Battle = battle, LockHp = lockHp, InfiniteMp = infiniteMp,
                        GuestLockHp = guestLockHp, FreezeCountdown = freezeCountdown, LockCt = lockCt,
                        AlwaysMove = alwaysMove, AlwaysAct = alwaysAct, MaxMoveJump = maxMoveJump,
                        InstantCast = instantCast, ExperienceMultiplier = rewards.ExperienceMultiplier,
                        JpMultiplier = rewards.JpMultiplier, BattleNotice = battleNotice,
                        OptionsVersion = optionsVersion, ModulePath = process.ModulePath };
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception)
                {
                    // Expected connection failures drop the process and reset per-connection
                    // state; options are cleared unless keepOptions holds.
                    process?.Dispose(); process = null;
                    turnPlayers = []; snapshot = null; cached = null; rewards.Reset(); turnWriteFailed = false;
                    if (!keepOptions)
                        (lockHp, infiniteMp, guestLockHp, freezeCountdown, lockCt,
                            alwaysMove, alwaysAct, maxMoveJump, instantCast) =
                            (false, false, false, false, false, false, false, false, false);
                }
                catch (Exception ex)
                {
                    // Any other exception is logged in full first, then handled the same way as a
                    // connection failure.
                    LogUnexpected(ex);
                    process?.Dispose(); process = null;
                    turnPlayers = []; snapshot = null; cached = null; rewards.Reset(); turnWriteFailed = false;
                    if (!keepOptions)
                        (lockHp, infiniteMp, guestLockHp, freezeCountdown, lockCt,
                            alwaysMove, alwaysAct, maxMoveJump, instantCast) =
                            (false, false, false, false, false, false, false, false, false);
                }
            }
            // Raised outside the lock; after a failure, subscribers receive null despite the
            // suppression operator.
            SnapshotChanged?.Invoke(snapshot!);
            try { await Task.Delay(snapshot is null ? 2000 : 200, cancellation.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Reads a complete snapshot from any memory source. Stat and skill tables load once per call,
    /// and when either fails to load, the matching per-unit rules are null. Roster addresses use
    /// checked arithmetic, so overflow throws instead of wrapping.
    /// </summary>
    public static GameSnapshot ReadSnapshot(IMemorySource source, ulong moduleBase, long generation, FftLayout layout)
    {
        uint gil = BinaryPrimitives.ReadUInt32LittleEndian(source.ReadBytes(moduleBase + FftLayout.Gil, 4));
        var units = new List<UnitSnapshot>();
        var tables = StatTables.TryLoad(source, moduleBase);
        var skillTables = SkillTables.TryLoad(source, moduleBase);
        for (int slot = 0; slot < layout.RosterCount; slot++)
        {
            var row = source.ReadBytes(checked(moduleBase + FftLayout.Roster + (ulong)(slot * layout.RosterStride)), FftLayout.UnitSize);
            // A marker byte of 0xFF means an empty slot; kept units retain their slot index, so a
            // roster can read 0, 1, 3.
            if (row[FftLayout.SlotMarker] != 0xFF) units.Add(new UnitSnapshot(slot, row, tables?.ReadUnit(row), skillTables?.ReadUnit(row)));
        }
        var inventory = source.ReadBytes(moduleBase + FftLayout.Inventory, FftLayout.InventoryCount);
        var battle = BattleRules.Read(source, moduleBase);
        var poaching = source.ReadBytes(moduleBase + FftLayout.Poaching, FftLayout.PoachingCount);
        // Option fields hold defaults here, and multipliers are 1; PollAsync overlays the live
        // values.
        return new GameSnapshot(generation, gil, units, inventory, battle, false, false, null, false, false, false,
            1, 1, poaching, false, false, false, false, 0, null);
    }
    /// <summary>
    /// Applies user edits only on the connection the caller saw. Any rejection, failed edit or
    /// thrown exception resets rewards with a notice, and a rejection returns one failed result per
    /// edit.
    /// </summary>
    public IReadOnlyList<WriteResult> Write(long expectedGeneration, IReadOnlyList<MemoryEdit> edits)
    {
        IReadOnlyList<WriteResult> Failed(string error)
        {
            rewards.Reset(Localizer.T("core.rewards.writeFailedReset"));
            return edits.Select(edit => new WriteResult(edit, error, null)).ToArray();
        }
        lock (gate)
        {
            try
            {
                if (process is null || generation != expectedGeneration) return Failed(Localizer.T("core.error.connectionChanged"));
                if (edits.Any(edit => edit.SkillIdentity is not null))
                {
                    // Edits carrying a skill identity are applied only when the module file's
                    // SHA-256 equals the fixed hash below.
                    using var file = File.OpenRead(process.ModulePath);
                    if (Convert.ToHexString(SHA256.HashData(file)) != "937233F7FE76182A665C487C8802F5CEC6662DDD09967E87CD09FB146FC6B5D5")
                        return Failed(Localizer.T("core.error.versionUnverified"));
                }
                // Set before applying so the next poll rereads memory even if only some edits
                // succeed.
                refreshRequested = true;
                var results = ApplyEdits(process, process.WriteBytes, process.ModuleBase, edits, layout, generation);
                if (results.Any(result => result.Error is not null)) rewards.Reset(Localizer.T("core.rewards.writeFailedReset"));
                return results;
            }
            catch { rewards.Reset(Localizer.T("core.rewards.writeFailedReset")); throw; }
        }
    }
    /// <summary>
    /// Cancels both loops, then releases the process under gate so a tick or poll cannot be using
    /// it at the same moment.
    /// </summary>
    public void Dispose()
    {
        cancellation.Cancel();
        lock (gate) { process?.Dispose(); process = null; turnPlayers = []; }
    }
}
/// <summary>
/// Maps file offsets in the loaded module to RVAs, using the PE section table read from memory.
/// Read checks the MZ and PE signatures and the header offset, allows 1 to 96 sections, and stores
/// each section's raw pointer, raw size and virtual address from bytes 20, 16 and 12 of its 40-byte
/// header.
/// </summary>
public sealed class PeFileMap
{
    private readonly (uint Raw, uint Size, uint Rva)[] sections;
    private PeFileMap((uint Raw, uint Size, uint Rva)[] sections) => this.sections = sections;
    public static PeFileMap Read(IMemorySource source, ulong moduleBase)
    {
        byte[] dos = source.ReadBytes(moduleBase, 64);
        if (BinaryPrimitives.ReadUInt16LittleEndian(dos) != 0x5A4D) throw new InvalidDataException("DOS header missing");
        uint pe = BinaryPrimitives.ReadUInt32LittleEndian(dos.AsSpan(0x3C));
        if (pe < 64 || pe > 0x100000) throw new InvalidDataException("Invalid PE header offset");
        byte[] header = source.ReadBytes(checked(moduleBase + pe), 24);
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != 0x00004550) throw new InvalidDataException("PE signature missing");
        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6));
        ushort optionalSize = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(20));
        if (count is < 1 or > 96) throw new InvalidDataException("Invalid PE section count");
        // The section table starts after the 4-byte signature, the 20-byte file header and the
        // optional header, whose size comes from byte 20.
        byte[] table = source.ReadBytes(checked(moduleBase + pe + 24 + optionalSize), count * 40);
        var sections = new (uint, uint, uint)[count];
        for (int index = 0; index < count; index++)
        {
            var item = table.AsSpan(index * 40, 40);
            sections[index] = (BinaryPrimitives.ReadUInt32LittleEndian(item[20..]),
                BinaryPrimitives.ReadUInt32LittleEndian(item[16..]), BinaryPrimitives.ReadUInt32LittleEndian(item[12..]));
        }
        return new PeFileMap(sections);
    }
    /// <summary>
    /// Returns the RVA from the first section whose raw range holds the whole span. For example,
    /// with Raw 0x400 and Rva 0x1000, offset 0x500 maps to 0x1100. Sums are done in ulong so they
    /// cannot overflow.
    /// </summary>
    public ulong ToRva(uint fileOffset, int length)
    {
        if (length < 1) throw new InvalidDataException("Invalid table length");
        foreach (var section in sections)
        {
            if (fileOffset >= section.Raw && (ulong)fileOffset + (uint)length <= (ulong)section.Raw + section.Size)
                return (ulong)section.Rva + fileOffset - section.Raw;
        }
        throw new InvalidDataException("File offset is outside PE raw sections");
    }
}
/// <summary>
/// Decodes per-unit growth, multipliers, equipment bonuses, move and jump from tables in the module
/// image. Each record is cached by offset and length, and because ReadSnapshot builds a new
/// instance on each call, the cache lasts for one snapshot.
/// </summary>
public sealed class StatTables
{
    private readonly IMemorySource source;
    private readonly ulong moduleBase;
    private readonly PeFileMap map;
    private readonly Dictionary<(uint Offset, int Length), byte[]> records = [];
    private StatTables(IMemorySource source, ulong moduleBase, PeFileMap map)
    {
        this.source = source; this.moduleBase = moduleBase; this.map = map;
    }
    public static StatTables? TryLoad(IMemorySource source, ulong moduleBase)
    {
        try { return new StatTables(source, moduleBase, PeFileMap.Read(source, moduleBase)); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or Win32Exception or OverflowException) { return null; }
    }
    private byte[] Read(uint fileOffset, int length)
    {
        var key = (fileOffset, length);
        if (!records.TryGetValue(key, out var bytes))
        {
            bytes = source.ReadBytes(checked(moduleBase + map.ToRva(fileOffset, length)), length);
            if (bytes.Length != length) throw new IOException("Truncated stat table");
            records[key] = bytes;
        }
        return bytes;
    }
    /// <summary>
    /// Any read failure, or an equipment id above 0xFF, yields null instead of partial rules.
    /// </summary>
    public UnitStatRules? ReadUnit(byte[] unit)
    {
        try
        {
            var job = Read((uint)(0x784230 + unit[FftLayout.Job] * 0x31), 0x31);
            // Growth and multiplier bytes alternate: for i = 2, the growth is at 18 and the
            // multiplier at 19.
            var growth = Enumerable.Range(0, 5).Select(i => job[14 + i * 2]).ToArray();
            var multipliers = Enumerable.Range(0, 5).Select(i => job[15 + i * 2]).ToArray();
            var bonus = new int[5];
            int move = job[0x18];
            // Only the low 7 bits of the job's jump byte count.
            int jump = job[0x19] & 0x7F;
            for (int slot = 0; slot < 7; slot++)
            {
                ushort value = BinaryPrimitives.ReadUInt16LittleEndian(unit.AsSpan(FftLayout.Equipment + slot * 2));
                // 0xFF marks an empty equipment slot.
                if (value == 0xFF) continue;
                if (value > 0xFF) return null;
                var item = Read((uint)(ItemTables.Common + value * 0xC), 0xC);
                // Byte 7 of the 12-byte item record selects a 0x1A-byte bonus record; its first
                // five bytes add to three stats, move and jump.
                var changes = Read((uint)(ItemTables.Bonus + item[7] * 0x1A), 0x1A);
                bonus[3] += changes[0]; bonus[4] += changes[1]; bonus[2] += changes[2];
                move += changes[3]; jump += changes[4];
                // Items with either of the 0x30 type bits also add a 2-byte armor record to the
                // first two bonus stats.
                if ((item[3] & 0x30) != 0)
                {
                    var armor = Read((uint)(ItemTables.Armor + item[4] * 2), 2);
                    bonus[0] += armor[0]; bonus[1] += armor[1];
                }
            }
            // Jump is capped at 7 after equipment bonuses are added.
            return new UnitStatRules(growth, multipliers, bonus, move, Math.Min(7, jump));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or Win32Exception or OverflowException) { return null; }
    }
}
/// <summary>
/// Copies the job table (174 records of 49 bytes) and the command table (176 groups of 25 bytes)
/// from the module. It returns null unless both land at the expected RVAs with their full lengths.
/// These counts set the bounds checked in ReadUnit: jobs below 174, groups below 176.
/// </summary>
public sealed class SkillTables
{
    private readonly byte[] jobs;
    private readonly byte[] commands;
    private SkillTables(byte[] jobs, byte[] commands) => (this.jobs, this.commands) = (jobs, commands);
    public static SkillTables? TryLoad(IMemorySource source, ulong moduleBase)
    {
        try
        {
            var map = PeFileMap.Read(source, moduleBase);
            const uint jobFile = 0x784230, commandFile = 0x67D210;
            ulong jobRva = map.ToRva(jobFile, 8526), commandRva = map.ToRva(commandFile, 4400);
            if (jobRva != 0x785E30UL || commandRva != 0x67E210UL) return null;
            var jobs = source.ReadBytes(moduleBase + jobRva, 8526);
            var commands = source.ReadBytes(moduleBase + commandRva, 4400);
            return jobs.Length == 8526 && commands.Length == 4400 ? new SkillTables(jobs, commands) : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or Win32Exception or OverflowException) { return null; }
    }
    /// <summary>
    /// Bits are most significant first; position 3 is byte 0, mask 0x10.
    /// </summary>
    public static bool Learned(byte[] bytes, int start, int position) =>
        (bytes[start + position / 8] & (0x80 >> position % 8)) != 0;
    /// <summary>
    /// The first 3 bytes of a group record are flags and the next 22 are low id bytes; a set flag
    /// adds 256, so low byte 0x10 with its flag set gives 272.
    /// </summary>
    private int[] Abilities(int group) => Enumerable.Range(0, 22)
        .Select(position => commands[group * 25 + 3 + position] + (Learned(commands, group * 25, position) ? 256 : 0))
        .ToArray();
    /// <summary>
    /// Reads the unit's secondary group (byte 0) and four 16-bit main values from its job record.
    /// The per-job lists and combos are built only for a unit whose character byte is 1, 128 or
    /// 129, whose job is 74 to 93 (or job 1 for character 1), and whose secondary group is valid.
    /// </summary>
    public UnitSkillRules? ReadUnit(byte[] unit)
    {
        if (unit.Length < FftLayout.UnitSize || unit[FftLayout.Job] >= 174) return null;
        byte currentJob = unit[FftLayout.Job], secondJob = jobs[currentJob * 49];
        var main = new[] { 1, 3, 5, 7 }.Select(offset =>
            (int)BinaryPrimitives.ReadUInt16LittleEndian(jobs.AsSpan(currentJob * 49 + offset))).ToArray();
        bool premium = unit[FftLayout.Character] is 1 or 128 or 129 && ((currentJob >= 74 && currentJob <= 93)
            || (unit[FftLayout.Character] == 1 && currentJob == 1))
            && secondJob > 0 && secondJob < 176;
        var list = new List<SkillJob>();
        var combos = new List<int>();
        if (!premium) return new UnitSkillRules(secondJob, list, combos, main, false);
        for (int index = 0; index < 20; index++)
        {
            // Index 0 maps to job 1 for character 1; every other index maps to job 74 plus the
            // index, and each uses its own 3-byte learned field.
            int current = index == 0 && unit[FftLayout.Character] == 1 ? 1 : 74 + index;
            byte job = jobs[current * 49];
            // One invalid group anywhere drops the whole list and reports the unit as not
            // qualifying.
            if (job >= 176) return new UnitSkillRules(secondJob, [], [], main, false);
            var abilities = Abilities(job);
            var enabled = abilities.Where((id, position) => id is > 0 and < 510 && Learned(unit, FftLayout.LearnedSkills + index * 3, position)).ToArray();
            list.Add(new SkillJob(index, current, job, abilities.Where(id => id is > 0 and < 510).ToArray(), enabled));
            bool passiveAvailable = (current != 91 || (unit[FftLayout.GenderFlags] & 0x40) == 0) && (current != 92 || (unit[FftLayout.GenderFlags] & 0x80) == 0);
            // A group counts as a combo if it is nonzero, differs from the secondary, is not job
            // 93, is allowed by the gender flags, its job is available, and one of its first 16
            // abilities with id 1 to 421 is learned.
            if (job != 0 && job != secondJob && current != 93 && passiveAvailable &&
                Learned(unit, FftLayout.AvailableJobs, index) && abilities.Take(16).Where((id, position) => id > 0 && id < 422 && Learned(unit, FftLayout.LearnedSkills + index * 3, position)).Any())
                combos.Add(job);
        }
        return new UnitSkillRules(secondJob, list, combos, main, true)
        {
            Learning = LearningPlan(unit, list),
            HackSecondary = new[] { 0 }.Concat(list.Select(job => job.GroupId).Where(group => group != 0)).Distinct().ToArray(),
        };
    }
    /// <summary>
    /// The plan covers the first 16 positions of the group in the secondary slot with ids 1..421,
    /// the same range the combos above count; a job the unit's gender flags forbid gets none.
    /// </summary>
    private SkillLearningPlan? LearningPlan(byte[] unit, IReadOnlyList<SkillJob> list)
    {
        // Finds the listed job whose group matches the unit's secondary skill byte.
        var job = list.FirstOrDefault(item => item.GroupId == unit[FftLayout.SecondarySkill]);
        if (unit[FftLayout.SecondarySkill] == 0 || job is null || (job.JobId == 91 && (unit[FftLayout.GenderFlags] & 0x40) != 0) || (job.JobId == 92 && (unit[FftLayout.GenderFlags] & 0x80) != 0))
            return null;
        int start = FftLayout.LearnedSkills + job.Index * 3;
        var abilities = Abilities(job.GroupId);
        var actions = new List<LearningAction>();
        ushort mask = 0;
        for (int position = 0; position < 16; position++)
        {
            if (abilities[position] is < 1 or > 421) continue;
            actions.Add(new LearningAction(position, abilities[position], Learned(unit, start, position)));
            // Position 10 is byte 1, bit 0x20, which is 0x2000 in the low-byte-first value.
            mask |= (ushort)((0x80 >> position % 8) << 8 * (position / 8));
        }
        // Carries the current first two learned bytes read low byte first, the third byte, the
        // mask, and the group's full 25-byte record as hex.
        return new SkillLearningPlan(job.GroupId, job.Index, BinaryPrimitives.ReadUInt16LittleEndian(unit.AsSpan(start)),
            unit[start + 2], mask, Convert.ToHexString(commands, job.GroupId * 25, 25), actions);
    }
}
/// <summary>
/// Counts consecutive failures. Register returns true once per run of threshold failures and
/// restarts the count; with a threshold of 5, failures 1 to 4 return false, the fifth returns true,
/// and any success resets the count to 0.
/// </summary>
public sealed class FailureStreak
{
    private readonly int threshold;
    public FailureStreak(int threshold) => this.threshold = threshold;
    public int Count { get; private set; }
    public bool Register(bool failed)
    {
        if (!failed) { Count = 0; return false; }
        Count++;
        if (Count < threshold) return false;
        Count = 0; return true;
    }
}
