// The real GameSession against the stand-in game process, through the kernel32 stub.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using FftTrainer.Core;

namespace FftTrainer.Tests;

public class GameSessionStandInTests
{
    [Fact]
    public async Task SessionPollsTheGameAndWritesStagedChangesIntoTheImage()
    {
        using var game = new RunningGame();
        using var session = new GameSession();
        var snapshots = new BlockingCollection<GameSnapshot?>();
        session.SnapshotChanged += snapshot => snapshots.Add(snapshot);
        session.Start();
        GameSnapshot? snapshot = null;
        while (snapshot is null) Assert.True(snapshots.TryTake(out snapshot, 10_000));

        var trainer = new TrainerViewModel(session);
        trainer.ApplySnapshot(snapshot);
        Assert.True(trainer.IsConnected);
        Assert.Equal(1234u, trainer.Gil.Value);
        Assert.Equal(10u, Assert.Single(trainer.Units).Level.Value);
        trainer.Gil.Value = 99_999;
        trainer.Units[0].Level.Value = 20;
        await trainer.WriteAsync();
        // A successful write accepts the fields, so nothing stays pending.
        Assert.Empty(trainer.Pending);
        Assert.Equal(99_999u, BinaryPrimitives.ReadUInt32LittleEndian(game.Read(FftLayout.Gil, 4)));
        Assert.Equal(20, game.Read(FftLayout.Roster + FftLayout.Level, 1)[0]);

        // A generation one older than the snapshot's is refused: the single result carries an
        // error, and memory keeps 99,999 instead of 5.
        var stale = session.Write(snapshot.Generation - 1, [new MemoryEdit(FftLayout.Gil, 4, 99_999, 5)]);
        Assert.NotNull(Assert.Single(stale).Error);
        Assert.Equal(99_999u, BinaryPrimitives.ReadUInt32LittleEndian(game.Read(FftLayout.Gil, 4)));
    }
}
