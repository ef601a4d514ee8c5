/*
 * Keeps per-table maps from id to a display name and an optional category, plus a separate map
 * from command id to command name, and answers name lookups from them. Load rebuilds every table
 * and the command map from a GameTextData object, while Parse replaces one named table from a JSON
 * array and, for the "jobs" table, merges command names into the existing command map. Each lookup
 * first tries these maps and otherwise falls back to GameData or to Localizer text, so callers
 * always receive a string, except from KnownUnitName.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace FftTrainer.Core;

public sealed class GameTextCatalog
{
    private Dictionary<string, Dictionary<int, TextEntry>> tables = [];
    private Dictionary<int, string> commands = [];

    public bool IsEmpty => tables.Count == 0;

    public void Load(GameTextData data)
    {
        // New maps are built and swapped in at the end, so a null argument clears the catalog and
        // IsEmpty becomes true.
        Dictionary<string, Dictionary<int, TextEntry>> next = [];
        Dictionary<int, string> commandNames = [];
        if (data != null)
        {
            next["unit-names"] = data.Units.ToDictionary(pair => pair.Key, pair => new TextEntry(pair.Value, null));
            next["jobs"] = data.Jobs.ToDictionary(pair => pair.Key, pair => new TextEntry(pair.Value, null));
            next["abilities"] = data.Abilities.ToDictionary(pair => pair.Key, pair => new TextEntry(pair.Value, null));
            // A missing category stays null, which later lets ItemCategory fall back to GameData.
            next["items"] = data.Items.ToDictionary(pair => pair.Key, pair => new TextEntry(pair.Value, data.ItemCategories.GetValueOrDefault(pair.Key)));
            foreach ((int id, string name) in data.Commands)
                commandNames[id] = name;

        }

        tables = next;
        commands = commandNames;
    }

    /// <summary>
    /// Non-array JSON leaves every map untouched, while an array replaces the whole named table
    /// even if no entry survives.
    /// </summary>
    public void Parse(string table, string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Array) return;
        Dictionary<int, TextEntry> parsed = [];
        foreach (JsonElement entry in document.RootElement.EnumerateArray())
        {
            // An entry is skipped unless it is an object with a non-negative integer "id". For
            // example, {"id": -1} and {"id": "5"} are both dropped.
            if (entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("id", out JsonElement id) ||
                id.ValueKind != JsonValueKind.Number || !id.TryGetInt32(out int key) || key < 0) continue;
            // The command name is recorded before the name check below, so a job with a blank name
            // still contributes its command. Later entries overwrite earlier ones with the same
            // command id.
            if (table == "jobs" && entry.TryGetProperty("jobCommandId", out JsonElement command) &&
                command.ValueKind == JsonValueKind.Number && command.TryGetInt32(out int commandId))
            {
                string? commandName = Text(entry, "jobCommandName");
                if (commandName is { Length: > 0 })
                    commands[commandId] = commandName;
            }

            string? name = Text(entry, "name");
            // Whitespace-only names are discarded, and a repeated id keeps the last entry.
            if (string.IsNullOrWhiteSpace(name)) continue;
            parsed[key] = new TextEntry(name, Text(entry, "categoryName"));
        }

        tables[table] = parsed;
    }

    /// <summary>
    /// Returns null when the property is absent or is not a JSON string.
    /// </summary>
    private static string? Text(JsonElement entry, string key) =>
        entry.TryGetProperty(key, out JsonElement element) && element.ValueKind == JsonValueKind.String ?
            element.GetString() : null;

    private TextEntry? Entry(string table, int id) =>
        tables.TryGetValue(table, out Dictionary<int, TextEntry>? values) ?
            values.GetValueOrDefault(id) : null;

    public bool HasAbility(int id) => Entry("abilities", id) != null;

    /// <summary>
    /// Id 0 is shown as "none", and only ids below 510 are looked up. For example, 509 uses the
    /// table or the generic fallback, while 510 always gets the special fallback, even if a table
    /// entry exists.
    /// </summary>
    public string AbilityName(int id) => id == 0 ? Localizer.T("core.skill.none") :
        id < 510 ? Entry("abilities", id)?.Name ?? Localizer.F("core.fallback.ability", id) :
        Localizer.F("core.fallback.abilitySpecial", id);

    public string SkillGroupName(int id) => id == 0 ? Localizer.T("core.skill.none") :
        commands.GetValueOrDefault(id) ?? Localizer.F("core.fallback.skillGroup", id);

    public string? KnownUnitName(int id) => Entry("unit-names", id)?.Name;

    public string UnitName(int id) => KnownUnitName(id) ?? GameData.UnitName(id);

    public string JobName(int id) => Entry("jobs", id)?.Name ?? GameData.JobName(id);

    public string ItemName(int id) => Entry("items", id)?.Name ?? GameData.ItemName(id);

    /// <summary>
    /// Ids 257 through 260 are always labelled with the bonus group, whatever the table says.
    /// </summary>
    public string ItemCategory(int id) => id is >= 257 and <= 260 ?
        Localizer.T("core.item.group.bonus") : Entry("items", id)?.Category ?? GameData.ItemCategory(id);

    public string ItemGroupKey(int id) => GameData.ItemGroupKey(id);

    public string ItemGroup(int id) => Localizer.T("core.item.group." + ItemGroupKey(id));

    /// <summary>
    /// Valid indices are 0 to 95, with two per poaching job. For example, index 5 selects
    /// PoachingJobIds[2], uses fallback number 3 and adds " ★" because the index is odd.
    /// </summary>
    public string PoachingName(int index)
    {
        if (index is < 0 or >= 96) throw new ArgumentOutOfRangeException(nameof(index));
        int id = GameData.PoachingJobIds[index / 2];
        return (Entry("jobs", id)?.Name ?? Localizer.F("core.fallback.poaching", index / 2 + 1)) +
            (index % 2 == 1 ? " ★" : "");
    }

    private sealed record TextEntry(string Name, string? Category);
}
