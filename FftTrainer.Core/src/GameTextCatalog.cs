/*
 * Holds localized game text tables keyed by numeric id and answers name lookups, falling back to
 * Localizer text when an entry is missing. Tables are filled all at once from a GameTextData
 * object, or one at a time from JSON arrays. Tables are stored by name: "unit-names", "jobs",
 * "abilities" and "items". Job command names and item descriptions live in separate maps that fill
 * as side effects of those loads. Equipment stats are attached separately through LoadEquipment.
 */
using System.Text.Json;
using FftTrainer.GameFiles;

namespace FftTrainer.Core;

public sealed class GameTextCatalog
{
    private Dictionary<string, Dictionary<int, TextEntry>> tables = [];
    private Dictionary<int, string> commands = [];
    private Dictionary<int, string> descriptions = [];
    private IReadOnlyDictionary<int, EquipmentStats>? equipment;

    internal void LoadEquipment(IReadOnlyDictionary<int, EquipmentStats>? data) => equipment = data;

    public EquipmentStats? ItemStats(int id) => equipment?.GetValueOrDefault(id);

    public string ItemDescription(int id) => descriptions.GetValueOrDefault(id) ?? "";

    public bool IsEmpty => tables.Count == 0;

    public void Load(GameTextData? data)
    {
        // New maps are built first and swapped in afterwards. Null data leaves every table empty,
        // so IsEmpty becomes true.
        var next = new Dictionary<string, Dictionary<int, TextEntry>>();
        var nextCommands = new Dictionary<int, string>();
        if (data is not null)
        {
            next["unit-names"] = data.Units.ToDictionary(pair => pair.Key, pair => new TextEntry(pair.Value, null));
            next["jobs"] = data.Jobs.ToDictionary(pair => pair.Key, pair => new TextEntry(pair.Value, null));
            next["abilities"] = data.Abilities.ToDictionary(pair => pair.Key, pair => new TextEntry(pair.Value, null));
            next["items"] = data.Items.ToDictionary(
                pair => pair.Key,
                pair => new TextEntry(pair.Value, data.ItemCategories.GetValueOrDefault(pair.Key)));
            foreach (var (id, name) in data.Commands) nextCommands[id] = name;
        }
        tables = next;
        commands = nextCommands;
        descriptions = data?.ItemDescriptions?.ToDictionary(pair => pair.Key, pair => GameTextData.CleanDescription(pair.Value)) ?? [];
    }

    public void Parse(string table, string json)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            return;
        var entries = new Dictionary<int, TextEntry>();
        // Item descriptions are reset before reading, so parsing items replaces them even when no
        // row has a description. Job command names are only ever added to, never cleared.
        if (table == "items") descriptions = [];
        foreach (var row in document.RootElement.EnumerateArray())
        {
            // Only object rows with a non-negative integer id are used. Other rows are ignored
            // without error.
            if (row.ValueKind != JsonValueKind.Object ||
                !row.TryGetProperty("id", out var idNode) ||
                idNode.ValueKind != JsonValueKind.Number ||
                !idNode.TryGetInt32(out var id) ||
                id < 0) continue;
            if (table == "jobs" && row.TryGetProperty("jobCommandId", out var commandNode) &&
                commandNode.ValueKind == JsonValueKind.Number && commandNode.TryGetInt32(out var commandId) &&
                Text(row, "jobCommandName") is { Length: > 0 } commandName)
                commands[commandId] = commandName;
            if (table == "items" && GameTextData.CleanDescription(Text(row, "description")) is { Length: > 0 } description)
                descriptions[id] = description;
            var name = Text(row, "name");
            // Blank names are dropped, so lookups for that id fall back to Localizer text.
            if (!string.IsNullOrWhiteSpace(name)) entries[id] = new TextEntry(name, Text(row, "categoryName"));
        }
        // The whole table is replaced, so ids missing from this JSON no longer resolve.
        tables[table] = entries;
    }

    private static string? Text(JsonElement entry, string key) =>
        entry.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private TextEntry? Entry(string table, int id) =>
        tables.TryGetValue(table, out var values) && values.TryGetValue(id, out var entry) ? entry : null;

    public bool HasAbility(int id) => Entry("abilities", id) is not null;

    /// <summary>
    /// Zero means no ability. Ids below 510, including negatives, try the table, while 510 and
    /// above always use the special fallback.
    /// </summary>
    public string AbilityName(int id) => id switch
    {
        0 => Localizer.T("core.skill.none"),
        < 510 => Entry("abilities", id)?.Name ?? Localizer.F("core.fallback.ability", id),
        _ => Localizer.F("core.fallback.abilitySpecial", id),
    };

    public string SkillGroupName(int id) => id == 0
        ? Localizer.T("core.skill.none")
        : commands.TryGetValue(id, out var name)
            ? name
            : Localizer.F("core.fallback.skillGroup", id);

    public string? KnownUnitName(int id) => Entry("unit-names", id)?.Name;

    public string UnitName(int id) => KnownUnitName(id) ?? GameData.UnitName(id);

    public string JobName(int id) => Entry("jobs", id)?.Name ?? GameData.JobName(id);

    public string ItemName(int id) => Entry("items", id)?.Name ?? GameData.ItemName(id);

    /// <summary>
    /// Ids 257 to 260 always show as bonus, even when the item table has a category. ItemGroup
    /// ignores the table and uses id ranges only.
    /// </summary>
    public string ItemCategory(int id) => id is >= 257 and <= 260
        ? Localizer.T("core.item.group.bonus")
        : Entry("items", id)?.Category ?? GameData.ItemCategory(id);

    public string ItemGroupKey(int id) => GameData.ItemGroupKey(id);

    public string ItemGroup(int id) => Localizer.T("core.item.group." + ItemGroupKey(id));

    /// <summary>
    /// Indices 0 to 95 cover two slots per id in PoachingJobIds. For example, index 5 uses the
    /// third id, 96, with fallback number 3, and because it is odd it gets a star suffix.
    /// </summary>
    public string PoachingName(int index)
    {
        if (index < 0 || index >= FftLayout.PoachingCount) throw new ArgumentOutOfRangeException(nameof(index));
        var name = Entry("jobs", GameData.PoachingJobIds[index / 2])?.Name
            ?? Localizer.F("core.fallback.poaching", index / 2 + 1);
        return index % 2 == 1 ? name + " ★" : name;
    }

    private sealed record TextEntry(string Name, string? Category);
}
