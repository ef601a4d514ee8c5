/*
 * Follows the game folder of the attached process and fills the given GameTextCatalog from it:
 * the text tables of the chosen language under text/<code>/, and the equipment stats that
 * EquipmentStatsReader reads from the executable beside them.
 */
using System.Text.Json;
using FftTrainer.Core;

namespace FftTrainer.GameFiles;

public sealed class GameTextService(GameTextCatalog catalog)
{
    private readonly EquipmentStatsReader equipment = new();

    public string? GameRoot { get; private set; }

    /// <summary>
    /// Takes the executable's folder as the game root. A null path (no game attached) keeps the
    /// current root, so names stay while the game restarts. Returns whether the root changed.
    /// </summary>
    public bool SetGameRootFromExecutable(string? executablePath)
    {
        if (executablePath is null) return false;
        var root = Path.GetDirectoryName(Path.GetFullPath(executablePath));
        if (string.Equals(root, GameRoot, StringComparison.OrdinalIgnoreCase)) return false;
        GameRoot = root;
        return true;
    }

    public void Load(UiLanguage language)
    {
        GameTextData? data = null;
        if (GameRoot is not null)
        {
            try { data = GameTextData.Read(Path.Combine(GameRoot, "text", language.Code)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { }
        }
        // Unreadable tables leave the catalog empty, so names fall back to numbered text.
        catalog.Load(data);
        catalog.LoadEquipment(equipment.Load(GameRoot));
    }
}
