// One test per job of the core, through TrainerViewModel and the real classes over the stand-in
// memory image, then the rules those jobs rest on.
using System.Buffers.Binary;
using FftTrainer.Core;
using FftTrainer.GameFiles;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FftTrainer.Tests;

public class JobTests
{
    /// <summary>
    /// Start of slot 0's unit record in the image; Spec puts its first eight bytes here,
    /// Experience, Level, Brave and Faith at Unit + 28..31, and skill bits at Unit + 50.
    /// </summary>
    const int Unit = 0x11A7D10;

    [Fact]
    public async Task UnitFieldsJpAndJobLevelsAreWritten()
    {
        var game = new MemoryGame();
        var trainer = game.Trainer();
        var unit = Assert.Single(trainer.Units);
        Assert.Equal((10u, 70u, 60u), (unit.Level.Value, unit.Brave.Value, unit.Faith.Value));
        unit.Brave.Value = 80;
        unit.Experience.Value = 50;
        var grants = new List<bool>();
        // Records every HasGrant change on the first job, so the Distinct check proves the flag
        // went true and then false, in that order.
        unit.Jobs[0].PropertyChanged += (_, e) => { if (e.PropertyName == nameof(JobViewModel.HasGrant)) grants.Add(unit.Jobs[0].HasGrant); };
        unit.Jobs[0].Add500.Execute(null);
        unit.Jobs[0].LevelUp.Execute(null);
        Assert.Contains(unit.Brave, trainer.Pending);
        await trainer.WriteAsync();
        // Spec starts these bytes as 05 0A 46 3C (Experience 5, Level 10, Brave 70, Faith 60);
        // only Experience and Brave were edited, so Level and Faith must come back unchanged.
        Assert.Equal([50, 10, 80, 60], game.Memory[(Unit + 28)..(Unit + 32)]);
        // Job 0's JP is stored as a little-endian u16 at Unit + 128.
        Assert.Equal(unit.Jobs[0].Jp.Value, BinaryPrimitives.ReadUInt16LittleEndian(game.Memory.AsSpan(Unit + 128)));
        Assert.True(unit.Jobs[0].Jp.Value >= 500);
        // The job level raised by LevelUp sits in the high nibble of Unit + 116.
        Assert.NotEqual(0, game.Memory[Unit + 116] >> 4);
        Assert.Empty(trainer.Pending);
        Assert.Equal([true, false], grants.Distinct());
    }

    [Fact]
    public async Task SecondarySkillAndSkillLearningAreWritten()
    {
        var game = new MemoryGame();
        var trainer = game.Trainer();
        var unit = trainer.Units[0];
        var secondary = unit.SkillSlots[0];
        // Slot 0 offers only ids 0 and 6, so 7 is refused until SecondaryHackEnabled is set.
        Assert.Equal([0, 6], secondary.Candidates.Select(candidate => candidate.Id));
        Assert.False(secondary.Select(7));
        secondary.SecondaryHackEnabled = true;
        Assert.True(secondary.Select(7));
        // The hacked choice needs confirmation: a write without dangerConfirmed leaves Unit + 7 at
        // its Spec value 5, and only the confirmed write stores 7.
        Assert.True(trainer.NeedsConfirmation);
        await trainer.WriteAsync();
        Assert.Equal(5, game.Memory[Unit + 7]);
        await trainer.WriteAsync(dangerConfirmed: true);
        Assert.Equal(7, game.Memory[Unit + 7]);

        trainer.ApplySnapshot(game.Snapshot() with { Generation = 1 });
        secondary.Select(5);
        await trainer.WriteAsync(true);
        trainer.ApplySnapshot(game.Snapshot());
        Assert.True(unit.Learning.BeginPreview());
        // Unit + 50 starts at 0x80; the preview adds two skills, so after the confirmed write the
        // byte reads 0xE0 = 0x80 | 0x40 | 0x20.
        Assert.Equal(2, unit.Learning.Preview!.AddedCount);
        Assert.True(trainer.StageLearning());
        Assert.True(trainer.NeedsConfirmation);
        await trainer.WriteAsync(true);
        Assert.Equal(0xE0, game.Memory[Unit + 50]);
        // The same learned byte is also written at 0x02C82198 + 50.
        Assert.Equal(0xE0, game.Memory[0x02C82198 + 50]);
    }

    [Fact]
    public async Task ItemsFilterSearchAndFillToNinetyNine()
    {
        var game = new MemoryGame();
        var trainer = game.Trainer();
        // Item counts sit at 0x11A7C00 + id; Spec gives id 1 a count of 2 and id 240 (0xF0) a
        // count of 3.
        Assert.Equal([1, 240], trainer.VisibleItems.Select(item => item.Id));
        trainer.ShowConsumables.Execute(null);
        Assert.Equal(240, Assert.Single(trainer.VisibleItems).Id);
        trainer.ShowAllCategories.Execute(null);
        trainer.ShowAllItems = true;
        // Searching by hex id narrows the view to item 240, so MaxVisibleItems fills only that one
        // and item 1 keeps its count of 2.
        trainer.ItemSearch = "0xF0";
        trainer.MaxVisibleItems.Execute(null);
        trainer.ShowPoaching.Execute(null);
        trainer.ItemSearch = "";
        Assert.Equal(96, trainer.VisibleItems.Count);
        await trainer.WriteAsync();
        Assert.Equal(99, game.Memory[0x11A7C00 + 240]);
        Assert.Equal(2, game.Memory[0x11A7C00 + 1]);
    }

    [Fact]
    public async Task BattleWeakenFillCtHelpersAndKeptOptions()
    {
        // Battle options are kept in this JSON file; the same path is handed to the restarted
        // trainer at the end.
        var preferences = Path.Combine(Directory.CreateTempSubdirectory().FullName, "battle.json");
        var game = new MemoryGame();
        var trainer = game.Trainer(preferences);
        Assert.True(trainer.InBattle);
        Assert.Equal((1, 1), (trainer.Allies.Count, trainer.Enemies.Count));
        // Weakening takes the enemy record at 0x1853EE0 from 80 to 1 at offset 0x30; FillPlayerCt
        // takes the ally byte at 0x1853CE0 + 0x41 from 50 to 100.
        trainer.WeakenEnemies.Execute(null);
        trainer.FillPlayerCt.Execute(null);
        await trainer.WriteAsync();
        Assert.Equal(1, BinaryPrimitives.ReadUInt16LittleEndian(game.Memory.AsSpan(0x1853EE0 + 0x30)));
        Assert.Equal(100, game.Memory[0x1853CE0 + 0x41]);
        var ally = trainer.Allies[0];
        var levels = new List<string>();
        ally.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(BattleUnitViewModel.Level)) levels.Add(ally.Level); };
        // Offset 41 is decimal; a new snapshot carrying level 12 must raise PropertyChanged for
        // Level with the localized short text.
        game.Memory[0x1853CE0 + 41] = 12;
        trainer.ApplySnapshot(game.Snapshot());
        Assert.Contains(Localizer.F("core.unit.levelShort", 12), levels);

        trainer.KeepBattleOptions = true;
        // Setting LockHp reaches the session's SetBattleOptions, which MemoryGame records in its
        // LockHp property.
        trainer.LockHp = true;
        Assert.True(game.LockHp);
        // With lockHp, Maintain raises the ally's value at offset 0x30 from 50 to the 60 held at
        // offset 0x32.
        var edits = BattleRules.Maintain(BattleRules.Read(game, 0), lockHp: true, infiniteMp: false);
        GameSession.ApplyEdits(game, (address, bytes) => bytes.CopyTo(game.Memory, (int)address), 0, edits);
        Assert.Equal(60, BinaryPrimitives.ReadUInt16LittleEndian(game.Memory.AsSpan(0x1853CE0 + 0x30)));
        // A new trainer over the same bytes and preferences file reads both flags back, showing
        // they were saved.
        var restarted = new MemoryGame(game.Memory).Trainer(preferences);
        Assert.True(restarted.KeepBattleOptions && restarted.LockHp);
    }

    [Fact]
    public async Task RiskyWriteNeedsConfirmationBacksUpAndUndoReverts()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        // Lays out a save folder under a temporary home so SaveBackups has one save.bin to copy.
        var saves = Path.Combine(home, "My Games", "FINAL FANTASY TACTICS - The Ivalice Chronicles", "Steam", "7656");
        Directory.CreateDirectory(saves);
        File.WriteAllText(Path.Combine(saves, "save.bin"), "save");
        var backups = new SaveBackups(home, home);
        var game = new MemoryGame();
        var trainer = game.Trainer(backups: backups);
        trainer.Units[0].Faith.Value = 99;
        trainer.Gil.Value = 5;
        // The staged batch needs confirmation, so the unconfirmed write leaves Faith at its Spec
        // value 60.
        Assert.True(trainer.NeedsConfirmation);
        await trainer.WriteAsync();
        Assert.Equal(60, game.Memory[Unit + 31]);
        // Undo puts the view model back to the value read from memory and leaves Pending empty.
        trainer.Undo.Execute(null);
        Assert.Equal(60u, trainer.Units[0].Faith.Value);
        Assert.Empty(trainer.Pending);
        trainer.Units[0].Faith.Value = 99;
        // The confirmed write stores 99 and leaves exactly one save.bin somewhere under
        // BackupDirectory.
        await trainer.WriteAsync(dangerConfirmed: true);
        Assert.Equal(99, game.Memory[Unit + 31]);
        Assert.NotNull(backups.LastBackup);
        Assert.True(File.Exists(Directory.GetFiles(backups.BackupDirectory, "save.bin", SearchOption.AllDirectories).Single()));
    }

    [Fact]
    public void LanguageSwitchChangesStatusTextAndItemName()
    {
        var game = new MemoryGame();
        // Localizer.Instance is shared across tests, so English is set before the trainer is built
        // and restored in finally.
        Localizer.Instance.Language = UiLanguage.English;
        var trainer = game.Trainer();
        var potion = trainer.Items.Single(item => item.Id == 240);
        Assert.Equal(("Connected to the game", "Potion"), (trainer.ConnectionText, potion.Name));
        try
        {
            Localizer.Instance.Language = UiLanguage.ChineseSimplified;
            // potion is the same object as before, so its Name changes in place after
            // RefreshLanguage.
            trainer.RefreshLanguage();
            Assert.Equal(("已连接游戏", "药水"), (trainer.ConnectionText, potion.Name));
        }
        finally { Localizer.Instance.Language = UiLanguage.English; }
        // An unknown key comes back wrapped in brackets rather than throwing.
        Assert.Equal("[core.no.such.key]", Localizer.T("core.no.such.key"));
    }

    [Fact]
    public async Task PortraitsAreExtractedOnceAndResolved()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        var output = Path.Combine(home, "FftTrainer", "portraits");
        var cache = new PortraitCache(output);
        int updates = 0;
        cache.Updated += () => updates++;
        var root = Path.Combine(StandIn.Root, "stubs", "game");
        // Extracts portraits from the stub game folder into output, after which the catalog
        // resolves a face and a job illustration file for identity (1, 1, male).
        await cache.Ensure(root);
        Assert.True(PortraitExtractor.IsUpToDate(root, output));
        var paths = PortraitCatalog.Load(Path.Combine(home, "none"), home).Resolve(new PortraitIdentity(1, 1, "male"));
        Assert.True(File.Exists(paths.Face) && File.Exists(paths.JobIllustration));
        // A second cache over the same, already extracted output runs Ensure again; the counter
        // stays at one.
        await new PortraitCache(output).Ensure(root);
        Assert.Equal(1, updates);
    }

    [Fact]
    public void EquipmentStatsReachTheItemDetails()
    {
        // A zeroed executable with only a few table bytes set; Parse reads WP 8 and weapon evade
        // 10 from the weapon table and a PA bonus of 1, and the summary joins them with " · ".
        var executable = new byte[0x900000];
        executable[ItemTables.Common + 12 + 3] = 0x80;
        executable[ItemTables.Weapon + 4] = 8;
        executable[ItemTables.Weapon + 5] = 10;
        executable[ItemTables.Bonus] = 1;
        var text = new GameTextCatalog();
        text.LoadEquipment(EquipmentStatsReader.Parse(executable));
        var dagger = new InventoryItemViewModel(1, 2, text);
        Assert.Equal($"{Localizer.T("core.item.stats.wp")} 8 · {Localizer.T("core.item.stats.weaponEvade")} 10% · {Localizer.T("core.stat.pa")} +1", dagger.StatSummary);
    }

    [Fact]
    public void PatternScanFindsWildcardMatchesAcrossBlocks()
    {
        var game = new MemoryGame(new byte[64]);
        // The bytes 48 8B ?? 05 span offsets 30..33, crossing the 32-byte block boundary; ??
        // matches the zero at 32, so only offset 30 is reported.
        game.Memory[30] = 0x48; game.Memory[31] = 0x8B; game.Memory[33] = 0x05;
        var found = AobScanner.Scan(game, new AobPattern("48 8B ?? 05"), [new MemoryRegion(0, 64)], blockSize: 32);
        Assert.Equal([30UL], found);
    }

    [Fact]
    public void WritesOutsideTheirRulesAreRefused()
    {
        var game = new MemoryGame();
        void Write(ulong offset, byte[] bytes) => bytes.CopyTo(game.Memory, (int)offset);
        var learned = new MemoryEdit(Unit + 50, 1, 0x80, 0xFF);
        // Index 1 of the battle records is the enemy at 0x1853EE0; the edit tries 500 at offset
        // 0x30, and the check below shows its 80 stays.
        var overLimit = BattleRules.Read(game, 0)[1].Edit(0x30, 2, 500);
        // This edit carries a SkillIdentity and expects 5 at Unit + 7; it is refused and the byte
        // keeps 5.
        var staleSkill = new MemoryEdit(Unit + 7, 1, 5, 6, new SkillIdentity(0x80, 0, 75, 1));
        var results = GameSession.ApplyEdits(game, Write, 0, [learned, overLimit, staleSkill]);
        Assert.All(results, result => Assert.NotNull(result.Error));
        Assert.Equal([0x80, 0, 0x4A, 0, 0x80, 0, 0, 5], game.Memory[Unit..(Unit + 8)]);
        Assert.Equal(80, game.Memory[0x1853EE0 + 0x30]);
    }
}
