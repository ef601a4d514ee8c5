/*
 * Builds a portrait catalog from up to two JSON files, one under the executable's assets and one
 * under local app data. It then resolves a unit identity to face and job illustration files that
 * exist on disk. Roots are parsed in that order, so when Resolve keeps the first existing path,
 * the assets folder wins. Mappings keyed by character code, job id and gender come first. Special
 * faces and a default face file name are tried only when no mapping matches. AssetPath checks
 * every path against its expected folder before the existence test.
 */
using System.Globalization;
using System.Text.Json;

namespace FftTrainer.Core;
public sealed record PortraitIdentity(byte CharacterCode, byte JobId, string Gender);
public sealed record PortraitPaths(string? Face, string? JobIllustration);

public sealed class PortraitCatalog
{
    private readonly List<string> roots = [];
    private readonly List<(PortraitIdentity Identity, string Root, string? Face, string? Job)> mappings = [];
    private readonly List<(byte Character, string Root, string Face)> specialFaces = [];
    private readonly HashSet<string> rootsWithSpecialFaces = [];

    public static PortraitCatalog Load(string executableDirectory, string localAppData, Func<string, string>? readText = null)
    {
        readText ??= File.ReadAllText;
        var catalog = new PortraitCatalog();
        foreach (var root in new[] { Path.Combine(executableDirectory, "assets", "portraits"), Path.Combine(localAppData, "FftTrainer", "portraits") })
        {
            catalog.roots.Add(root);
            // A missing, unreadable or malformed file is skipped. Its root stays in the list and
            // still takes part in the default face search.
            try { catalog.Parse(readText(Path.Combine(root, "portraits.json")), root); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }
        return catalog;
    }

    private void Parse(string json, string root)
    {
        using var document = JsonDocument.Parse(json);
        // Without a rosterMappings array, the file adds nothing, not even its specialFaces.
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("rosterMappings", out var rows) ||
            rows.ValueKind != JsonValueKind.Array)
            return;
        foreach (var row in rows.EnumerateArray())
        {
            var code = Text(row, "characterCode");
            var job = Text(row, "jobId");
            var gender = Text(row, "gender");
            // A row needs hex codes and one of three lowercase genders. Its face and job paths may
            // be absent.
            if (!HexByte(code, out var characterCode) || !HexByte(job, out var jobId) ||
                gender is not ("male" or "female" or "monster")) continue;
            mappings.Add((new PortraitIdentity(characterCode, jobId, gender), root, Text(row, "face"), Text(row, "jobIllustration")));
        }
        if (!document.RootElement.TryGetProperty("specialFaces", out var specials) ||
            specials.ValueKind != JsonValueKind.Array) return;
        // The root is marked as soon as the array exists, even if it is empty. That removes the
        // root from the default face search in Resolve.
        rootsWithSpecialFaces.Add(root);
        foreach (var row in specials.EnumerateArray())
        {
            // Codes of 0x80 and above are skipped, matching the limit that Resolve uses for these
            // lookups.
            if (!HexByte(Text(row, "characterCode"), out var characterCode) || characterCode >= 0x80) continue;
            var face = Text(row, "face");
            if (face is not null) specialFaces.Add((characterCode, root, face));
        }
    }

    private static string? Text(JsonElement entry, string key) =>
        entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty(key, out var value) &&
        value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static bool HexByte(string? value, out byte result)
    {
        result = 0;
        // Requires a 0x prefix in either case. "0x2A" gives 42, while "2A" or "0x100" fail and
        // leave 0.
        return value is not null && value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
               byte.TryParse(value.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result);
    }

    public PortraitPaths Resolve(PortraitIdentity identity, Func<string, bool>? exists = null)
    {
        exists ??= File.Exists;
        string? face = null, job = null;
        var matched = false;
        // Record equality compares all three fields, with gender compared as an ordinal string.
        foreach (var mapping in mappings.Where(entry => entry.Identity == identity))
        {
            matched = true;
            face ??= AssetPath(mapping.Root, mapping.Face, identity.Gender == "monster" ? "monster" : "face", exists);
            job ??= AssetPath(mapping.Root, mapping.Job, "job", exists);
        }
        // A matching mapping whose files are missing still blocks these fallbacks. The fallbacks
        // never supply a job illustration.
        if (!matched && identity.CharacterCode < 0x80)
        {
            foreach (var special in specialFaces.Where(entry => entry.Character == identity.CharacterCode))
                face ??= AssetPath(special.Root, special.Face, "face", exists);
            foreach (var root in roots.Where(root => !rootsWithSpecialFaces.Contains(root)))
                face ??= AssetPath(root, $"face/wldface_{identity.CharacterCode:000}_08_uitx.png", "face", exists);
        }
        return new PortraitPaths(face, job);
    }

    private static string? AssetPath(string root, string? relative, string folder, Func<string, bool> exists)
    {
        if (relative is null) return null;
        var parts = relative.Replace('\\', '/').Split('/');
        // Only a single folder/name.png path is accepted, after backslashes are turned into
        // slashes, and the folder must be the one asked for. So "face/a.png" is rejected for a
        // monster face.
        if (parts.Length != 2 || parts[0] != folder || parts[1].IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            !parts[1].EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return null;
        var full = Path.Combine(root, folder, parts[1]);
        return exists(full) ? full : null;
    }
}
