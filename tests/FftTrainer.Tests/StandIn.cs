// Test helpers: the stand-in memory image built by stubs/make_image.py, served either in memory
// (MemoryGame, a session that writes through GameSession.ApplyEdits) or by the stand-in game
// process and kernel32 stub (RunningGame).
using System.Diagnostics;
using FftTrainer.Core;

namespace FftTrainer.Tests;

static class StandIn
{
    /// <summary>
    /// Resolved once, on first use of StandIn; the stub game folder and the image script are found
    /// relative to it.
    /// </summary>
    public static string Root { get; } = FindRoot();

    static string FindRoot()
    {
        // Walks up from the test binaries' folder until a directory holds FftTrainer.sln.
        var directory = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(directory, "FftTrainer.sln"))) directory = Path.GetDirectoryName(directory)!;
        return directory;
    }

    /// <summary>Gil 1234; slot 0 a generic male Squire (name 1, Lv 10, Brave 70, Faith 60) with
    /// skill tables; 2 Daggers and 3 Potions; a battle with one ally and one enemy.</summary>
    public const string Spec = """
        0xD40110 u32 1234
        0x11A7D10 bytes 80 00 4A 00 80 00 00 05
        0x11A7D2C bytes 05 0A 46 3C
        0x11A7D3F bytes C0
        0x11A7D42 bytes 80 00 00 80
        0x11A7F40 u16 1
        0x11A7C01 u8 2
        0x11A7CF0 u8 3
        0x786C5A u8 5
        0x786C8B u8 6
        0x786CBC u8 7
        0x67E28D bytes 00 00 00 01 02 03
        0x67E2A6 bytes 00 00 00 04 05
        0x67E2BF bytes 00 00 00 06
        0x1853CE0 bytes 01 00 00 4A 00 00
        0x1853D10 u16 50
        0x1853D12 u16 60
        0x1853D21 u8 50
        0x1853EE0 bytes 02 00 60 4B 00 10
        0x1853F10 u16 80
        0x1853F12 u16 90
        """;

    /// <summary>
    /// Each call writes the spec into a new temporary folder and runs stubs/make_image.py with
    /// python3, so python3 must be on PATH; a nonzero exit fails the calling test, and the returned
    /// path points at image.bin in that folder.
    /// </summary>
    public static string Image(string spec = Spec)
    {
        var folder = Directory.CreateTempSubdirectory("fft-image").FullName;
        File.WriteAllText(Path.Combine(folder, "spec.txt"), spec);
        using var maker = Process.Start("python3", [Path.Combine(Root, "stubs", "make_image.py"), Path.Combine(folder, "spec.txt"), Path.Combine(folder, "image.bin")]);
        maker.WaitForExit();
        Assert.Equal(0, maker.ExitCode);
        return Path.Combine(folder, "image.bin");
    }
}

/// <summary>The image in memory at module base 0, written through the session's own write path.</summary>
sealed class MemoryGame(byte[] memory) : IMemorySource, IGameSession, IBattleSession
{
    /// <summary>
    /// The parameterless constructor builds a new image file each time, so such a MemoryGame starts
    /// from Spec with no earlier writes.
    /// </summary>
    public MemoryGame() : this(File.ReadAllBytes(StandIn.Image())) { }
    public byte[] Memory => memory;
    /// <summary>
    /// Stamped on each snapshot; Write passes the caller's expected generation to ApplyEdits.
    /// </summary>
    public long Generation { get; set; } = 1;
    /// <summary>
    /// Null until SetBattleOptions runs; after that it holds the hp flag, the only option recorded.
    /// </summary>
    public bool? LockHp { get; private set; }
    public event Action<GameSnapshot>? SnapshotChanged;
    /// <summary>
    /// The checked cast throws OverflowException for addresses above int.MaxValue, and a range past
    /// the array end throws from AsSpan.
    /// </summary>
    public byte[] ReadBytes(ulong address, int length) => memory.AsSpan(checked((int)address), length).ToArray();
    /// <summary>
    /// Module base 0, so image offsets are used directly as addresses.
    /// </summary>
    public GameSnapshot Snapshot() => GameSession.ReadSnapshot(this, 0, Generation, new FftLayout());
    /// <summary>
    /// Edits go through GameSession.ApplyEdits with the generation check, and accepted bytes are
    /// copied into the array at their address.
    /// </summary>
    public IReadOnlyList<WriteResult> Write(long expectedGeneration, IReadOnlyList<MemoryEdit> edits) =>
        GameSession.ApplyEdits(this, (address, bytes) => bytes.CopyTo(memory, checked((int)address)), 0, edits, null, expectedGeneration);
    public void SetBattleOptions(bool hp, bool mp, bool guestHp, bool freeze, bool ct, int experienceMultiplier = 1,
        int jpMultiplier = 1, bool alwaysMove = false, bool alwaysAct = false, bool maxMoveJump = false,
        bool instantCast = false, long optionsVersion = 0, bool keepOptions = false) => LockHp = hp;
    /// <summary>
    /// Loads game text from the stub game folder in the current Localizer language, then applies a
    /// snapshot so units, items and battle lists are filled before the test sees the trainer;
    /// preferences and backups may be null.
    /// </summary>
    public TrainerViewModel Trainer(string? preferences = null, SaveBackups? backups = null)
    {
        var text = new GameTextCatalog();
        var gameText = new GameFiles.GameTextService(text);
        gameText.SetGameRootFromExecutable(Path.Combine(StandIn.Root, "stubs", "game", "FFT_enhanced"));
        gameText.Load(Localizer.Instance.Language);
        var trainer = new TrainerViewModel(this, null, text, backups, preferences, gameText);
        trainer.ApplySnapshot(Snapshot());
        return trainer;
    }
}

/// <summary>The stand-in game process serving an image through the kernel32 stub.</summary>
sealed class RunningGame : IDisposable
{
    /// <summary>
    /// Each RunningGame builds its own image file.
    /// </summary>
    public string ImagePath { get; } = StandIn.Image();
    readonly Process process;

    /// <summary>
    /// Starts the stub game executable with the image path as its only argument.
    /// </summary>
    public RunningGame() => process = Process.Start(Path.Combine(StandIn.Root, "stubs", "game", "FFT_enhanced"), [ImagePath]);

    /// <summary>
    /// Reads from the image file on disk at the given offset, not from the process; ReadExactly
    /// throws if the file ends before length bytes.
    /// </summary>
    public byte[] Read(ulong offset, int length)
    {
        using var file = File.OpenRead(ImagePath);
        file.Position = (long)offset;
        var bytes = new byte[length];
        file.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Kills the stub process and waits for it to exit before releasing the handle.
    /// </summary>
    public void Dispose() { process.Kill(); process.WaitForExit(); process.Dispose(); }
}
