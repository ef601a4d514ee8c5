/*
 * Exports the game's portrait images into the folder PortraitCatalog reads. The game folder's
 * portraits/ holds portraits.json (rosterMappings and specialFaces) and the face, job and monster
 * PNG files it names; Extract copies them and records where they came from, and IsUpToDate
 * compares that record with the game folder.
 */
using System.Diagnostics;

namespace FftTrainer.GameFiles;

public sealed record PortraitExtractionResult(int Faces, int Jobs, int Monsters, int Mappings, int Skipped, TimeSpan Elapsed);

public static class PortraitExtractor
{
    private const string StampFile = "source.txt";

    private static string Source(string gameRoot) => Path.Combine(gameRoot, "portraits");

    /// <summary>The source folder's path, its newest file time and its file count.</summary>
    private static string Stamp(string gameRoot)
    {
        var files = Directory.GetFiles(Source(gameRoot), "*", SearchOption.AllDirectories);
        var newest = files.Select(File.GetLastWriteTimeUtc).DefaultIfEmpty().Max();
        return $"{Path.GetFullPath(Source(gameRoot))}|{newest.Ticks}|{files.Length}";
    }

    public static bool IsUpToDate(string gameRoot, string outputDirectory)
    {
        var stamp = Path.Combine(outputDirectory, StampFile);
        return Directory.Exists(Source(gameRoot)) && File.Exists(stamp) && File.ReadAllText(stamp) == Stamp(gameRoot);
    }

    public static PortraitExtractionResult Extract(string gameRoot, string outputDirectory)
    {
        var clock = Stopwatch.StartNew();
        var counts = new Dictionary<string, int> { ["face"] = 0, ["job"] = 0, ["monster"] = 0 };
        int skipped = 0, mappings = 0;
        foreach (var folder in counts.Keys.ToArray())
        {
            var from = Path.Combine(Source(gameRoot), folder);
            if (!Directory.Exists(from)) continue;
            Directory.CreateDirectory(Path.Combine(outputDirectory, folder));
            foreach (var file in Directory.GetFiles(from))
            {
                if (!file.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) { skipped++; continue; }
                File.Copy(file, Path.Combine(outputDirectory, folder, Path.GetFileName(file)), true);
                counts[folder]++;
            }
        }
        var catalog = Path.Combine(Source(gameRoot), "portraits.json");
        if (File.Exists(catalog))
        {
            using (var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(catalog)))
                if (document.RootElement.TryGetProperty("rosterMappings", out var rows))
                    mappings = rows.GetArrayLength();
            File.Copy(catalog, Path.Combine(outputDirectory, "portraits.json"), true);
        }
        File.WriteAllText(Path.Combine(outputDirectory, StampFile), Stamp(gameRoot));
        return new PortraitExtractionResult(counts["face"], counts["job"], counts["monster"], mappings, skipped, clock.Elapsed);
    }
}
