/*
 * Copies every subfolder of the game's Steam save folder into a timestamped snapshot under local
 * application data. It copies at most once per ten minutes and keeps only the twenty newest
 * snapshots. The constructor sets LastBackup from the newest existing snapshot, so the throttle
 * carries over to a new instance. EnsureBackup builds each copy in a uniquely named partial folder
 * and renames it into place only when complete, and Completed accepts only names that parse as
 * timestamps, so half-written copies are never counted. A reparse point in a source or pruned
 * folder aborts the operation.
 */
using System.Globalization;

namespace FftTrainer.Core;

/// <summary>Rotating copies of the game's cloud-synchronised PC folder.</summary>
public sealed class SaveBackups
{
    /// <summary>
    /// Names have one-second resolution and must parse back exactly in Completed, so any other
    /// folder in the backup directory is ignored.
    /// </summary>
    private const string TimestampFormat = "yyyyMMdd-HHmmss";
    private readonly string steamDirectory;
    /// <summary>
    /// Supplies the time used both for the ten-minute throttle and for snapshot names; it defaults
    /// to local time.
    /// </summary>
    private readonly Func<DateTime> clock;

    public string BackupDirectory { get; }
    public DateTime? LastBackup { get; private set; }

    public SaveBackups(string? documents = null, string? localAppData = null,
        Func<DateTime>? clock = null)
    {
        steamDirectory = Path.Combine(documents ?? Environment.GetFolderPath(
                Environment.SpecialFolder.MyDocuments), "My Games", "FINAL FANTASY TACTICS - The Ivalice Chronicles",
            "Steam");
        BackupDirectory = Path.Combine(localAppData ?? Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "FftTrainer",
            "save-backups");
        this.clock = clock ?? (() => DateTime.Now);
        try
        {
            // Casting to DateTime? makes Max return null on an empty sequence instead of throwing,
            // so with no snapshots LastBackup stays null.
            LastBackup = Completed().Select(item => (DateTime?)item.Stamp).Max();
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private IEnumerable<(string Path, DateTime Stamp)> Completed()
    {
        // A missing backup folder counts as having no snapshots rather than as an error.
        if (!Directory.Exists(BackupDirectory)) return Array.Empty<(string, DateTime)>();
        // Names that fail TryParseExact, including the .partial- folders, are filtered out first,
        // so the ParseExact that follows always succeeds.
        return Directory.EnumerateDirectories(BackupDirectory)
            .Where(path => DateTime.TryParseExact(Path.GetFileName(path), TimestampFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            .Select(path =>
                (path, DateTime.ParseExact(Path.GetFileName(path), TimestampFormat,
                    CultureInfo.InvariantCulture)));
    }

    /// <summary>Takes one rotating copy unless the previous copy is still fresh.</summary>
    public string? EnsureBackup()
    {
        var now = clock();
        // A skipped backup and a successful one both return null; only a failure returns a
        // message. Example: with the last backup at 12:00:00, a call at 12:10:00 is skipped and a
        // call at 12:10:01 copies.
        if (LastBackup is { } last && now - last <= TimeSpan.FromMinutes(10)) return null;
        string? temporary = null;
        try
        {
            var directories = Directory.GetDirectories(steamDirectory);
            // An empty Steam folder is reported through the same catch path as any other failure.
            if (directories.Length == 0) throw new IOException(Localizer.T("core.backup.noSaves"));
            Directory.CreateDirectory(BackupDirectory);
            var destination = Path.Combine(BackupDirectory,
                now.ToString(TimestampFormat, CultureInfo.InvariantCulture));
            // The random suffix keeps the partial folder unique and makes its name unparseable as
            // a timestamp.
            temporary = destination + ".partial-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(temporary);
            foreach (var directory in directories)
                CopyDirectory(directory, Path.Combine(temporary, Path.GetFileName(directory)!));
            // The rename publishes the finished snapshot in one step. Clearing temporary
            // afterwards stops finally from deleting it.
            Directory.Move(temporary, destination);
            temporary = null;
            // LastBackup is set only after the move, so a failed copy does not start the
            // ten-minute wait.
            LastBackup = now;
            // Sorted newest first and skipping twenty, so the twenty-first snapshot and every
            // older one is deleted. A link found inside one throws before the recursive delete.
            foreach (var old in Completed().OrderByDescending(item => item.Stamp).Skip(20))
            {
                CheckLinks(old.Path);
                Directory.Delete(old.Path, recursive: true);
            }

            return null;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            // Failures come back as a localized message rather than an exception. This includes
            // link errors during pruning, which happen after the new snapshot and LastBackup are
            // already in place.
            return Localizer.F("core.backup.failed", exception.Message);
        }
        finally
        {
            if (temporary is not null)
            {
                try
                {
                    // Errors during cleanup are swallowed so they cannot replace the method's
                    // result.
                    Directory.Delete(temporary, recursive: true);
                }
                catch (Exception exception)
                    when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Throws IOException if the folder itself or any entry beneath it is a reparse point. Each
    /// entry is checked before recursing into it, so links are never followed.
    /// </summary>
    private static void CheckLinks(string directory)
    {
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new IOException(Localizer.T("core.backup.noLinks"));
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException(Localizer.T("core.backup.noLinks"));
            if ((attributes & FileAttributes.Directory) != 0) CheckLinks(entry);
        }
    }

    private static void CopyDirectory(string source, string destination)
    {
        // A link anywhere under the source aborts the whole backup through the IOException before
        // this level is copied.
        CheckLinks(source);
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
        foreach (var directory in Directory.EnumerateDirectories(source))
            CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
    }
}
