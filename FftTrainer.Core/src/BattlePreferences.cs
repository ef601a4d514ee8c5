/*
 * Keeps the trainer's battle toggles and its experience and JP multipliers as an immutable record
 * that round-trips through JSON, by default in the user's local application data folder. Load and
 * Save work independently. Load turns the listed read, access and format errors into the default
 * options, and Save quietly gives up on write or access errors.
 */
using System.Text.Json;

namespace FftTrainer.Core;

/// <summary>Persisted battle options.</summary>
public sealed record BattlePreferences(
    bool Keep = false,
    bool LockHp = false,
    bool InfiniteMp = false,
    bool GuestLockHp = false,
    bool FreezeCountdown = false,
    bool LockCt = false,
    bool AlwaysMove = false,
    bool AlwaysAct = false,
    bool MaxMoveJump = false,
    bool InstantCast = false,
    int ExperienceMultiplier = 1,
    int JpMultiplier = 1)
{
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FftTrainer", "battle-options.json");

    /// <summary>A missing or unreadable file gives the defaults, which keep nothing.</summary>
    public static BattlePreferences Load(string path)
    {
        try
        {
            // Deserialize returns null when the file holds the JSON literal null, so the fallback
            // keeps Load from ever returning null.
            return JsonSerializer.Deserialize<BattlePreferences>(File.ReadAllText(path)) ?? new BattlePreferences();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException)
        {
            return new BattlePreferences();
        }
    }

    public void Save(string path)
    {
        try
        {
            // The null-forgiving operator assumes the path has a directory part, as DefaultPath
            // does; creating that folder first lets the very first save succeed.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this));
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException)
        {
        }
    }
}
