/*
 * The game's text tables for one language, read from a folder of JSON row files (unit-names,
 * jobs, abilities, items) in the same row shape GameTextCatalog.Parse reads: id, name, and for
 * jobs jobCommandId and jobCommandName, for items categoryName and description.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FftTrainer.GameFiles;

public sealed class GameTextData
{
    public Dictionary<int, string> Units { get; } = [];
    public Dictionary<int, string> Jobs { get; } = [];
    public Dictionary<int, string> Abilities { get; } = [];
    public Dictionary<int, string> Items { get; } = [];
    public Dictionary<int, string> ItemCategories { get; } = [];
    public Dictionary<int, string> Commands { get; } = [];
    public Dictionary<int, string> ItemDescriptions { get; } = [];

    /// <summary>Whitespace runs, line breaks included, become one space; null gives "".</summary>
    public static string CleanDescription(string? text) => Regex.Replace(text ?? "", @"\s+", " ").Trim();

    public static GameTextData Read(string directory)
    {
        var data = new GameTextData();
        foreach (var (table, names) in new[] { ("unit-names", data.Units), ("jobs", data.Jobs), ("abilities", data.Abilities), ("items", data.Items) })
        {
            var path = Path.Combine(directory, table + ".json");
            if (!File.Exists(path)) continue;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var row in document.RootElement.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("id", out var idNode) || !idNode.TryGetInt32(out var id) || id < 0) continue;
                if (Text(row, "name") is { Length: > 0 } name && !string.IsNullOrWhiteSpace(name)) names[id] = name;
                if (table == "jobs" && row.TryGetProperty("jobCommandId", out var command) && command.TryGetInt32(out var commandId) &&
                    Text(row, "jobCommandName") is { Length: > 0 } commandName)
                    data.Commands[commandId] = commandName;
                if (table != "items") continue;
                if (Text(row, "categoryName") is { Length: > 0 } category) data.ItemCategories[id] = category;
                if (Text(row, "description") is { Length: > 0 } description) data.ItemDescriptions[id] = description;
            }
        }
        return data;
    }

    private static string? Text(JsonElement row, string key) =>
        row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
